/*
 * Holds an immutable RGB color as three doubles, and offers named presets that each build a new
 * instance on every read.
 */
namespace Seltevan.PdfEditor
{
    /// <summary>An RGB color with components from 0 to 1.</summary>
    public class PdfColor
    {
        public double R { get; }
        public double G { get; }
        public double B { get; }

        /// <summary>
        /// Stores the components as given, with no clamping or range check, so callers must keep
        /// them within 0 to 1.
        /// </summary>
        public PdfColor(double r, double g, double b)
        {
            R = r;
            G = g;
            B = b;
        }

        public static PdfColor Red => new PdfColor(1, 0, 0);
        public static PdfColor Blue => new PdfColor(0, 0, 1);
        /// <summary>
        /// Green uses half intensity, unlike the full-strength Red and Blue presets.
        /// </summary>
        public static PdfColor Green => new PdfColor(0, 0.5, 0);
        public static PdfColor Yellow => new PdfColor(1, 1, 0);
        public static PdfColor Cyan => new PdfColor(0, 1, 1);
        public static PdfColor Magenta => new PdfColor(1, 0, 1);
        public static PdfColor Orange => new PdfColor(1, 0.5, 0);
        public static PdfColor White => new PdfColor(1, 1, 1);
        public static PdfColor Black => new PdfColor(0, 0, 0);
    }
}
