/*
 * Plain mutable record for one page's content-stream change, holding page and stream references,
 * the original dictionaries, a replacement count, the new stream bytes and per-replacement
 * details.
 */
using System;
using System.Collections.Generic;

namespace Seltevan.PdfEditor.Engine;

internal class StreamModification
{
    public int PageNumber { get; set; }
    public PdfRef ContentStreamRef { get; set; } = default;
    public int ReplacementCount { get; set; }
    public PdfRef PageDictRef { get; set; } = default;
    public PdfDict? OriginalPageDict { get; set; }
    public PdfDict? OriginalStreamDict { get; set; }
    public bool IsRawStream { get; set; }
    /// <summary>
    /// Starts as an empty array rather than null, so its length can be read before any bytes are
    /// assigned.
    /// </summary>
    public byte[] NewStreamData { get; set; } = Array.Empty<byte>();
    public List<PdfReplacementDetail> Details { get; set; } = new List<PdfReplacementDetail>();
}
