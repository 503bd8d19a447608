/*
 * Holds the outcome of a link target replacement as public mutable fields: two counters starting
 * at zero and three lists starting empty.
 */
using System.Collections.Generic;
using System.IO.Compression;

namespace Seltevan.PdfEditor.Engine
{
    /// <summary>
    /// Result of link target replacement operations.
    /// </summary>
    internal class LinkTargetReplacerResult
    {
        public int TotalReplacements = 0;
        public int LinkTargetsUpdated = 0;
        /// <summary>
        /// Lists are created here, so they are never null unless reassigned.
        /// </summary>
        public List<ObjectModification> Modifications = new List<ObjectModification>();
        public List<PdfReplacementDetail> Details = new List<PdfReplacementDetail>();
        public List<string> Warnings = new List<string>();
    }

}
