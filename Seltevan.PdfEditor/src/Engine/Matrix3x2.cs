using System;
using System.Collections.Generic;
using System.Globalization;

namespace Seltevan.PdfEditor.Engine
{
    /// <summary>
    /// PDF row-vector transform matrix [a b c d e f].
    /// Applying a point: x' = a*x + c*y + e ; y' = b*x + d*y + f.
    /// </summary>
    internal struct Matrix3x2 : IEquatable<Matrix3x2>
    {
        /// <summary>
        /// Public mutable fields on a struct: changing a copy leaves the original unchanged.
        /// </summary>
        public double A, B, C, D, E, F;

        public Matrix3x2(double a, double b, double c, double d, double e, double f)
        {
            A = a; B = b; C = c; D = d; E = e; F = f;
        }

        public static Matrix3x2 Identity => new Matrix3x2(1, 0, 0, 1, 0, 0);

        public static Matrix3x2 Translation(double tx, double ty) => new Matrix3x2(1, 0, 0, 1, tx, ty);

        public static Matrix3x2 Scaling(double sx, double sy) => new Matrix3x2(sx, 0, 0, sy, 0, 0);

        public double Determinant => A * D - B * C;

        /// <summary>
        /// This is the square root of the absolute determinant, so mirroring does not matter.
        /// Scaling(2, 8) gives 4.
        /// </summary>
        public double ScaleFactor => Math.Sqrt(Math.Abs(A * D - B * C));

        /// <summary>
        /// This is the length of the transformed unit x vector. A 90° rotation gives 1.
        /// </summary>
        public double XScale => Math.Sqrt(A * A + B * B);

        public double YScale => Math.Sqrt(C * C + D * D);

        /// <summary>
        /// Exact comparison: a value off by rounding error is not treated as identity.
        /// </summary>
        public bool IsIdentity => A == 1 && B == 0 && C == 0 && D == 1 && E == 0 && F == 0;

        /// <summary>
        /// Returns the concatenation this * other under row-vector convention: p' = p·this·other.
        /// </summary>
        public Matrix3x2 Concat(Matrix3x2 o) => new Matrix3x2(
            A * o.A + B * o.C,
            A * o.B + B * o.D,
            C * o.A + D * o.C,
            C * o.B + D * o.D,
            E * o.A + F * o.C + o.E,
            E * o.B + F * o.D + o.F);

        /// <summary>
        /// Transform a point (x, y) through this matrix. Output is written to outX, outY.
        /// </summary>
        public void Apply(double x, double y, out double outX, out double outY)
        {
            outX = A * x + C * y + E;
            outY = B * x + D * y + F;
        }

        /// <summary>
        /// Transform a point and return new (x, y).
        /// </summary>
        public double[] Apply(double x, double y) => new[] { A * x + C * y + E, B * x + D * y + F };

        /// <summary>
        /// Apply to a direction vector (no translation).
        /// </summary>
        public void ApplyVector(double x, double y, out double outX, out double outY)
        {
            outX = A * x + C * y;
            outY = B * x + D * y;
        }

        /// <summary>
        /// Returns the inverse matrix. Returns false (and identity out) if singular.
        /// </summary>
        public bool Invert(out Matrix3x2 inverse)
        {
            var det = A * D - B * C;
            // A NaN or infinite determinant counts as singular. Callers must check the return
            // value, since identity is handed back.
            if (det == 0 || double.IsNaN(det) || double.IsInfinity(det))
            {
                inverse = Identity;
                return false;
            }
            var invDet = 1.0 / det;
            inverse = new Matrix3x2(
                D * invDet,
               -B * invDet,
               -C * invDet,
                A * invDet,
                (C * F - D * E) * invDet,
                (B * E - A * F) * invDet);
            return true;
        }

        /// <summary>
        /// Transform a rectangle [llx, lly, urx, ury] and return the axis-aligned bounding box of the result.
        /// </summary>
        public double[] TransformRect(double[] rect)
        {
            // Needs at least four elements. Corners need not be ordered, since the min and max are
            // recomputed.
            double llx = rect[0], lly = rect[1], urx = rect[2], ury = rect[3];
            double x0, y0, x1, y1, x2, y2, x3, y3;
            // All four corners are transformed because rotation or skew can make any corner the
            // extreme one.
            Apply(llx, lly, out x0, out y0);
            Apply(urx, lly, out x1, out y1);
            Apply(urx, ury, out x2, out y2);
            Apply(llx, ury, out x3, out y3);

            double minX = x0, maxX = x0, minY = y0, maxY = y0;
            if (x1 < minX) minX = x1; if (x1 > maxX) maxX = x1;
            if (x2 < minX) minX = x2; if (x2 > maxX) maxX = x2;
            if (x3 < minX) minX = x3; if (x3 > maxX) maxX = x3;
            if (y1 < minY) minY = y1; if (y1 > maxY) maxY = y1;
            if (y2 < minY) minY = y2; if (y2 > maxY) maxY = y2;
            if (y3 < minY) minY = y3; if (y3 > maxY) maxY = y3;

            return new[] { minX, minY, maxX, maxY };
        }

        /// <summary>
        /// Transform the rectangle given by its corners (x0, y0) and (x1, y1); see <see cref="TransformRect(double[])"/>.
        /// </summary>
        public double[] TransformRect(double x0, double y0, double x1, double y1)
            => TransformRect(new[] { x0, y0, x1, y1 });

        /// <summary>
        /// Parse from cm operator operands starting at index (6 PdfInt/PdfReal values).
        /// </summary>
        public static Matrix3x2 FromOperands(List<PdfObj> operands, int start)
        {
            // A null list or too few operands yields identity rather than throwing.
            if (operands == null || start < 0 || start + 6 > operands.Count) return Identity;
            return new Matrix3x2(
                Num(operands[start]),
                Num(operands[start + 1]),
                Num(operands[start + 2]),
                Num(operands[start + 3]),
                Num(operands[start + 4]),
                Num(operands[start + 5]));
        }

        /// <summary>
        /// Parse from a PdfArray of 6 numbers (e.g., Pattern Matrix).
        /// </summary>
        public static Matrix3x2 FromArray(PdfArray array)
        {
            if (array == null || array.Count < 6) return Identity;
            return new Matrix3x2(
                Num(array[0]),
                Num(array[1]),
                Num(array[2]),
                Num(array[3]),
                Num(array[4]),
                Num(array[5]));
        }

        private static double Num(PdfObj o)
        {
            // Non-numeric operands read as 0.
            if (o is PdfInt pi) return pi.Value;
            if (o is PdfReal pr) return pr.Value;
            return 0;
        }

        /// <summary>
        /// Exact comparison: a matrix containing NaN is not equal even to itself.
        /// </summary>
        public bool Equals(Matrix3x2 other) =>
            A == other.A && B == other.B && C == other.C &&
            D == other.D && E == other.E && F == other.F;

        public override bool Equals(object? obj) => obj is Matrix3x2 m && Equals(m);

        public override int GetHashCode() =>
            ((((A.GetHashCode() * 397 ^ B.GetHashCode()) * 397 ^ C.GetHashCode()) * 397 ^
             D.GetHashCode()) * 397 ^ E.GetHashCode()) * 397 ^ F.GetHashCode();

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "[{0} {1} {2} {3} {4} {5}]", A, B, C, D, E, F);
    }
}
