using Seltevan.PdfEditor;

namespace Seltevan.PdfOcr;

/// <summary>
/// Lets the library's outlined-text search read glyph renders with an <see cref="IOcrProvider"/>.
/// The library calls it synchronously from pool threads, so each call blocks on the provider.
/// </summary>
public sealed class OcrProviderTextRecognizer : ICancellableOcrTextRecognizer
{
    private readonly IOcrProvider _provider;

    /// <summary>Wraps <paramref name="provider"/>.</summary>
    public OcrProviderTextRecognizer(IOcrProvider provider)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
    }

    /// <inheritdoc/>
    public CancellationToken CancellationToken { get; set; }

    /// <inheritdoc/>
    public IReadOnlyList<OcrTextWord> Recognize(byte[] png, int widthPx, int heightPx, string languageTag)
        => Recognize(png, widthPx, heightPx, languageTag, CancellationToken);

    /// <inheritdoc/>
    public IReadOnlyList<OcrTextWord> Recognize(byte[] png, int widthPx, int heightPx,
        string languageTag, CancellationToken cancellationToken)
    {
        // A null or empty tag leaves the language to the provider.
        var options = new OcrOptions { Language = string.IsNullOrEmpty(languageTag) ? null : languageTag };

        // The provider starts on a pool thread, so blocking here can't deadlock on a caller's
        // synchronization context; its exceptions come out unwrapped.
        OcrPageOutput output = Task.Run(async () =>
        {
            using var image = new MemoryStream(png, writable: false);
            return await _provider.RecognizeAsync(image, options, cancellationToken).ConfigureAwait(false);
        }, cancellationToken).GetAwaiter().GetResult();

        return output.Words.Select(w => new OcrTextWord
        {
            Text = w.Text,
            X = w.X,
            Y = w.Y,
            Width = w.Width,
            Height = w.Height,
            // The provider reports 0 to 100; the library expects 0 to 1, so 87 becomes 0.87.
            Confidence = Math.Clamp(w.Confidence / 100.0, 0.0, 1.0)
        }).ToList();
    }
}
