using System;
using System.IO;

namespace Seltevan.PdfEditor.Engine
{
    /// <summary>A concrete face we can hand to the renderer: path + index within the file.</summary>
    internal sealed class FontCandidate
    {
        /// <summary>Loads this candidate's font bytes; the default returns null.</summary>
        public Func<byte[]?> LoadData = () => null;
        /// <summary>Loads the parsed font program for this candidate; the default returns null.</summary>
        public Func<TrueTypeFontProgram?> LoadProgram = () => null;
        public string Family = "";
        public string Style = "Regular";
        public string FullName = "";
        /// <summary>Typographic family name of the face.</summary>
        public string? TypographicFamily;
        public string? Path;
        /// <summary>
        /// Index of the face within the file at Path.
        /// </summary>
        public int FontIndex;
        public bool IsEmbeddedFallback;
        public bool IsBold;
        public bool IsItalic;

        /// <summary>
        /// Embedded fallbacks show no path; a null Path prints as empty.
        /// </summary>
        public override string ToString()
            => Family + " / " + Style + (IsEmbeddedFallback ? " (embedded)" : " @ " + Path);
    }
}
