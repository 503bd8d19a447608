/*
 * Stamps Bates numbers onto an existing PDF and can also place a QR code on each stamped page.
 * Each public entry point, whether path, stream or byte array, sync or async, first runs the
 * license initialisation check and validates its arguments. It then gathers the whole input into
 * one byte array and hands it to ApplyCore, using default options when none are given. ApplyCore
 * loads the document, refuses encrypted files, checks the page count, lets BatesStampEngine
 * compute the edits and writes them as an incremental update. An optional QR pass then runs as a
 * second update over those bytes.
 */
using Seltevan.PdfEditor.Engine;
using Seltevan.PdfEditor.Licensing;

namespace Seltevan.PdfEditor
{
    public static class PdfBatesStamp
    {
        public static BatesStampResult ApplyBatesStamp(string inputPath, string outputPath, BatesStampOptions? options = null)
        {
            EnsureReady();
            if (string.IsNullOrEmpty(inputPath)) throw new ArgumentNullException(nameof(inputPath));
            if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException(nameof(outputPath));

            // The whole file is read into memory and nothing is written to outputPath until
            // stamping succeeds, so a failure leaves any existing output file untouched.
            var data = File.ReadAllBytes(inputPath);
            var result = ApplyCore(data, options ?? new BatesStampOptions(), out var stampResult);
            File.WriteAllBytes(outputPath, result);
            return stampResult;
        }

        public static BatesStampResult ApplyBatesStamp(Stream input, Stream output, BatesStampOptions? options = null)
        {
            EnsureReady();
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (output == null) throw new ArgumentNullException(nameof(output));

            byte[] data;
            using (var ms = new MemoryStream())
            {
                // Copies from the stream's current position to its end, so if the caller has
                // already read part of the stream, only the remainder is stamped.
                input.CopyTo(ms);
                data = ms.ToArray();
            }

            var result = ApplyCore(data, options ?? new BatesStampOptions(), out var stampResult);
            // Writes at the output stream's current position; the stream is neither flushed nor
            // disposed here.
            output.Write(result, 0, result.Length);
            return stampResult;
        }

        public static byte[] ApplyBatesStamp(byte[] inputData, BatesStampOptions? options = null)
        {
            EnsureReady();
            if (inputData == null) throw new ArgumentNullException(nameof(inputData));

            // This overload returns only the bytes; the stamp summary is discarded.
            return ApplyCore(inputData, options ?? new BatesStampOptions(), out _);
        }

        public static Task<BatesStampResult> ApplyBatesStampAsync(string inputPath, string outputPath, BatesStampOptions? options = null, CancellationToken cancellationToken = default)
        {
            // The token is only given to Task.Run, so it can stop the work from starting but is
            // not observed once ApplyBatesStamp is running.
            return Task.Run(() => ApplyBatesStamp(inputPath, outputPath, options), cancellationToken);
        }

        public static Task<BatesStampResult> ApplyBatesStampAsync(Stream input, Stream output, BatesStampOptions? options = null, CancellationToken cancellationToken = default)
        {
            return Task.Run(() => ApplyBatesStamp(input, output, options), cancellationToken);
        }

        public static Task<byte[]> ApplyBatesStampAsync(byte[] inputData, BatesStampOptions? options = null, CancellationToken cancellationToken = default)
        {
            return Task.Run(() => ApplyBatesStamp(inputData, options), cancellationToken);
        }

        private static byte[] ApplyCore(byte[] data, BatesStampOptions options, out BatesStampResult result)
        {
            var doc = PdfDocument.Load(data);
            if (doc.IsEncrypted)
                throw new NotSupportedException(
                    "Encrypted PDF files are not supported. Remove the password protection and try again.");

            // The page count is checked before the engine does any stamping work.
            LicenseGuard.EnforcePageLimit(doc.PageCount);

            var engineResult = BatesStampEngine.Apply(doc, options);

            result = new BatesStampResult
            {
                FirstNumber = engineResult.FirstNumber,
                LastNumber = engineResult.LastNumber,
                PagesStamped = engineResult.PagesStamped,
                DigitsUsed = engineResult.DigitsUsed,
                Warnings = new List<string>(engineResult.Warnings),
            };

            // When the engine produced no stream or object edits, the input array itself is
            // returned and the QR pass is skipped, so the byte[] overload hands the caller back
            // its own array.
            if (engineResult.StreamModifications.Count == 0 &&
                engineResult.ObjectModifications.Count == 0)
                return data; // Nothing stamped, return input unchanged

            var rewritten = PdfRewriter.WriteIncrementalWithObjectMods(
                doc, engineResult.StreamModifications, engineResult.ObjectModifications);

            // Pair a QR on the same pages: a second incremental update over
            // the stamped output.
            if (options.QrCode is null || engineResult.PagesStamped == 0)
                return rewritten;

            // StampedPages is given the same loaded document and options as the Bates pass, so the
            // QR codes land on the pages that pass chose.
            var qrOptions = PairedQrOptions(
                options, BatesStampEngine.StampedPages(doc, options));
            // The QR engine works on the rewritten bytes rather than on doc, so its edits are
            // appended after the Bates update.
            var qrOut = QrStampEngine.ApplyPositioned(
                rewritten, qrOptions, null, CancellationToken.None, out var qrResult);
            // QR warnings are appended after the Bates warnings, and any text already in the list
            // is skipped, so a message raised by both passes appears once.
            foreach (var warning in qrResult.Warnings)
                if (!result.Warnings.Contains(warning))
                    result.Warnings.Add(warning);
            return qrOut;
        }

        /// <summary>
        /// The QR options for the paired pass: the caller's QR settings on the
        /// stamped pages, placed in the Bates number's corner.
        /// </summary>
        private static QrStampOptions PairedQrOptions(BatesStampOptions bates, int[] pages) =>
            new QrStampOptions
            {
                BarcodeType = bates.QrCode!.BarcodeType,
                SizePoints = bates.QrCode.SizePoints,
                BarHeightPoints = bates.QrCode.BarHeightPoints,
                QuietZoneModules = bates.QrCode.QuietZoneModules,
                ErrorCorrection = bates.QrCode.ErrorCorrection,
                ForegroundColor = bates.QrCode.ForegroundColor,
                BackgroundColor = bates.QrCode.BackgroundColor,
                MinimumContrastRatio = bates.QrCode.MinimumContrastRatio,
                Caption = bates.QrCode.Caption,
                CaptionFontSize = bates.QrCode.CaptionFontSize,
                MinimumModuleSizeMm = bates.QrCode.MinimumModuleSizeMm,
                AllowUndersized = bates.QrCode.AllowUndersized,
                Content = string.IsNullOrEmpty(bates.QrCode.Content)
                    ? "{Bates}"
                    : bates.QrCode.Content,
                Values = bates.QrCode.Values,
                FileName = bates.QrCode.FileName,
                DateFormat = bates.QrCode.DateFormat,
                Date = bates.QrCode.Date,
                Bates = bates,
                Position = bates.Position switch
                {
                    BatesPosition.TopLeft => QrPosition.TopLeft,
                    BatesPosition.TopCenter => QrPosition.TopCenter,
                    BatesPosition.TopRight => QrPosition.TopRight,
                    BatesPosition.BottomLeft => QrPosition.BottomLeft,
                    BatesPosition.BottomCenter => QrPosition.BottomCenter,
                    _ => QrPosition.BottomRight,
                },
                MarginInches = bates.MarginInches,
                PageRange = pages,
                AllowSignedInput = true,
            };

        /// <summary>
        /// Every synchronous overload calls this before checking its arguments, so an uninitialised
        /// license fails even when the input is null; the async overloads reach it through them.
        /// </summary>
        private static void EnsureReady()
        {
            LicenseGuard.EnsureInitialized();
        }
    }
}
