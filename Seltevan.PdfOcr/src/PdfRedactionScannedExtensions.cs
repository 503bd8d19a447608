using Seltevan.PdfEditor;
using Seltevan.PdfOcr.Engine;

namespace Seltevan.PdfOcr;

/// <summary>
/// Scanned-page redaction, called as <c>PdfRedaction.RedactScannedAsync(...)</c> on the
/// library's <see cref="PdfRedaction"/>.
/// </summary>
public static class PdfRedactionScannedExtensions
{
    extension(PdfRedaction)
    {
        /// <summary>
        /// Burns the terms of <paramref name="options"/> out of every page that is one full-page
        /// scan: the scan is read with <paramref name="ocr"/>, each occurrence gets a box,
        /// <paramref name="redactor"/> fills the boxes, and the new image takes the old one's
        /// place. Other pages are left as they are and counted as skipped. The output is always
        /// written, as a copy of the input when nothing matched.
        /// </summary>
        public static async Task<ScannedRedactionResult> RedactScannedAsync(
            string inputPath,
            string outputPath,
            RedactionOptions options,
            IProgress<OcrProgress>? progress,
            IOcrProvider ocr,
            IImageRedactor redactor,
            CancellationToken ct = default)
        {
            var analysis = await Task.Run(() => FullPageImageExtractor.Analyze(inputPath), ct).ConfigureAwait(false);
            var result = new ScannedRedactionResult();
            var burned = new List<(int ImageIndex, byte[] Image)>();
            int pageCount = analysis.Info.PageCount;

            for (int pageNumber = 1; pageNumber <= pageCount; pageNumber++)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report(new OcrProgress { PageNumber = pageNumber, TotalPages = pageCount });

                PdfImageInfo? scan = FullPageImageExtractor.FindScan(analysis, pageNumber);
                if (scan == null)
                {
                    result.PagesSkipped++;
                    continue;
                }

                OcrPageOutput recognized;
                using (var image = new MemoryStream(scan.Data, writable: false))
                    recognized = await ocr.RecognizeAsync(image, null, ct).ConfigureAwait(false);

                List<RedactionMatch> matches = RedactionMatcher.Find(recognized.Words, options);
                if (matches.Count == 0) continue;

                burned.Add((scan.Index, redactor.Burn(scan.Data, matches.Select(m => m.Box).ToList())));
                result.OccurrencesRedacted += matches.Count;
            }

            await Task.Run(() => File.WriteAllBytes(outputPath, PutBack(File.ReadAllBytes(inputPath), burned)), ct)
                .ConfigureAwait(false);
            return result;
        }
    }

    /// <summary>
    /// Replaces each burned image object in turn. The burned image has the scan's pixel size and
    /// takes the same place on the page.
    /// </summary>
    private static byte[] PutBack(byte[] pdf, List<(int ImageIndex, byte[] Image)> burned)
    {
        foreach (var (imageIndex, image) in burned)
        {
            using var input = new MemoryStream(pdf, writable: false);
            using var output = new MemoryStream();
            PdfImageEditor.Replace(input, output, image, new PdfImageReplaceOptions
            {
                ImageIndices = [imageIndex],
                ScaleMode = ImageScaleMode.MatchOriginalSize
            });
            pdf = output.ToArray();
        }
        return pdf;
    }
}
