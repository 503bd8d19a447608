using System.Collections.Generic;
using System.Threading;

namespace Seltevan.PdfEditor;

/// <summary>
/// Pluggable OCR engine contract for scanned-text recognition. Implementations receive
/// a raster image and return positioned words with per-word confidence.
/// </summary>
public interface IOcrTextRecognizer
{
    /// <summary>
    /// Recognize text from a raster image.
    /// </summary>
    /// <param name="png">Source PNG bytes (implementation may decode directly).</param>
    /// <param name="widthPx">Pixel width of the decoded bitmap.</param>
    /// <param name="heightPx">Pixel height of the decoded bitmap.</param>
    /// <param name="languageTag">Language tag hint for the engine (for example eng, kor, jpn).</param>
    IReadOnlyList<OcrTextWord> Recognize(byte[] png, int widthPx, int heightPx,
        string languageTag);
}

/// <summary>
/// Cancellation-aware OCR contract, so long-running recognition calls can observe a
/// <see cref="CancellationToken"/>.
/// </summary>
public interface ICancellableOcrTextRecognizer : IOcrTextRecognizer
{
    /// <summary>
    /// Cancellation token observed by the recognizer.
    /// </summary>
    CancellationToken CancellationToken { get; set; }

    /// <inheritdoc cref="IOcrTextRecognizer.Recognize(byte[],int,int,string)"/>
    IReadOnlyList<OcrTextWord> Recognize(byte[] png, int widthPx, int heightPx,
        string languageTag, CancellationToken cancellationToken);
}
