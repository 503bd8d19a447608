using Seltevan.PdfEditor.Engine;
using Seltevan.PdfEditor.Licensing;

namespace Seltevan.PdfEditor;

/// <summary>
/// Configuration for N-up imposition. Controls the sheet size, the grid containing each source page
/// cell, and the inter-cell spacing.
/// </summary>
public class ImpositionOptions
{
    /// <summary>
    /// Row count of the sheet grid. Default is 2 (two rows per sheet).
    /// </summary>
    public int Rows { get; set; } = 2;

    /// <summary>
    /// Column count of the sheet grid. Default is 1 (single column per sheet).
    /// </summary>
    public int Columns { get; set; } = 1;

    /// <summary>
    /// Sheet size preset.
    /// </summary>
    public PdfPageSize SheetSize { get; set; }

    /// <summary>
    /// Use landscape orientation when composing sheets.
    /// </summary>
    public bool Landscape { get; set; }

    /// <summary>
    /// Inset applied around the whole cell block on all four edges, in PDF user-space points.
    /// </summary>
    public double MarginPoints { get; set; } = 18.0;

    /// <summary>
    /// Gap between adjacent cells, in PDF user-space points.
    /// </summary>
    public double GutterPoints { get; set; } = 12.0;

    /// <summary>
    /// Draw cut lines between cells. Enabled by default.
    /// </summary>
    public bool DrawCutLines { get; set; } = true;
}

/// <summary>
/// Composes an N-up imposition: the source pages are laid out in a
/// <see cref="ImpositionOptions.Rows"/> x <see cref="ImpositionOptions.Columns"/> grid on each
/// sheet with <see cref="ImpositionOptions.MarginPoints"/> and
/// <see cref="ImpositionOptions.GutterPoints"/>. The sheet size is taken from
/// <see cref="ImpositionOptions.SheetSize"/>. All inputs are merged first with
/// <see cref="PdfMerger.Merge(IEnumerable{PdfMergeInput})"/>.
/// </summary>
public static class PdfImposer
{
    /// <summary>
    /// Returns imposed PDF bytes for a sequence of <paramref name="inputs"/>.
    /// </summary>
    public static byte[] NUp(
        IEnumerable<PdfMergeInput> inputs,
        ImpositionOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        LicenseGuard.EnsureInitialized();

        if (inputs == null)
            throw new ArgumentNullException(nameof(inputs));

        // The sequence is materialised once so the empty check and the merge see the same inputs.
        List<PdfMergeInput> list = inputs.ToList();

        if (list.Count == 0)
            throw new ArgumentException("At least one input is required.", nameof(inputs));

        // A null options object means the defaults: 2 rows, 1 column, 18-point margin, 12-point
        // gutter and cut lines.
        options ??= new ImpositionOptions();

        // Options are validated before merging so invalid settings fail without the cost of the
        // merge.
        ValidateOptions(options);

        // All inputs are merged first so that imposition runs over one continuous page sequence;
        // with 2 rows and 1 column, 5 source pages fill 3 sheets.
        byte[] merged = PdfMerger.Merge(list);

        // Cancellation is checked between the merge and the layout because the merge itself
        // receives no token.
        cancellationToken.ThrowIfCancellationRequested();

        var doc = PdfDocument.Load(merged);
        var layout = ImpositionLayout.From(options);

        return ImpositionEngine.Build(doc, layout, cancellationToken);
    }

    /// <summary>
    /// Returns imposed PDF bytes for raw PDF buffers.
    /// </summary>
    public static byte[] NUp(
        IEnumerable<byte[]> inputData,
        ImpositionOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        if (inputData == null)
            throw new ArgumentNullException(nameof(inputData));

        // The buffers are wrapped lazily and materialised by the overload taking PdfMergeInput; a
        // null buffer is passed on as given.
        return NUp(inputData.Select(d => new PdfMergeInput(d)), options, cancellationToken);
    }

    /// <summary>
    /// Returns imposed PDF bytes for a sequence of PDF streams.
    /// </summary>
    public static byte[] NUp(
        IEnumerable<Stream> inputStreams,
        ImpositionOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        if (inputStreams == null)
            throw new ArgumentNullException(nameof(inputStreams));

        var buffers = new List<byte[]>();
        // Every stream is read to its end before imposition starts, so all sources are held in
        // memory together, and the streams are not disposed here.
        foreach (Stream s in inputStreams)
        {
            if (s == null)
                throw new ArgumentException("Input stream cannot be null.", nameof(inputStreams));

            using var ms = new MemoryStream();
            s.CopyTo(ms);
            buffers.Add(ms.ToArray());
        }

        return NUp(buffers, options, cancellationToken);
    }

    /// <summary>
    /// Asynchronously imposes a sequence of <paramref name="inputs"/> into an N-up PDF.
    /// </summary>
    public static Task<byte[]> NUpAsync(
        IEnumerable<PdfMergeInput> inputs,
        ImpositionOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() => NUp(inputs, options, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Writes an N-up PDF built from <paramref name="inputPaths"/> to <paramref name="outputPath"/>.
    /// </summary>
    public static void NUpToFile(
        IEnumerable<string> inputPaths,
        string outputPath,
        ImpositionOptions? options = null)
    {
        if (inputPaths == null)
            throw new ArgumentNullException(nameof(inputPaths));
        if (string.IsNullOrEmpty(outputPath))
            throw new ArgumentNullException(nameof(outputPath));

        // Files are read when the list is built, before options are validated, so a missing input
        // file fails first.
        byte[] bytes = NUp(inputPaths.Select(p => PdfMergeInput.FromFile(p)).ToList(), options);
        File.WriteAllBytes(outputPath, bytes);
    }

    /// <summary>
    /// Asynchronously writes an N-up PDF built from <paramref name="inputPaths"/> to
    /// <paramref name="outputPath"/>.
    /// </summary>
    public static Task NUpToFileAsync(
        IEnumerable<string> inputPaths,
        string outputPath,
        ImpositionOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // The token only affects the start of the task and is not passed to NUpToFile, so a
        // started imposition runs to completion.
        return Task.Run(() => NUpToFile(inputPaths, outputPath, options), cancellationToken);
    }

    private static void ValidateOptions(ImpositionOptions options)
    {
        // Rows and columns are limited to 1 to 100 each, at most 10,000 cells per sheet; zero
        // would leave no cell to draw a page into.
        if (options.Rows < 1 || options.Rows > 100)
            throw new ArgumentOutOfRangeException(nameof(options), options.Rows, "Rows must be between 1 and 100.");
        if (options.Columns < 1 || options.Columns > 100)
            throw new ArgumentOutOfRangeException(nameof(options), options.Columns, "Columns must be between 1 and 100.");
        // Zero margins and gutters are accepted; only negative values, which would overlap cells
        // or push them off the sheet, are rejected.
        if (options.MarginPoints < 0)
            throw new ArgumentOutOfRangeException(nameof(options), options.MarginPoints, "MarginPoints cannot be negative.");
        if (options.GutterPoints < 0)
            throw new ArgumentOutOfRangeException(nameof(options), options.GutterPoints, "GutterPoints cannot be negative.");
    }
}
