using System.IO;

namespace Seltevan.PdfEditor
{
    /// <summary>
    /// Input for a merge operation: one PDF's bytes, plus an optional
    /// page selection from that PDF.
    /// </summary>
    public class PdfMergeInput
    {
        /// <summary>
        /// The input PDF's bytes.
        /// </summary>
        public byte[] Data { get; set; }

        /// <summary>
        /// 1-based page numbers to take from this input, in order.
        /// <c>null</c> means all pages.
        /// </summary>
        public int[] PageNumbers { get; set; }

        /// <summary>
        /// Neither argument is checked here; a null Data or out-of-range page number is only seen
        /// by whatever consumes this input.
        /// </summary>
        public PdfMergeInput(byte[] data, int[] pageNumbers = null)
        {
            Data = data;
            PageNumbers = pageNumbers;
        }

        /// <summary>
        /// <see cref="PdfMergeInput"/> for the PDF file at
        /// <paramref name="path"/>.
        /// </summary>
        public static PdfMergeInput FromFile(string path, int[] pageNumbers = null)
        {
            // Reads the whole file immediately, so later changes to the file are not seen by the
            // merge.
            return new PdfMergeInput(File.ReadAllBytes(path), pageNumbers);
        }
    }
}
