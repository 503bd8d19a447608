// Stand-in for the vendor's Seltevan.PdfOcr.Tesseract assembly, which is not in this tree and
// which no package serves. It is not the vendor's engine: it hands each page image to Debian's
// `tesseract` command (apt packages tesseract-ocr and tesseract-ocr-eng) and reads the words
// from its TSV output.
using System.Diagnostics;
using System.Globalization;

namespace Seltevan.PdfOcr.Tesseract;

/// <summary>
/// Reads page images with the <c>tesseract</c> command. Every call runs its own process, so one
/// instance serves parallel callers.
/// </summary>
public sealed class TesseractOcrProvider : IOcrProvider, IDisposable
{
    /// <summary>Level of the TSV rows that hold single words.</summary>
    private const string WordLevel = "5";

    /// <inheritdoc/>
    public async Task<OcrPageOutput> RecognizeAsync(
        Stream pageImage,
        OcrOptions? opts = null,
        CancellationToken ct = default)
    {
        var start = new ProcessStartInfo("tesseract")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        // One thread per process: parallel callers each run their own tesseract, and OpenMP's
        // default of a thread per core makes several processes spin against each other (eight
        // parallel reads take over 40 s instead of 0.2 s on four cores).
        start.Environment["OMP_THREAD_LIMIT"] = "1";
        foreach (var arg in new[] { "stdin", "stdout", "-l", opts?.Language ?? "eng", "tsv" })
            start.ArgumentList.Add(arg);

        using var process = Process.Start(start)
            ?? throw new InvalidOperationException("The tesseract command could not be started.");
        try
        {
            // Both outputs are drained while the image is written, so a full pipe can't stall it.
            Task<string> tsv = process.StandardOutput.ReadToEndAsync(ct);
            Task<string> errors = process.StandardError.ReadToEndAsync(ct);
            await pageImage.CopyToAsync(process.StandardInput.BaseStream, ct).ConfigureAwait(false);
            process.StandardInput.Close();
            await process.WaitForExitAsync(ct).ConfigureAwait(false);

            // A failed read is an error, never an empty page.
            if (process.ExitCode != 0)
                throw new InvalidOperationException(
                    $"tesseract exited with code {process.ExitCode}: {(await errors.ConfigureAwait(false)).Trim()}");

            return new OcrPageOutput { Words = ParseWords(await tsv.ConfigureAwait(false)) };
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw;
        }
    }

    /// <summary>
    /// Columns: level, page, block, paragraph, line, word, left, top, width, height, conf, text.
    /// </summary>
    private static List<OcrWord> ParseWords(string tsv)
    {
        var words = new List<OcrWord>();
        foreach (var line in tsv.Split('\n'))
        {
            var f = line.TrimEnd('\r').Split('\t');
            if (f.Length < 12 || f[0] != WordLevel || string.IsNullOrWhiteSpace(f[11])) continue;
            words.Add(new OcrWord
            {
                Text = f[11],
                X = int.Parse(f[6], CultureInfo.InvariantCulture),
                Y = int.Parse(f[7], CultureInfo.InvariantCulture),
                Width = int.Parse(f[8], CultureInfo.InvariantCulture),
                Height = int.Parse(f[9], CultureInfo.InvariantCulture),
                Confidence = double.Parse(f[10], CultureInfo.InvariantCulture)
            });
        }
        return words;
    }

    /// <summary>Each call's process ends with the call, so there is nothing to release.</summary>
    public void Dispose()
    {
    }
}
