/*
 * Turns one PDF page into an image for OCR. It prefers an embedded full-page image and otherwise
 * renders the page with the Windows PDF API. The document analysis used by both paths is cached
 * for one path at a time under a lock. Repeated calls for pages of the same file reuse that
 * analysis, and a call for a different path replaces it.
 */
using Seltevan.PdfEditor;
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using global::Windows.Data.Pdf;
using global::Windows.Graphics.Imaging;
using global::Windows.Storage;
using global::Windows.Storage.Streams;
namespace Seltevan.PdfOcr.Windows
{
    [SupportedOSPlatform("windows")]
    public sealed class WindowsPdfRasterizer : IPdfRasterizer
    {
        /// <summary>
        /// An embedded image is used only when its resolution is at most this multiple of the
        /// requested dpi.
        /// </summary>
        private const int NativeDpiCapFactor = 2;
        private readonly object _cacheLock = new object();
        private string _cachedPath;
        /// <summary>
        /// Single-entry cache keyed by _cachedPath; both fields change together under _cacheLock.
        /// </summary>
        private FullPageImageExtractor.DocumentAnalysis _cachedAnalysis;
        public int GetPageCount(string pdfPath)
        {
            return PdfInspector.Inspect(pdfPath).PageCount;
        }
        public async Task<RasterizedPage> RasterizePageAsync(
            string pdfPath, int pageNumber, int dpi, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(pdfPath)) throw new ArgumentNullException(nameof(pdfPath));
            // Normalising to a full path lets relative and absolute forms of the same file hit the
            // same cache entry.
            string full = Path.GetFullPath(pdfPath);
            FullPageImageExtractor.DocumentAnalysis analysis = GetAnalysis(full);
            if (dpi <= 0) dpi = 300;
            RasterizedPage image = FullPageImageExtractor.TryExtract(analysis, pageNumber);
            // At 150 dpi, an embedded 300 dpi scan is returned as is, while a 600 dpi scan is
            // rendered at 150 dpi instead.
            if (image != null &&
                image.DpiX <= dpi * NativeDpiCapFactor &&
                image.DpiY <= dpi * NativeDpiCapFactor)
            {
                return image;
            }
            return await RenderWithWindowsAsync(full, analysis, pageNumber, dpi, ct).ConfigureAwait(false);
        }
        private FullPageImageExtractor.DocumentAnalysis GetAnalysis(string fullPath)
        {
            lock (_cacheLock)
            {
                // Paths compare case-insensitively. A null analysis counts as a miss and is
                // recomputed on the next call.
                if (_cachedAnalysis == null ||
                    !string.Equals(_cachedPath, fullPath, StringComparison.OrdinalIgnoreCase))
                {
                    _cachedAnalysis = FullPageImageExtractor.Analyze(fullPath);
                    _cachedPath = fullPath;
                }
                return _cachedAnalysis;
            }
        }
        private static async Task<RasterizedPage> RenderWithWindowsAsync(
            string fullPath, FullPageImageExtractor.DocumentAnalysis analysis, int pageNumber,
            int dpi, CancellationToken ct)
        {
            // Page sizes come from the cached analysis when it is present, and otherwise from a
            // fresh inspection.
            PdfDocumentInfo info = analysis?.Info ?? PdfInspector.Inspect(fullPath);
            // pageNumber is 1-based, while Windows page indexes are 0-based, hence the -1 below.
            if (pageNumber < 1 || pageNumber > info.Pages.Count) throw new ArgumentOutOfRangeException(nameof(pageNumber));
            PdfPageInfo pageInfo = info.Pages[pageNumber - 1];
            // Points are 1/72 inch, so a 612 x 792 pt page at 150 dpi becomes 1275 x 1650 pixels,
            // with at least one pixel per side.
            int pxW = Math.Max(1, (int)Math.Round(pageInfo.WidthInPoints * dpi / 72.0));
            int pxH = Math.Max(1, (int)Math.Round(pageInfo.HeightInPoints * dpi / 72.0));
            StorageFile file = await StorageFile.GetFileFromPathAsync(fullPath).AsTask(ct).ConfigureAwait(false);
            PdfDocument doc = await PdfDocument.LoadFromFileAsync(file).AsTask(ct).ConfigureAwait(false);
            using (PdfPage page = doc.GetPage((uint)(pageNumber - 1)))
            using (InMemoryRandomAccessStream ras = new InMemoryRandomAccessStream())
            {
                var opts = new PdfPageRenderOptions
                {
                    DestinationWidth = (uint)pxW,
                    DestinationHeight = (uint)pxH,
                    BitmapEncoderId = BitmapEncoder.PngEncoderId
                };
                await page.RenderToStreamAsync(ras, opts).AsTask(ct).ConfigureAwait(false);
                byte[] data = await ToBytesAsync(ras, ct).ConfigureAwait(false);
                return new RasterizedPage
                {
                    ImageData = new MemoryStream(data),
                    Width = pxW,
                    Height = pxH,
                    DpiX = dpi,
                    DpiY = dpi
                };
            }
        }
        private static async Task<byte[]> ToBytesAsync(IRandomAccessStream ras, CancellationToken ct)
        {
            // Copies the whole rendered stream, from position 0, into one byte array.
            ras.Seek(0);
            uint size = (uint)ras.Size;
            var buffer = new byte[size];
            using (var reader = new DataReader(ras.GetInputStreamAt(0)))
            {
                await reader.LoadAsync(size).AsTask(ct).ConfigureAwait(false);
                reader.ReadBytes(buffer);
            }
            return buffer;
        }
    }
}
