using Seltevan.PdfEditor.Engine;
using Seltevan.PdfEditor.Licensing;

namespace Seltevan.PdfEditor;

/// <summary>
/// OCR-assisted placement for born-digital PDFs whose text is stored as vector paths rather than text
/// operators. The PDF is rendered, the supplied <see cref="IOcrTextRecognizer"/> reads the raster, and each
/// recognised run is matched back to the vector glyph clusters it covers. The matched geometry is reported
/// as hits, and the replacement methods rewrite those runs with new text.
/// </summary>
public static class PdfVectorText
{
    /// <summary>
    /// Scans a PDF for text that does not exist as text operators, recognising the page raster with the
    /// supplied recogniser and attributing each recognised run to the vector paths that draw it.
    /// </summary>
    /// <param name="path">Path to the PDF on disk. The file is not modified.</param>
    /// <param name="ocr">Recogniser that reads the rendered page.</param>
    /// <param name="options">Scan options; null uses the defaults.</param>
    public static IReadOnlyList<PdfVectorTextHit> Find(string path, IOcrTextRecognizer ocr, PdfVectorTextOptions? options = null)
    {
        LicenseGuard.EnsureInitialized();
        if (path is null) throw new ArgumentNullException(nameof(path));
        // Each overload reads the input fully into a byte array first; the file on disk is only
        // read and never written.
        return FindCore(File.ReadAllBytes(path), null, ocr, options, default);
    }

    /// <inheritdoc cref="Find(string, IOcrTextRecognizer, PdfVectorTextOptions?)"/>
    public static IReadOnlyList<PdfVectorTextHit> Find(byte[] data, IOcrTextRecognizer ocr, PdfVectorTextOptions? options = null)
    {
        LicenseGuard.EnsureInitialized();
        return FindCore(data, null, ocr, options, default);
    }

    /// <inheritdoc cref="Find(string, IOcrTextRecognizer, PdfVectorTextOptions?)"/>
    public static IReadOnlyList<PdfVectorTextHit> Find(Stream input, IOcrTextRecognizer ocr, PdfVectorTextOptions? options = null)
    {
        LicenseGuard.EnsureInitialized();
        return FindCore(ReadAll(input), null, ocr, options, default);
    }

    /// <summary>Locates <paramref name="find"/> and returns its hits.</summary>
    public static IReadOnlyList<PdfVectorTextHit> Find(string path, string find, IOcrTextRecognizer ocr, PdfVectorTextOptions? options = null)
    {
        LicenseGuard.EnsureInitialized();
        if (path is null) throw new ArgumentNullException(nameof(path));
        return FindCore(File.ReadAllBytes(path), find, ocr, options, default);
    }

    /// <inheritdoc cref="Find(string, string, IOcrTextRecognizer, PdfVectorTextOptions?)"/>
    public static IReadOnlyList<PdfVectorTextHit> Find(byte[] data, string find, IOcrTextRecognizer ocr, PdfVectorTextOptions? options = null)
    {
        LicenseGuard.EnsureInitialized();
        return FindCore(data, find, ocr, options, default);
    }

    /// <inheritdoc cref="Find(string, string, IOcrTextRecognizer, PdfVectorTextOptions?)"/>
    public static IReadOnlyList<PdfVectorTextHit> Find(Stream input, string find, IOcrTextRecognizer ocr, PdfVectorTextOptions? options = null)
    {
        LicenseGuard.EnsureInitialized();
        return FindCore(ReadAll(input), find, ocr, options, default);
    }

    /// <summary>
    /// Locates several terms in one scan of the document. Empty terms are rejected; an empty sequence
    /// returns no hits.
    /// </summary>
    public static IReadOnlyList<PdfVectorTextHit> Find(string path, IEnumerable<string> finds, IOcrTextRecognizer ocr, PdfVectorTextOptions? options = null)
    {
        LicenseGuard.EnsureInitialized();
        if (path is null) throw new ArgumentNullException(nameof(path));
        return FindManyCore(File.ReadAllBytes(path), finds, ocr, options, default);
    }

    /// <inheritdoc cref="Find(string, IEnumerable{string}, IOcrTextRecognizer, PdfVectorTextOptions?)"/>
    public static IReadOnlyList<PdfVectorTextHit> Find(byte[] data, IEnumerable<string> finds, IOcrTextRecognizer ocr, PdfVectorTextOptions? options = null)
    {
        LicenseGuard.EnsureInitialized();
        return FindManyCore(data, finds, ocr, options, default);
    }

    /// <inheritdoc cref="Find(string, IEnumerable{string}, IOcrTextRecognizer, PdfVectorTextOptions?)"/>
    public static IReadOnlyList<PdfVectorTextHit> Find(Stream input, IEnumerable<string> finds, IOcrTextRecognizer ocr, PdfVectorTextOptions? options = null)
    {
        LicenseGuard.EnsureInitialized();
        return FindManyCore(ReadAll(input), finds, ocr, options, default);
    }

    /// <inheritdoc cref="Find(string, IOcrTextRecognizer, PdfVectorTextOptions?)"/>
    /// <param name="cancellationToken">Token observed by the scan.</param>
    public static Task<IReadOnlyList<PdfVectorTextHit>> FindAsync(string path, IOcrTextRecognizer ocr, PdfVectorTextOptions? options = null, CancellationToken cancellationToken = default)
    {
        // Licence initialisation runs on the calling thread before the task is queued, so a
        // licence failure throws immediately instead of faulting the task.
        LicenseGuard.EnsureInitialized();
        if (path is null) throw new ArgumentNullException(nameof(path));
        // The file is read inside the task, so I/O errors surface through the returned task rather
        // than synchronously; the path null check above still throws on the calling thread.
        return Task.Run(() => FindCore(File.ReadAllBytes(path), null, ocr, options, cancellationToken), cancellationToken);
    }

    /// <inheritdoc cref="FindAsync(string, IOcrTextRecognizer, PdfVectorTextOptions?, CancellationToken)"/>
    public static Task<IReadOnlyList<PdfVectorTextHit>> FindAsync(byte[] data, IOcrTextRecognizer ocr, PdfVectorTextOptions? options = null, CancellationToken cancellationToken = default)
    {
        LicenseGuard.EnsureInitialized();
        return Task.Run(() => FindCore(data, null, ocr, options, cancellationToken), cancellationToken);
    }

    /// <inheritdoc cref="Find(string, string, IOcrTextRecognizer, PdfVectorTextOptions?)"/>
    /// <param name="cancellationToken">Token observed by the scan.</param>
    public static Task<IReadOnlyList<PdfVectorTextHit>> FindAsync(string path, string find, IOcrTextRecognizer ocr, PdfVectorTextOptions? options = null, CancellationToken cancellationToken = default)
    {
        LicenseGuard.EnsureInitialized();
        if (path is null) throw new ArgumentNullException(nameof(path));
        return Task.Run(() => FindCore(File.ReadAllBytes(path), find, ocr, options, cancellationToken), cancellationToken);
    }

    /// <inheritdoc cref="FindAsync(string, string, IOcrTextRecognizer, PdfVectorTextOptions?, CancellationToken)"/>
    public static Task<IReadOnlyList<PdfVectorTextHit>> FindAsync(byte[] data, string find, IOcrTextRecognizer ocr, PdfVectorTextOptions? options = null, CancellationToken cancellationToken = default)
    {
        LicenseGuard.EnsureInitialized();
        return Task.Run(() => FindCore(data, find, ocr, options, cancellationToken), cancellationToken);
    }

    /// <inheritdoc cref="Find(string, IEnumerable{string}, IOcrTextRecognizer, PdfVectorTextOptions?)"/>
    /// <param name="cancellationToken">Token observed by the scan.</param>
    public static Task<IReadOnlyList<PdfVectorTextHit>> FindAsync(string path, IEnumerable<string> finds, IOcrTextRecognizer ocr, PdfVectorTextOptions? options = null, CancellationToken cancellationToken = default)
    {
        LicenseGuard.EnsureInitialized();
        if (path is null) throw new ArgumentNullException(nameof(path));
        return Task.Run(() => FindManyCore(File.ReadAllBytes(path), finds, ocr, options, cancellationToken), cancellationToken);
    }

    /// <inheritdoc cref="FindAsync(string, IEnumerable{string}, IOcrTextRecognizer, PdfVectorTextOptions?, CancellationToken)"/>
    public static Task<IReadOnlyList<PdfVectorTextHit>> FindAsync(byte[] data, IEnumerable<string> finds, IOcrTextRecognizer ocr, PdfVectorTextOptions? options = null, CancellationToken cancellationToken = default)
    {
        LicenseGuard.EnsureInitialized();
        return Task.Run(() => FindManyCore(data, finds, ocr, options, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Replaces one vector-text run with new text. <paramref name="find"/> names the run (found with the
    /// OCR-assisted vector locator); <paramref name="replace"/> is its final content. An empty or null
    /// replacement removes the run.
    /// </summary>
    public static PdfVectorTextResult Replace(string inputPath, string outputPath, string find, string replace, IOcrTextRecognizer ocr, PdfVectorTextReplaceOptions? options = null)
        => Replace(inputPath, outputPath, Pair(find, replace), ocr, options);

    /// <summary>
    /// Replaces several vector-text runs in one pass over the PDF. Pairs are processed in order. An empty
    /// find string throws; an empty sequence leaves the PDF unchanged.
    /// </summary>
    public static PdfVectorTextResult Replace(string inputPath, string outputPath, IEnumerable<(string Find, string Replace)> pairs, IOcrTextRecognizer ocr, PdfVectorTextReplaceOptions? options = null)
    {
        LicenseGuard.EnsureInitialized();
        // IsNullOrEmpty means an empty path also raises ArgumentNullException, not only a null
        // one.
        if (string.IsNullOrEmpty(inputPath)) throw new ArgumentNullException(nameof(inputPath));
        if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException(nameof(outputPath));
        // The output is written only after the whole pass has succeeded, so an exception leaves
        // any existing output file untouched, and the input and output paths may name the same
        // file.
        byte[] output = ReplaceCore(File.ReadAllBytes(inputPath), pairs, ocr, options, out PdfVectorTextResult result, default);
        File.WriteAllBytes(outputPath, output);
        return result;
    }

    /// <inheritdoc cref="Replace(string, string, string, string, IOcrTextRecognizer, PdfVectorTextReplaceOptions?)"/>
    /// <returns>The edited PDF bytes.</returns>
    public static byte[] Replace(byte[] data, string find, string replace, IOcrTextRecognizer ocr, PdfVectorTextReplaceOptions? options = null)
        => Replace(data, Pair(find, replace), ocr, options);

    /// <inheritdoc cref="Replace(byte[], string, string, IOcrTextRecognizer, PdfVectorTextReplaceOptions?)"/>
    public static byte[] Replace(byte[] data, string find, string replace, IOcrTextRecognizer ocr, PdfVectorTextReplaceOptions? options, out PdfVectorTextResult result)
        => Replace(data, Pair(find, replace), ocr, options, out result);

    /// <inheritdoc cref="Replace(string, string, IEnumerable{ValueTuple{string, string}}, IOcrTextRecognizer, PdfVectorTextReplaceOptions?)"/>
    public static byte[] Replace(byte[] data, IEnumerable<(string Find, string Replace)> pairs, IOcrTextRecognizer ocr, PdfVectorTextReplaceOptions? options = null)
        => Replace(data, pairs, ocr, options, out _);

    /// <inheritdoc cref="Replace(byte[], IEnumerable{ValueTuple{string, string}}, IOcrTextRecognizer, PdfVectorTextReplaceOptions?)"/>
    /// <param name="result">Receives per-replacement detail and any warnings.</param>
    public static byte[] Replace(byte[] data, IEnumerable<(string Find, string Replace)> pairs, IOcrTextRecognizer ocr, PdfVectorTextReplaceOptions? options, out PdfVectorTextResult result)
    {
        LicenseGuard.EnsureInitialized();
        return ReplaceCore(data, pairs, ocr, options, out result, default);
    }

    /// <inheritdoc cref="Replace(string, string, string, string, IOcrTextRecognizer, PdfVectorTextReplaceOptions?)"/>
    public static PdfVectorTextResult Replace(Stream input, Stream output, string find, string replace, IOcrTextRecognizer ocr, PdfVectorTextReplaceOptions? options = null)
        => Replace(input, output, Pair(find, replace), ocr, options);

    /// <inheritdoc cref="Replace(string, string, IEnumerable{ValueTuple{string, string}}, IOcrTextRecognizer, PdfVectorTextReplaceOptions?)"/>
    public static PdfVectorTextResult Replace(Stream input, Stream output, IEnumerable<(string Find, string Replace)> pairs, IOcrTextRecognizer ocr, PdfVectorTextReplaceOptions? options = null)
    {
        LicenseGuard.EnsureInitialized();
        // Output is checked before the input is read so a missing destination fails without
        // consuming the input stream.
        if (output is null) throw new ArgumentNullException(nameof(output));
        byte[] data = ReadAll(input);
        byte[] written = ReplaceCore(data, pairs, ocr, options, out PdfVectorTextResult result, default);
        // The edited bytes are written at the output stream's current position; the stream is
        // neither flushed nor disposed here.
        output.Write(written, 0, written.Length);
        return result;
    }

    /// <inheritdoc cref="Replace(string, string, string, string, IOcrTextRecognizer, PdfVectorTextReplaceOptions?)"/>
    /// <param name="cancellationToken">
    /// Observed by the pass and checked again before the output file is written (nothing is written if
    /// cancellation is requested after the pass completed).
    /// </param>
    public static Task<PdfVectorTextResult> ReplaceAsync(string inputPath, string outputPath, string find, string replace, IOcrTextRecognizer ocr, PdfVectorTextReplaceOptions? options = null, CancellationToken cancellationToken = default)
        => ReplaceAsync(inputPath, outputPath, Pair(find, replace), ocr, options, cancellationToken);

    /// <inheritdoc cref="Replace(string, string, IEnumerable{ValueTuple{string, string}}, IOcrTextRecognizer, PdfVectorTextReplaceOptions?)"/>
    public static Task<PdfVectorTextResult> ReplaceAsync(string inputPath, string outputPath, IEnumerable<(string Find, string Replace)> pairs, IOcrTextRecognizer ocr, PdfVectorTextReplaceOptions? options = null, CancellationToken cancellationToken = default)
    {
        LicenseGuard.EnsureInitialized();
        if (string.IsNullOrEmpty(inputPath)) throw new ArgumentNullException(nameof(inputPath));
        if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException(nameof(outputPath));
        return Task.Run(() =>
        {
            byte[] output = ReplaceCore(File.ReadAllBytes(inputPath), pairs, ocr, options, out PdfVectorTextResult result, cancellationToken);
            // The pass has already run when this check fires, so a late cancellation throws here
            // and the output file is never written; removing it would let a cancelled task still
            // overwrite the output path.
            cancellationToken.ThrowIfCancellationRequested();
            File.WriteAllBytes(outputPath, output);
            return result;
        }, cancellationToken);
    }

    /// <inheritdoc cref="Replace(byte[], string, string, IOcrTextRecognizer, PdfVectorTextReplaceOptions?)"/>
    /// <param name="cancellationToken">Token observed by the pass.</param>
    public static Task<byte[]> ReplaceAsync(byte[] data, string find, string replace, IOcrTextRecognizer ocr, PdfVectorTextReplaceOptions? options = null, CancellationToken cancellationToken = default)
        => ReplaceAsync(data, Pair(find, replace), ocr, options, cancellationToken);

    /// <inheritdoc cref="Replace(byte[], IEnumerable{ValueTuple{string, string}}, IOcrTextRecognizer, PdfVectorTextReplaceOptions?)"/>
    public static Task<byte[]> ReplaceAsync(byte[] data, IEnumerable<(string Find, string Replace)> pairs, IOcrTextRecognizer ocr, PdfVectorTextReplaceOptions? options = null, CancellationToken cancellationToken = default)
    {
        LicenseGuard.EnsureInitialized();
        return Task.Run(() => ReplaceCore(data, pairs, ocr, options, out _, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Wraps a single find and replace into a one-element sequence so the single-pair overloads
    /// share the multi-pair path and its validation.
    /// </summary>
    private static IEnumerable<(string, string)> Pair(string find, string replace) => new[] { (find, replace) };

    private static byte[] ReplaceCore(byte[] data, IEnumerable<(string Find, string Replace)> pairs, IOcrTextRecognizer ocr,
        PdfVectorTextReplaceOptions? options, out PdfVectorTextResult result, CancellationToken cancellationToken)
    {
        if (data is null) throw new ArgumentNullException(nameof(data));
        if (pairs is null) throw new ArgumentNullException(nameof(pairs));
        if (ocr is null) throw new ArgumentNullException(nameof(ocr));
        var owned = new List<KeyValuePair<string, string>>();
        foreach ((string Find, string Replace) pair in pairs)
        {
            // Validation covers every pair before anything is loaded, so one bad pair fails the
            // whole call and no partial edit is produced.
            if (string.IsNullOrEmpty(pair.Find)) throw new ArgumentException("Every pair needs a non-empty find string.", nameof(pairs));
            // A null replacement is stored as empty, which the replacer treats as removal; the
            // pairs are copied here so a lazy sequence is enumerated only once and validated
            // before any PDF work.
            owned.Add(new KeyValuePair<string, string>(pair.Find, pair.Replace ?? string.Empty));
        }
        result = new PdfVectorTextResult();
        // An empty pair sequence returns the caller's own input array unchanged, without loading
        // the PDF or counting pages against the licence limit.
        if (owned.Count == 0) return data;
        PdfDocument doc = PdfDocument.Load(data);
        // Encryption is rejected before the page limit is enforced, so an encrypted file fails
        // with NotSupportedException whatever its page count.
        if (doc.IsEncrypted) throw new NotSupportedException("Encrypted PDF files are not supported.");
        // The page limit is checked after loading because the count comes from the parsed
        // document; a file over the limit throws before any OCR or rendering starts.
        LicenseGuard.EnforcePageLimit(doc.PageCount);
        // Options default here so the replacer never receives null; result is created earlier so
        // the out parameter is assigned on every return path, including the empty one.
        return VectorTextReplacer.Execute(doc, data, owned, ocr, options ?? new PdfVectorTextReplaceOptions(), result, cancellationToken);
    }

    /// <summary>
    /// A null find is passed through to the finder, which the find-all overloads use to report
    /// every recognised run rather than matches for one term.
    /// </summary>
    private static IReadOnlyList<PdfVectorTextHit> FindCore(byte[] data, string? find, IOcrTextRecognizer ocr, PdfVectorTextOptions? options, CancellationToken cancellationToken)
    {
        if (data is null) throw new ArgumentNullException(nameof(data));
        if (ocr is null) throw new ArgumentNullException(nameof(ocr));
        PdfDocument doc = PdfDocument.Load(data);
        if (doc.IsEncrypted) throw new NotSupportedException("Encrypted PDF files are not supported.");
        LicenseGuard.EnforcePageLimit(doc.PageCount);
        return VectorTextFinder.Find(doc, find, ocr, options ?? new PdfVectorTextOptions(), cancellationToken);
    }

    private static IReadOnlyList<PdfVectorTextHit> FindManyCore(byte[] data, IEnumerable<string>? finds, IOcrTextRecognizer ocr, PdfVectorTextOptions? options, CancellationToken cancellationToken)
    {
        if (data is null) throw new ArgumentNullException(nameof(data));
        if (finds is null) throw new ArgumentNullException(nameof(finds));
        if (ocr is null) throw new ArgumentNullException(nameof(ocr));
        var owned = new List<string>();
        // Terms are copied into an owned list so the caller's sequence is enumerated once, and a
        // null or empty term anywhere rejects the whole call.
        foreach (string? find in finds)
        {
            if (string.IsNullOrEmpty(find)) throw new ArgumentException("Every find term must be non-empty.", nameof(finds));
            owned.Add(find);
        }
        // An empty term list returns a fresh empty list without loading or licence-checking the
        // document, matching the documented behaviour of an empty sequence.
        if (owned.Count == 0) return new List<PdfVectorTextHit>();
        PdfDocument doc = PdfDocument.Load(data);
        if (doc.IsEncrypted) throw new NotSupportedException("Encrypted PDF files are not supported.");
        LicenseGuard.EnforcePageLimit(doc.PageCount);
        return VectorTextFinder.FindMany(doc, owned, ocr, options ?? new PdfVectorTextOptions(), cancellationToken);
    }

    /// <summary>
    /// Buffers the whole stream in memory because the PDF is parsed from a byte array; the stream
    /// is read from its current position to the end and is not disposed here.
    /// </summary>
    private static byte[] ReadAll(Stream input)
    {
        if (input is null) throw new ArgumentNullException(nameof(input));
        using var ms = new MemoryStream();
        input.CopyTo(ms);
        return ms.ToArray();
    }
}
