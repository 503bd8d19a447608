using System;
using System.IO;
using System.Threading.Tasks;
using Seltevan.PdfEditor.Engine;
using Seltevan.PdfEditor.Licensing;

namespace Seltevan.PdfEditor
{
    /// <summary>
    /// Stamps (overlay or underlay) one independent PDF onto another.
    /// Current implementation handles the common pattern of a multi-page source
    /// +  a single-page stamp reused across pages (e.g. logo / watermark / seal).
    /// </summary>
    public static class PdfStamper
    {
        /// <summary>
        /// Overlays <paramref name="stampPdf"/>'s page <see cref="PdfStampOptions.StampPageNumber"/> onto numbered target pages.
        /// </summary>
        public static PdfStampResult Overlay(string inputPath, string outputPath, byte[] stampPdf, PdfStampOptions options = null)
        {
            LicenseGuard.EnsureInitialized();
            var data = File.ReadAllBytes(inputPath);
            // The output is written only after stamping succeeds, so a failure leaves outputPath
            // untouched.
            var result = ApplyCore(data, stampPdf, overlay: true, options, out var stampResult);
            File.WriteAllBytes(outputPath, result);
            return stampResult;
        }

        /// <summary>
        /// Overlays <paramref name="stampPdf"/>'s page <see cref="PdfStampOptions.StampPageNumber"/> onto numbered target pages.
        /// </summary>
        public static byte[] Overlay(byte[] data, byte[] stampPdf, PdfStampOptions options = null)
        {
            LicenseGuard.EnsureInitialized();
            // The byte[] overloads discard the stamp result, so the stamped page count is not
            // available to their callers.
            return ApplyCore(data, stampPdf, overlay: true, options, out _);
        }

        /// <summary>
        /// Overlays <paramref name="stampPdf"/>'s page <see cref="PdfStampOptions.StampPageNumber"/> onto numbered target pages.
        /// </summary>
        public static PdfStampResult Overlay(Stream input, Stream output, byte[] stampPdf, PdfStampOptions options = null)
        {
            LicenseGuard.EnsureInitialized();
            byte[] data;
            // The input is read from its current position. Neither stream is disposed, and the
            // result is written at the output's current position without a Flush.
            using (var ms = new MemoryStream()) { input.CopyTo(ms); data = ms.ToArray(); }
            var result = ApplyCore(data, stampPdf, overlay: true, options, out var stampResult);
            output.Write(result, 0, result.Length);
            return stampResult;
        }

        /// <summary>
        /// Overlays <paramref name="stampPdf"/>'s page <see cref="PdfStampOptions.StampPageNumber"/> onto numbered target pages.
        /// </summary>
        public static Task<byte[]> OverlayAsync(byte[] data, byte[] stampPdf, PdfStampOptions options = null, System.Threading.CancellationToken cancellationToken = default)
        {
            // The token is only observed before the work starts, not during stamping.
            return Task.Run(() => Overlay(data, stampPdf, options), cancellationToken);
        }

        /// <summary>
        /// Underlays <paramref name="stampPdf"/>'s page <see cref="PdfStampOptions.StampPageNumber"/> beneath numbered target pages.
        /// </summary>
        public static PdfStampResult Underlay(string inputPath, string outputPath, byte[] stampPdf, PdfStampOptions options = null)
        {
            LicenseGuard.EnsureInitialized();
            var data = File.ReadAllBytes(inputPath);
            var result = ApplyCore(data, stampPdf, overlay: false, options, out var stampResult);
            File.WriteAllBytes(outputPath, result);
            return stampResult;
        }

        /// <summary>
        /// Underlays <paramref name="stampPdf"/>'s page <see cref="PdfStampOptions.StampPageNumber"/> beneath numbered target pages.
        /// </summary>
        public static byte[] Underlay(byte[] data, byte[] stampPdf, PdfStampOptions options = null)
        {
            LicenseGuard.EnsureInitialized();
            return ApplyCore(data, stampPdf, overlay: false, options, out _);
        }

        /// <summary>
        /// Underlays <paramref name="stampPdf"/>'s page <see cref="PdfStampOptions.StampPageNumber"/> beneath numbered target pages.
        /// </summary>
        public static Task<byte[]> UnderlayAsync(byte[] data, byte[] stampPdf, PdfStampOptions options = null, System.Threading.CancellationToken cancellationToken = default)
        {
            return Task.Run(() => Underlay(data, stampPdf, options), cancellationToken);
        }

        private static byte[] ApplyCore(byte[] data, byte[] stampPdf, bool overlay, PdfStampOptions options, out PdfStampResult stampResult)
        {
            // Null options means stamp page 1, opacity 1.0 and all pages.
            var opt = options ?? new PdfStampOptions();
            var doc = PdfDocument.Load(data);
            if (doc.IsEncrypted)
                throw new NotSupportedException("Encrypted PDF files are not supported.");
            // The page limit applies to the target document only, after its encryption check. The
            // stamp document is loaded only after that.
            LicenseGuard.EnforcePageLimit(doc.PageCount);

            var stampDoc = PdfDocument.Load(stampPdf);
            if (stampDoc.IsEncrypted)
                throw new NotSupportedException("Stamp PDF is encrypted.");

            // StampPageNumber, Opacity and PageRange are passed on without being checked here.
            var r = StampEngine.Apply(doc, stampDoc, opt.StampPageNumber, overlay, opt.Opacity, opt.PageRange);
            stampResult = new PdfStampResult { PagesStamped = r.PagesStamped };

            // When the engine reports no stream or object changes, the input array itself is
            // returned, not a copy. The path and stream overloads then write the input bytes out
            // unchanged. PagesStamped is set either way.
            if (r.StreamModifications.Count == 0 && r.ObjectModifications.Count == 0)
                return data;
            return PdfRewriter.WriteIncrementalWithObjectMods(doc, r.StreamModifications, r.ObjectModifications);
        }
    }

    public class PdfStampResult
    {
        public int PagesStamped { get; set; }
    }

    public class PdfStampOptions
    {
        /// <summary>
        /// 1-based page number (1..stamp.PageCount) of the stamp document to use as the stamp.
        /// </summary>
        public int StampPageNumber { get; set; } = 1;

        /// <summary>
        /// Pages to stamp (1-based, inclusive). Null = all pages.
        /// </summary>
        public int[] PageRange { get; set; }

        /// <summary>
        /// Stamp opacity (0..1). Default 1.0.
        /// </summary>
        public double Opacity { get; set; } = 1.0;
    }
}
