using Seltevan.PdfEditor.Engine;
using Seltevan.PdfEditor.Licensing;

namespace Seltevan.PdfEditor;

/// <summary>
/// High-level API for adding watermarks to PDF documents.
/// </summary>
public static class PdfWatermark
{
    /// <summary>
    /// Adds a text watermark to a PDF file and saves the result.
    /// The input and output paths may be the same file (the file is read fully into memory first).
    /// </summary>
    /// <param name="inputPath">Path to the input PDF file.</param>
    /// <param name="outputPath">Path to save the watermarked PDF.</param>
    /// <param name="text">Watermark text to display on each page.</param>
    /// <param name="options">Watermark options (position, font size, opacity, color, page range). Pass null for defaults.</param>
    /// <returns>Result containing the number of pages watermarked and total pages.</returns>
    public static PdfWatermarkResult AddText(string inputPath, string outputPath, string text, PdfWatermarkOptions? options = null)
    {
        EnsureReady();
        if (string.IsNullOrEmpty(inputPath)) throw new ArgumentNullException(nameof(inputPath));
        if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException(nameof(outputPath));
        ValidateText(text);

        // The whole file is read before anything is written, which is what lets inputPath and
        // outputPath be the same file.
        byte[] pdf = File.ReadAllBytes(inputPath);
        byte[] watermarked = AddTextCore(pdf, text, options ?? new PdfWatermarkOptions(), out var result);
        File.WriteAllBytes(outputPath, watermarked);
        return result;
    }

    /// <inheritdoc cref="AddText(string, string, string, PdfWatermarkOptions?)"/>
    public static PdfWatermarkResult AddText(Stream input, Stream output, string text, PdfWatermarkOptions? options = null)
    {
        EnsureReady();
        if (input == null) throw new ArgumentNullException(nameof(input));
        if (output == null) throw new ArgumentNullException(nameof(output));
        ValidateText(text);

        // The stream is copied from its current position; neither stream is disposed by this
        // method.
        byte[] pdf;
        using (var ms = new MemoryStream())
        {
            input.CopyTo(ms);
            pdf = ms.ToArray();
        }
        byte[] watermarked = AddTextCore(pdf, text, options ?? new PdfWatermarkOptions(), out var result);
        output.Write(watermarked, 0, watermarked.Length);
        return result;
    }

    /// <summary>
    /// Adds a text watermark to in-memory PDF bytes and returns the watermarked PDF.
    /// </summary>
    public static byte[] AddText(byte[] inputData, string text, PdfWatermarkOptions? options = null)
    {
        EnsureReady();
        if (inputData == null) throw new ArgumentNullException(nameof(inputData));
        ValidateText(text);
        return AddTextCore(inputData, text, options ?? new PdfWatermarkOptions(), out _);
    }

    /// <summary>Async wrapper around <see cref="AddText(string, string, string, PdfWatermarkOptions?)"/>.</summary>
    public static Task<PdfWatermarkResult> AddTextAsync(string inputPath, string outputPath, string text, PdfWatermarkOptions? options = null, CancellationToken cancellationToken = default)
        => Task.Run(() => AddText(inputPath, outputPath, text, options), cancellationToken);

    /// <summary>Async wrapper around <see cref="AddText(byte[], string, PdfWatermarkOptions?)"/>.</summary>
    public static Task<byte[]> AddTextAsync(byte[] inputData, string text, PdfWatermarkOptions? options = null, CancellationToken cancellationToken = default)
        => Task.Run(() => AddText(inputData, text, options), cancellationToken);

    // ---- internals ----

    private static byte[] AddTextCore(byte[] data, string text, PdfWatermarkOptions options, out PdfWatermarkResult result)
    {
        var document = PdfDocument.Load(data);
        if (document.IsEncrypted)
            throw new NotSupportedException("Encrypted PDF files are not supported. Remove the password protection and try again.");
        // The page limit counts every page in the document, not only those in the page range that
        // gets watermarked.
        LicenseGuard.EnforcePageLimit(document.PageCount);

        WatermarkEngineResult wr = WatermarkEngine.Apply(document, text, options);
        byte[] output;
        // When the engine changed nothing, the original bytes are returned untouched instead of
        // appending an empty incremental update.
        if (wr.StreamModifications.Count > 0 || wr.ObjectModifications.Count > 0)
            output = PdfRewriter.WriteIncrementalWithObjectMods(document, wr.StreamModifications, wr.ObjectModifications);
        else
            output = data;

        // TotalPages reports the source page count, so it can exceed PagesWatermarked when a page
        // range is given.
        result = new PdfWatermarkResult
        {
            PagesWatermarked = wr.PagesWatermarked,
            TotalPages = document.PageCount,
        };
        return output;
    }

    private static void ValidateText(string text)
    {
        // Empty and null text are rejected together, so a watermark always has at least one
        // character.
        if (string.IsNullOrEmpty(text))
            throw new ArgumentException("Watermark text cannot be null or empty.", nameof(text));
    }

    private static void EnsureReady() => LicenseGuard.EnsureInitialized();
}
