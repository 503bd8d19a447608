namespace Seltevan.PdfEditor
{
    /// <summary>One search/replace pair for the batch <see cref="PdfFindReplace.Execute(string, string, IEnumerable{FindReplacePair}, PdfFindReplaceOptions)"/>.</summary>
    public sealed class FindReplacePair
    {
        /// <summary>
        /// Both strings default to empty rather than null, so a pair created without values still
        /// holds non-null text.
        /// </summary>
        public string Search { get; set; } = string.Empty;
        public string Replace { get; set; } = string.Empty;
        /// <summary>Per-pair regex flag.</summary>
        public bool IsRegex { get; set; }
    }
}
