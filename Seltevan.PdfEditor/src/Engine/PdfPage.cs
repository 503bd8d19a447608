namespace Seltevan.PdfEditor.Engine
{
    /// <summary>
    /// Represents a page in the PDF document with its object reference and position.
    /// </summary>
    internal class PdfPage
    {
        /// <summary>
        /// Starts at 1 for the first page.
        /// </summary>
        public int PageNumber { get; set; } // 1-based

        public PdfRef PageRef { get; set; }

        public PdfDict PageDict { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }
    }
}
