/*
 * Records one item drawn by a page's content: its kind, its operator span, its bounding box and
 * transform, and data specific to paths, text or XObjects. Items drawn inside forms carry a
 * non-empty FormPath.
 */
using System.Collections.Generic;

namespace Seltevan.PdfEditor.Engine
{
    internal sealed class ContentItem
    {
        /// <summary>
        /// A shared empty array, so items outside any form need no allocation of their own.
        /// </summary>
        internal static readonly int[] EmptyFormPath = new int[0];

        public ContentItemKind Kind;
        public int PageNumber;
        public int OpStart, OpEnd;
        /// <summary>
        /// Stored as min x, min y, max x, max y. Bounds {10, 20, 40, 60} give Width 30, Height 40
        /// and Area 1200.
        /// </summary>
        public double[] Bounds = new double[4];
        public double Width { get { return Bounds[2] - Bounds[0]; } }
        public double Height { get { return Bounds[3] - Bounds[1]; } }
        public double Area { get { return (Bounds[2] - Bounds[0]) * (Bounds[3] - Bounds[1]); } }

        public Matrix3x2 Ctm = Matrix3x2.Identity;
        public int XObjectNum = -1;
        public int StreamObjNum = -1;
        public int[] FormPath = EmptyFormPath;

        public PathPaint Paint;
        public bool IsClip, EvenOdd;
        public double[] FillRgb, StrokeRgb;
        public double LineWidth;
        public int SubpathCount = 1;

        public List<double[][]> Contours;
        public bool[] ContoursClosed;

        public string Text;
        public double FontSize;
        public string FontResourceName;
        public int TextRenderMode;
        public double[] ClipBounds;
        public bool FormIsShared;
        public string XObjectName;
        public int SubpathIndex;
        public int[] SubpathIndices;

        /// <summary>
        /// False only for a Path item whose Paint is None. Items of every other kind count,
        /// whatever their Paint.
        /// </summary>
        public bool Marks { get { return Kind != ContentItemKind.Path || Paint != PathPaint.None; } }

        /// <summary>
        /// Formats bounds with up to two decimals, e.g. "Path [1.5,2 10,20] ops 3..7". Items inside
        /// a form also get " form" and their StreamObjNum appended.
        /// </summary>
        public override string ToString()
        {
            return Kind + " [" + Bounds[0].ToString("0.##") + "," + Bounds[1].ToString("0.##") + " " +
                   Bounds[2].ToString("0.##") + "," + Bounds[3].ToString("0.##") + "] ops " + OpStart + ".." + OpEnd +
                   (FormPath.Length > 0 ? " form " + StreamObjNum : "");
        }
    }
}
