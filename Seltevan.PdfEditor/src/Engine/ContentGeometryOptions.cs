
/*
 * Mutable settings with defaults: include flags for text, images, paths and contours, a flatten
 * tolerance of 0.1, a form depth of 8 and a one-million item cap.
 */
namespace Seltevan.PdfEditor.Engine
{
    internal sealed class ContentGeometryOptions
    {
        public bool SplitSubpaths;
        public bool IncludeText = true, IncludeImages = true, IncludePaths = true, IncludeContours = true;
        public double FlattenTolerance = 0.1;
        public int MaxFormDepth = 8;
        public int MaxItems = 1000000;
        public bool DetectSharedForms = true;
    }
}
