using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Seltevan.PdfEditor.Engine;
using Seltevan.PdfEditor.Licensing;

namespace Seltevan.PdfEditor;

/// <summary>
/// PDF redaction engine. Removes text and draws black boxes over secret data.
/// </summary>
public static class PdfRedactor
{
    /// <param name="inputPath">PDF file to redact.</param>
    /// <param name="outputPath">Destination path for the redacted PDF.</param>
    /// <param name="redactions">Redactions to apply (see <see cref="PdfRedaction"/>).</param>
    public static PdfRedactionResult Redact(string inputPath, string outputPath, IEnumerable<PdfRedaction> redactions)
    {
        // Readiness is checked before arguments, so licensing errors take precedence over argument
        // errors.
        EnsureReady();
        if (string.IsNullOrEmpty(inputPath)) throw new ArgumentNullException(nameof(inputPath));
        if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException(nameof(outputPath));
        if (redactions == null) throw new ArgumentNullException(nameof(redactions));

        // The whole file is read into memory; redaction works on bytes only.
        var data = File.ReadAllBytes(inputPath);
        var result = RedactCore(data, redactions, out var redactionResult);
        File.WriteAllBytes(outputPath, result);
        return redactionResult;
    }

    /// <param name="input">Stream with the PDF to redact.</param>
    /// <param name="output">Destination stream for the redacted PDF.</param>
    public static PdfRedactionResult Redact(Stream input, Stream output, IEnumerable<PdfRedaction> redactions)
    {
        EnsureReady();
        if (input == null) throw new ArgumentNullException(nameof(input));
        if (output == null) throw new ArgumentNullException(nameof(output));
        if (redactions == null) throw new ArgumentNullException(nameof(redactions));

        // The input stream is buffered from its current position; it is neither rewound nor
        // disposed here.
        byte[] data;
        using (var ms = new MemoryStream())
        {
            input.CopyTo(ms);
            data = ms.ToArray();
        }

        var result = RedactCore(data, redactions, out var redactionResult);
        // The output stream is left open at the position after the written bytes.
        output.Write(result, 0, result.Length);
        return redactionResult;
    }

    /// <param name="inputData">Byte array with the PDF to redact.</param>
    /// <returns>Redacted PDF as a byte array.</returns>
    public static byte[] Redact(byte[] inputData, IEnumerable<PdfRedaction> redactions)
    {
        EnsureReady();
        if (inputData == null) throw new ArgumentNullException(nameof(inputData));
        if (redactions == null) throw new ArgumentNullException(nameof(redactions));

        // The byte overload discards the result details; use a path or stream overload to get
        // counts and warnings.
        return RedactCore(inputData, redactions, out _);
    }

    /// <summary>Asynchronous redaction from path to path.</summary>
    public static Task<PdfRedactionResult> RedactAsync(string inputPath, string outputPath,
        IEnumerable<PdfRedaction> redactions, System.Threading.CancellationToken cancellationToken = default)
        => Task.Run(() => Redact(inputPath, outputPath, redactions), cancellationToken);

    /// <summary>Asynchronous redaction from byte[] to byte[].</summary>
    public static Task<byte[]> RedactAsync(byte[] inputData, IEnumerable<PdfRedaction> redactions,
        System.Threading.CancellationToken cancellationToken = default)
        => Task.Run(() => Redact(inputData, redactions), cancellationToken);

    private static byte[] RedactCore(byte[] data, IEnumerable<PdfRedaction> redactions, out PdfRedactionResult result)
    {
        var doc = PdfDocument.Load(data);
        // Encrypted input is refused before the page limit, so no password handling happens in
        // redaction.
        if (doc.IsEncrypted)
            throw new NotSupportedException("Encrypted PDF files are not supported. Remove the password protection and try again.");

        LicenseGuard.EnforcePageLimit(doc.PageCount);
        // Copying the redactions enumerates the caller's sequence exactly once, before the engine
        // runs.
        var list = new List<PdfRedaction>(redactions);
        var engineResult = RedactionEngine.Redact(doc, list);

        byte[] outputData;
        // The document is rewritten only when the engine changed a stream or an object.
        if (engineResult.Modifications.Count > 0 || engineResult.ObjectModifications.Count > 0)
        {
            outputData = PdfRewriter.WriteIncrementalWithObjectMods(doc, engineResult.Modifications,
                engineResult.ObjectModifications);
        }
        else
        {
            // With no changes the input array itself is returned, so the caller's input and output
            // share one instance.
            outputData = data;
        }

        // Warnings are copied into a new list, so the caller can change them without affecting the
        // engine result.
        result = new PdfRedactionResult
        {
            RedactionsApplied = engineResult.RedactionsApplied,
            PagesModified = engineResult.PagesModified.Count,
            Warnings = new List<string>(engineResult.Warnings)
        };
        return outputData;
    }

    private static void EnsureReady()
    {
        Seltevan.PdfEditor.Licensing.LicenseGuard.EnsureInitialized();
    }
}

/// <summary>
/// Redaction rule. Set <see cref="Text"/> for text mode or <see cref="Area"/> for direct zone mode.
/// </summary>
public class PdfRedaction
{
    /// <summary>Text to search and redact (case-sensitive by default).</summary>
    public string Text { get; set; }
    /// <summary>Use regular expression.</summary>
    public bool IsRegex { get; set; }
    /// <summary>Draw a filled rectangle over removed text (true by default).</summary>
    public bool DrawBox { get; set; } = true;
    /// <summary>Replace text with another text instead of just drawing a box.</summary>
    public string ReplaceWith { get; set; }
    /// <summary>Case-sensitive search (true by default).</summary>
    public bool CaseSensitive { get; set; } = true;

    /// <summary>Specific page number (1-based); null applies to all pages.</summary>
    public int? PageNumber { get; set; }
    /// <summary>Direct zone redaction: region rectangle in PDF points on the target page.</summary>
    public PdfRect Area { get; set; }
}

/// <summary>Rectangle for redaction area (PDF coordinates, bottom-left origin).</summary>
public class PdfRect
{
    /// <summary>
    /// Coordinates are PDF points with a bottom-left origin, so Y is the lower edge.
    /// </summary>
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }

    public PdfRect() { }
    public PdfRect(double x, double y, double width, double height)
    {
        X = x; Y = y; Width = width; Height = height;
    }
}

/// <summary>Result of a redaction operation.</summary>
public class PdfRedactionResult
{
    /// <summary>Number of redactions applied.</summary>
    public int RedactionsApplied { get; set; }
    /// <summary>Pages touched by redaction.</summary>
    public int PagesModified { get; set; }
    /// <summary>Warnings.</summary>
    public List<string> Warnings { get; set; } = new();
}
