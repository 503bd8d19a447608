using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Seltevan.PdfEditor.Engine;
using Seltevan.PdfEditor.Licensing;

namespace Seltevan.PdfEditor;

/// <summary>Static entry point for QR stamping and QR placeholder filling.</summary>
public static class PdfQrStamp
{
    /// <summary>Stamps one QR code on a PDF file.</summary>
    public static QrStampResult ApplyQrStamp(string inputPath, string outputPath, QrStampOptions options)
    {
        // Readiness is checked before the arguments, so a licensing failure is reported even when
        // the arguments are also bad.
        EnsureReady();
        if (string.IsNullOrEmpty(inputPath)) throw new ArgumentNullException(nameof(inputPath));
        if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException(nameof(outputPath));
        if (options == null) throw new ArgumentNullException(nameof(options));
        // Only the path overloads pass the input path to the engine; the stream and byte overloads
        // pass null.
        var result = QrStampEngine.ApplyPositioned(File.ReadAllBytes(inputPath), options, inputPath,
            CancellationToken.None, out var stampResult);
        File.WriteAllBytes(outputPath, result);
        return stampResult;
    }

    /// <summary>Stamps one QR code from stream to stream.</summary>
    public static QrStampResult ApplyQrStamp(Stream input, Stream output, QrStampOptions options)
    {
        EnsureReady();
        if (input == null) throw new ArgumentNullException(nameof(input));
        if (output == null) throw new ArgumentNullException(nameof(output));
        if (options == null) throw new ArgumentNullException(nameof(options));
        // The whole input stream is buffered in memory from its current position before stamping.
        var result = QrStampEngine.ApplyPositioned(ReadAll(input), options, null, CancellationToken.None,
            out var stampResult);
        // The result is written at the output stream's current position; the stream is neither
        // flushed, rewound nor closed here.
        output.Write(result, 0, result.Length);
        return stampResult;
    }

    /// <summary>Stamps one QR code from bytes to bytes.</summary>
    public static byte[] ApplyQrStamp(byte[] inputData, QrStampOptions options)
    {
        EnsureReady();
        if (inputData == null) throw new ArgumentNullException(nameof(inputData));
        if (options == null) throw new ArgumentNullException(nameof(options));
        // Same as the overload with an out result, except the stamp details are discarded.
        return QrStampEngine.ApplyPositioned(inputData, options, null, CancellationToken.None, out _);
    }

    /// <summary>Stamps one QR code from bytes to bytes and returns result details.</summary>
    public static byte[] ApplyQrStamp(byte[] inputData, QrStampOptions options, out QrStampResult result)
    {
        EnsureReady();
        if (inputData == null) throw new ArgumentNullException(nameof(inputData));
        if (options == null) throw new ArgumentNullException(nameof(options));
        return QrStampEngine.ApplyPositioned(inputData, options, null, CancellationToken.None, out result);
    }

    /// <summary>Fills QR placeholders on a PDF file.</summary>
    public static QrStampResult ApplyQrPlaceholders(string inputPath, string outputPath, QrPlaceholderOptions options)
    {
        EnsureReady();
        if (string.IsNullOrEmpty(inputPath)) throw new ArgumentNullException(nameof(inputPath));
        if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException(nameof(outputPath));
        if (options == null) throw new ArgumentNullException(nameof(options));
        // Placeholder filling follows the same order as positioned stamping: readiness, argument
        // checks, read, engine, write.
        var result = QrStampEngine.ApplyPlaceholders(File.ReadAllBytes(inputPath), options, inputPath,
            CancellationToken.None, out var stampResult);
        File.WriteAllBytes(outputPath, result);
        return stampResult;
    }

    /// <summary>Fills QR placeholders from stream to stream.</summary>
    public static QrStampResult ApplyQrPlaceholders(Stream input, Stream output, QrPlaceholderOptions options)
    {
        EnsureReady();
        if (input == null) throw new ArgumentNullException(nameof(input));
        if (output == null) throw new ArgumentNullException(nameof(output));
        if (options == null) throw new ArgumentNullException(nameof(options));
        var result = QrStampEngine.ApplyPlaceholders(ReadAll(input), options, null, CancellationToken.None,
            out var stampResult);
        // As with stamping, the output stream is left open and positioned after the written bytes.
        output.Write(result, 0, result.Length);
        return stampResult;
    }

    /// <summary>Fills QR placeholders from bytes to bytes.</summary>
    public static byte[] ApplyQrPlaceholders(byte[] inputData, QrPlaceholderOptions options, out QrStampResult result)
    {
        EnsureReady();
        if (inputData == null) throw new ArgumentNullException(nameof(inputData));
        if (options == null) throw new ArgumentNullException(nameof(options));
        return QrStampEngine.ApplyPlaceholders(inputData, options, null, CancellationToken.None, out result);
    }

    /// <summary>Validates QR content and light appearance without changing a document.</summary>
    public static QrValidationResult Validate(string content, QrAppearance appearance = null)
    {
        // A null content is validated as an empty string, and a null appearance uses a fresh
        // QrStampOptions with its defaults. No license check is made and no document is read.
        return BarcodeArtwork.Validate(content ?? "", appearance ?? new QrStampOptions());
    }

    /// <summary>Stamps one QR code on a PDF file asynchronously.</summary>
    public static Task<QrStampResult> ApplyQrStampAsync(string inputPath, string outputPath, QrStampOptions options,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // The argument checks run synchronously, so bad arguments throw from this call rather than
        // from the returned task.
        EnsureReady();
        if (string.IsNullOrEmpty(inputPath)) throw new ArgumentNullException(nameof(inputPath));
        if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException(nameof(outputPath));
        if (options == null) throw new ArgumentNullException(nameof(options));
        return Task.Run(() =>
        {
            // The token is passed into the engine so a long stamping run can stop part way.
            var result = QrStampEngine.ApplyPositioned(File.ReadAllBytes(inputPath), options, inputPath,
                cancellationToken, out var stampResult);
            // Checked again after the engine returns so a cancelled run never creates or
            // overwrites the output file.
            cancellationToken.ThrowIfCancellationRequested();
            File.WriteAllBytes(outputPath, result);
            return stampResult;
        }, cancellationToken);
    }

    /// <summary>Stamps one QR code from stream to stream asynchronously.</summary>
    public static Task<QrStampResult> ApplyQrStampAsync(Stream input, Stream output, QrStampOptions options,
        System.Threading.CancellationToken cancellationToken = default)
    {
        EnsureReady();
        if (input == null) throw new ArgumentNullException(nameof(input));
        if (output == null) throw new ArgumentNullException(nameof(output));
        if (options == null) throw new ArgumentNullException(nameof(options));
        return Task.Run(() =>
        {
            // The input stream is read on a pool thread, so the caller must not use that stream
            // until the task completes.
            var result = QrStampEngine.ApplyPositioned(ReadAll(input), options, null, cancellationToken,
                out var stampResult);
            // Nothing is written to the output stream once cancellation is requested after
            // stamping.
            cancellationToken.ThrowIfCancellationRequested();
            output.Write(result, 0, result.Length);
            return stampResult;
        }, cancellationToken);
    }

    /// <summary>Stamps one QR code from bytes to bytes asynchronously.</summary>
    public static Task<byte[]> ApplyQrStampAsync(byte[] inputData, QrStampOptions options,
        System.Threading.CancellationToken cancellationToken = default)
    {
        EnsureReady();
        if (inputData == null) throw new ArgumentNullException(nameof(inputData));
        if (options == null) throw new ArgumentNullException(nameof(options));
        return Task.Run(() =>
            {
                // No check after the engine because nothing is written here; cancelling late still
                // yields the stamped bytes.
                return QrStampEngine.ApplyPositioned(inputData, options, null, cancellationToken, out _);
            }, cancellationToken);
    }

    /// <summary>Fills QR placeholders on a PDF file asynchronously.</summary>
    public static Task<QrStampResult> ApplyQrPlaceholdersAsync(string inputPath, string outputPath,
        QrPlaceholderOptions options, System.Threading.CancellationToken cancellationToken = default)
    {
        EnsureReady();
        if (string.IsNullOrEmpty(inputPath)) throw new ArgumentNullException(nameof(inputPath));
        if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException(nameof(outputPath));
        if (options == null) throw new ArgumentNullException(nameof(options));
        return Task.Run(() =>
        {
            // The file is read inside the task, so I/O errors surface when the task is awaited,
            // not from this call.
            var result = QrStampEngine.ApplyPlaceholders(File.ReadAllBytes(inputPath), options, inputPath,
                cancellationToken, out var stampResult);
            // Cancellation is checked before the write, so a cancelled fill leaves any existing
            // output file untouched.
            cancellationToken.ThrowIfCancellationRequested();
            File.WriteAllBytes(outputPath, result);
            return stampResult;
        }, cancellationToken);
    }

    /// <summary>Fills QR placeholders from stream to stream asynchronously.</summary>
    public static Task<QrStampResult> ApplyQrPlaceholdersAsync(Stream input, Stream output,
        QrPlaceholderOptions options, System.Threading.CancellationToken cancellationToken = default)
    {
        EnsureReady();
        if (input == null) throw new ArgumentNullException(nameof(input));
        if (output == null) throw new ArgumentNullException(nameof(output));
        if (options == null) throw new ArgumentNullException(nameof(options));
        return Task.Run(() =>
        {
            // The input stream is consumed on a pool thread, as with the stamping overload.
            var result = QrStampEngine.ApplyPlaceholders(ReadAll(input), options, null, cancellationToken,
                out var stampResult);
            cancellationToken.ThrowIfCancellationRequested();
            output.Write(result, 0, result.Length);
            return stampResult;
        }, cancellationToken);
    }

    /// <summary>
    /// Copies from the stream's current position to its end; the source stream is not rewound or
    /// disposed.
    /// </summary>
    private static byte[] ReadAll(Stream input)
    {
        using var mem = new MemoryStream();
        input.CopyTo(mem);
        return mem.ToArray();
    }

    /// <summary>
    /// One place for the license check, called first by every public method except Validate.
    /// </summary>
    private static void EnsureReady()
    {
        Seltevan.PdfEditor.Licensing.LicenseGuard.EnsureInitialized();
    }
}

/// <summary>Options shared by visible QR appearance builders.</summary>
public class QrAppearance
{
    /// <summary>Label drawn below the QR code.</summary>
    public string Caption { get; set; }
    /// <summary>Requested QR/barcode size in PDF points (72 points = 1 inch).</summary>
    public double SizePoints { get; set; } = 72;
    /// <summary>QR error correction level. Defaults to Medium.</summary>
    public QrErrorCorrection ErrorCorrection { get; set; } = QrErrorCorrection.M;
    /// <summary>Smallest allowed module size in millimeters.</summary>
    public double? MinimumModuleSizeMm { get; set; }
    /// <summary>Code symbology.</summary>
    public BarcodeType BarcodeType { get; set; }
    /// <summary>Bar height in PDF points for linear barcodes.</summary>
    public double? BarHeightPoints { get; set; }
    /// <summary>Quiet zone around the code in modules.</summary>
    public int? QuietZoneModules { get; set; }
    /// <summary>Foreground color. Defaults to black.</summary>
    public PdfColor ForegroundColor { get; set; } = PdfColor.Black;
    /// <summary>Background color. Defaults to white.</summary>
    public PdfColor BackgroundColor { get; set; } = PdfColor.White;
    /// <summary>Minimum foreground/background contrast ratio. Defaults to 4.5.</summary>
    public double MinimumContrastRatio { get; set; } = 4.5;
    /// <summary>Caption font size in PDF points.</summary>
    public double CaptionFontSize { get; set; } = 8;
    /// <summary>Allows physically undersized codes.</summary>
    public bool AllowUndersized { get; set; }
}

/// <summary>Options for positioned QR stamping.</summary>
public class QrStampOptions : QrAppearance
{
    /// <summary>QR content. May be textual or a full URL.</summary>
    public string Content { get; set; } = "";
    /// <summary>Tokens replaced inside the content before encoding.</summary>
    public IDictionary<string, string> Values { get; set; }
    /// <summary>Output filename token for ${File} and ${FileName}.</summary>
    public string FileName { get; set; }
    /// <summary>Date token value.</summary>
    public DateTime? Date { get; set; }
    /// <summary>Date format for ${Date}.</summary>
    public string DateFormat { get; set; } = "yyyy-MM-dd";
    /// <summary>Optional Bates numbering options.</summary>
    public BatesStampOptions Bates { get; set; }
    /// <summary>Position on each visual page.</summary>
    public QrPosition Position { get; set; } = QrPosition.BottomRight;
    /// <summary>Left edge when Position is Custom.</summary>
    public double X { get; set; }
    /// <summary>Bottom edge when Position is Custom.</summary>
    public double Y { get; set; }
    /// <summary>Margin from the page edge in inches.</summary>
    public double MarginInches { get; set; } = 0.5;
    /// <summary>Pages stamped by Position and Margin.</summary>
    public QrPageSelection Pages { get; set; }
    /// <summary>Page indexes stamped by Position and Margin.</summary>
    public int[] PageRange { get; set; }
    /// <summary>Optional password for encrypted inputs.</summary>
    public string Password { get; set; }
    /// <summary>Optional owner password for encrypted output.</summary>
    public string OutputOwnerPassword { get; set; }
    /// <summary>When true, explicitly permit an unsigned rewrite of an already signed input.</summary>
    public bool AllowSignedInput { get; set; }
}

/// <summary>Options for placeholder-driven QR filling.</summary>
public class QrPlaceholderOptions : QrAppearance
{
    /// <summary>Replacement values keyed by placeholder name.</summary>
    public IDictionary<string, string> Values { get; set; }
    /// <summary>Output filename token for ${File} and ${FileName}.</summary>
    public string FileName { get; set; }
    /// <summary>Date token value.</summary>
    public DateTime? Date { get; set; }
    /// <summary>Date format for ${Date}.</summary>
    public string DateFormat { get; set; } = "yyyy-MM-dd";
    /// <summary>Pages searched for placeholders.</summary>
    public int[] PageRange { get; set; }
    /// <summary>Throws when any referenced placeholder is missing, malformed, or valueless.</summary>
    public bool RequireValues { get; set; }
    /// <summary>Optional password for encrypted inputs.</summary>
    public string Password { get; set; }
    /// <summary>Optional owner password for encrypted output.</summary>
    public string OutputOwnerPassword { get; set; }
    /// <summary>When true, explicitly permit an unsigned rewrite of an already signed input.</summary>
    public bool AllowSignedInput { get; set; }
}

/// <summary>Result of QR stamping or placeholder filling.</summary>
public class QrStampResult
{
    /// <summary>Pages touched by the output.</summary>
    public int PagesStamped { get; set; }
    /// <summary>QR/barcode codes drawn.</summary>
    public int CodesDrawn { get; set; }
    /// <summary>Per-code details.</summary>
    public List<QrStampDetail> Codes { get; set; } = new List<QrStampDetail>();
    /// <summary>SHA-256 of the input bytes.</summary>
    public string InputSha256 { get; set; } = "";
    /// <summary>Non-fatal warnings.</summary>
    public List<string> Warnings { get; set; } = new List<string>();
}

/// <summary>Per-code placement details.</summary>
public class QrStampDetail
{
    public int PageNumber { get; set; }
    public string PlaceholderName { get; set; }
    public int Version { get; set; }
    public double ModuleSizeMm { get; set; }
    public string Content { get; set; } = "";
    public PdfRect Bounds { get; set; } = new PdfRect();
}

/// <summary>Validation result for QR content and capacity.</summary>
public class QrValidationResult
{
    public bool IsValid { get; set; }
    public bool Fits { get; set; }
    public int Version { get; set; }
    public int ModuleCount { get; set; }
    public double ModuleSizeMm { get; set; }
    public double MinimumSizePoints { get; set; }
    public string Message { get; set; } = "";
    public string Warning { get; set; } = "";
}
