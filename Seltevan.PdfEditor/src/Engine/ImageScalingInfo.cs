/*
 * Holds one image's object number together with its original and replacement width and height in
 * pixels.
 */
namespace Seltevan.PdfEditor.Engine
{
    internal class ImageScalingInfo
    {
        public int ObjNum { get; set; }
        public int OriginalPixelWidth { get; set; }
        public int OriginalPixelHeight { get; set; }
        public int ReplacementPixelWidth { get; set; }
        public int ReplacementPixelHeight { get; set; }
    }
}
