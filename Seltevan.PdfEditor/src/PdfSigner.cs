using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Seltevan.PdfEditor.Licensing;
using Seltevan.PdfEditor.Engine;

namespace Seltevan.PdfEditor
{
    /// <summary>
    /// Provides methods for digitally signing and verifying PDF documents.
    /// All methods are static — no instance creation required.
    /// </summary>
    public static class PdfSigner
    {
        // ---------------------------------------------------------------
        // Sign
        // ---------------------------------------------------------------

        /// <summary>
        /// Digitally signs a PDF file and returns the signed PDF as a byte array.
        /// </summary>
        /// <param name="inputPath">Path to the input PDF file.</param>
        /// <param name="options">Signature options including certificate and visibility settings.</param>
        /// <returns>The signed PDF as a byte array.</returns>
        public static byte[] Sign(string inputPath, PdfSignOptions options)
        {
            // The licence check runs before argument validation. An uninitialised licence is
            // therefore reported even when the arguments are also null.
            EnsureReady();
            // An empty path is rejected with ArgumentNullException, the same as a null path.
            if (string.IsNullOrEmpty(inputPath)) throw new ArgumentNullException(nameof(inputPath));
            if (options == null) throw new ArgumentNullException(nameof(options));

            // The whole file is read into memory before signing, so memory use grows with the file
            // size.
            byte[] data = File.ReadAllBytes(inputPath);
            return SignCore(data, options);
        }

        /// <summary>
        /// Digitally signs a PDF file and saves the signed result to <paramref name="outputPath"/>.
        /// </summary>
        /// <param name="inputPath">Path to the input PDF file.</param>
        /// <param name="outputPath">Path for the signed output PDF file.</param>
        /// <param name="options">Signature options including certificate and visibility settings.</param>
        public static void Sign(string inputPath, string outputPath, PdfSignOptions options)
        {
            EnsureReady();
            if (string.IsNullOrEmpty(inputPath)) throw new ArgumentNullException(nameof(inputPath));
            if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException(nameof(outputPath));
            if (options == null) throw new ArgumentNullException(nameof(options));

            byte[] data = File.ReadAllBytes(inputPath);
            byte[] result = SignCore(data, options);
            // The output is written only after signing has succeeded, so a failed signing never
            // creates or overwrites outputPath. The input has already been fully read, so
            // outputPath may be the same file as inputPath.
            File.WriteAllBytes(outputPath, result);
        }

        /// <summary>
        /// Digitally signs a PDF from a byte array and returns the signed PDF as a byte array.
        /// </summary>
        /// <param name="inputData">The PDF data to sign.</param>
        /// <param name="options">Signature options including certificate and visibility settings.</param>
        /// <returns>The signed PDF as a byte array.</returns>
        public static byte[] Sign(byte[] inputData, PdfSignOptions options)
        {
            EnsureReady();
            if (inputData == null) throw new ArgumentNullException(nameof(inputData));
            if (options == null) throw new ArgumentNullException(nameof(options));

            return SignCore(inputData, options);
        }

        /// <summary>
        /// Digitally signs a PDF from a stream and returns the signed PDF as a byte array.
        /// </summary>
        /// <param name="input">The input stream containing PDF data to sign.</param>
        /// <param name="options">Signature options including certificate and visibility settings.</param>
        /// <returns>The signed PDF as a byte array.</returns>
        public static byte[] Sign(Stream input, PdfSignOptions options)
        {
            EnsureReady();
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (options == null) throw new ArgumentNullException(nameof(options));

            byte[] data;
            using (var ms = new MemoryStream())
            {
                // Copying starts at the stream's current position, not the beginning. The caller's
                // stream is not disposed and is left positioned at its end.
                input.CopyTo(ms);
                data = ms.ToArray();
            }

            return SignCore(data, options);
        }

        // ---------------------------------------------------------------
        // Verify
        // ---------------------------------------------------------------

        /// <summary>
        /// Verifies the first digital signature in a PDF file.
        /// </summary>
        /// <param name="path">Path to the signed PDF file.</param>
        /// <returns>Signature information including validity status.</returns>
        public static PdfSignatureInfo Verify(string path)
        {
            EnsureReady();
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException(nameof(path));

            byte[] data = File.ReadAllBytes(path);
            return VerifyCore(data);
        }

        /// <summary>
        /// Verifies the first digital signature in a signed PDF byte array.
        /// </summary>
        /// <param name="pdfData">The signed PDF data.</param>
        /// <returns>Signature information including validity status.</returns>
        public static PdfSignatureInfo Verify(byte[] pdfData)
        {
            EnsureReady();
            if (pdfData == null) throw new ArgumentNullException(nameof(pdfData));

            return VerifyCore(pdfData);
        }

        /// <summary>
        /// Verifies the first digital signature in a signed PDF stream.
        /// </summary>
        /// <param name="stream">Stream containing the signed PDF data.</param>
        /// <returns>Signature information including validity status.</returns>
        public static PdfSignatureInfo Verify(Stream stream)
        {
            EnsureReady();
            if (stream == null) throw new ArgumentNullException(nameof(stream));

            byte[] data;
            using (var ms = new MemoryStream())
            {
                // The stream is read from its current position and is neither rewound nor disposed
                // here.
                stream.CopyTo(ms);
                data = ms.ToArray();
            }

            return VerifyCore(data);
        }

        // ---------------------------------------------------------------
        // VerifyAll
        // ---------------------------------------------------------------

        /// <summary>
        /// Verifies all digital signatures in a PDF file.
        /// </summary>
        /// <param name="path">Path to the signed PDF file.</param>
        /// <returns>List of signature information for all signatures found.</returns>
        public static List<PdfSignatureInfo> VerifyAll(string path)
        {
            EnsureReady();
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException(nameof(path));

            byte[] data = File.ReadAllBytes(path);
            return VerifyAllCore(data);
        }

        /// <summary>
        /// Verifies all digital signatures in a signed PDF byte array.
        /// </summary>
        /// <param name="pdfData">The signed PDF data.</param>
        /// <returns>List of signature information for all signatures found.</returns>
        public static List<PdfSignatureInfo> VerifyAll(byte[] pdfData)
        {
            EnsureReady();
            if (pdfData == null) throw new ArgumentNullException(nameof(pdfData));

            return VerifyAllCore(pdfData);
        }

        /// <summary>
        /// Verifies all digital signatures in a signed PDF stream.
        /// </summary>
        /// <param name="stream">Stream containing the signed PDF data.</param>
        /// <returns>List of signature information for all signatures found.</returns>
        public static List<PdfSignatureInfo> VerifyAll(Stream stream)
        {
            EnsureReady();
            if (stream == null) throw new ArgumentNullException(nameof(stream));

            byte[] data;
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                data = ms.ToArray();
            }

            return VerifyAllCore(data);
        }

        // ---------------------------------------------------------------
        // Async
        // ---------------------------------------------------------------

        /// <summary>
        /// Asynchronously signs a PDF file and returns the signed PDF as a byte array.
        /// </summary>
        public static Task<byte[]> SignAsync(string inputPath, PdfSignOptions options,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // The token is only checked before the work starts. Once Sign is running it runs to
            // completion, so cancelling later has no effect on the signing itself.
            return Task.Run(() => Sign(inputPath, options), cancellationToken);
        }

        /// <summary>
        /// Asynchronously signs a PDF file and saves the signed result to <paramref name="outputPath"/>.
        /// </summary>
        public static Task SignAsync(string inputPath, string outputPath, PdfSignOptions options,
            System.Threading.CancellationToken cancellationToken = default)
        {
            return Task.Run(() => Sign(inputPath, outputPath, options), cancellationToken);
        }

        /// <summary>
        /// Asynchronously signs a PDF from a byte array and returns the signed PDF as a byte array.
        /// </summary>
        public static Task<byte[]> SignAsync(byte[] inputData, PdfSignOptions options,
            System.Threading.CancellationToken cancellationToken = default)
        {
            return Task.Run(() => Sign(inputData, options), cancellationToken);
        }

        /// <summary>
        /// Asynchronously verifies the first digital signature in a PDF file.
        /// </summary>
        public static Task<PdfSignatureInfo> VerifyAsync(string path,
            System.Threading.CancellationToken cancellationToken = default)
        {
            return Task.Run(() => Verify(path), cancellationToken);
        }

        /// <summary>
        /// Asynchronously verifies the first digital signature in a signed PDF byte array.
        /// </summary>
        public static Task<PdfSignatureInfo> VerifyAsync(byte[] pdfData,
            System.Threading.CancellationToken cancellationToken = default)
        {
            return Task.Run(() => Verify(pdfData), cancellationToken);
        }

        /// <summary>
        /// Asynchronously verifies all digital signatures in a PDF file.
        /// </summary>
        public static Task<List<PdfSignatureInfo>> VerifyAllAsync(string path,
            System.Threading.CancellationToken cancellationToken = default)
        {
            return Task.Run(() => VerifyAll(path), cancellationToken);
        }

        /// <summary>
        /// Asynchronously verifies all digital signatures in a signed PDF byte array.
        /// </summary>
        public static Task<List<PdfSignatureInfo>> VerifyAllAsync(byte[] pdfData,
            System.Threading.CancellationToken cancellationToken = default)
        {
            return Task.Run(() => VerifyAll(pdfData), cancellationToken);
        }

        // ---------------------------------------------------------------
        // Internal core methods
        // ---------------------------------------------------------------

        private static byte[] SignCore(byte[] data, PdfSignOptions options)
        {
            // The certificate is checked before the PDF is loaded, so a missing certificate fails
            // without any parsing cost.
            if (options.Certificate == null)
                throw new ArgumentException("Certificate is required for signing.", nameof(options));

            // The document is parsed here only for the encryption and page-count checks. The
            // engine receives the original bytes again, so each signing parses the input twice.
            var doc = PdfDocument.Load(data);
            if (doc.IsEncrypted)
                throw new NotSupportedException(
                    "Encrypted PDF files are not supported. " +
                    "Remove the password protection and try again.");

            // The licence page limit is applied after the encryption check and before any signing
            // work. An encrypted file is reported as unsupported rather than as over the limit.
            LicenseGuard.EnforcePageLimit(doc.PageCount);

            // Resolve the signature rectangle
            var rect = options.Rectangle;
            if (rect == null && options.Visible)
                rect = new PdfSignatureRectangle(36, 36, 200, 60); // Default visible signature box

            var engineParams = new SignatureParams
            {
                Certificate = options.Certificate,
                Reason = options.Reason,
                Location = options.Location,
                ContactInfo = options.ContactInfo,
                SignerName = options.SignerName,
                Visible = options.Visible,
                PageNumber = options.PageNumber,
                RectX = rect?.X ?? 0,
                RectY = rect?.Y ?? 0,
                RectWidth = rect?.Width ?? 0,
                RectHeight = rect?.Height ?? 0
            };

            return Seltevan.PdfEditor.Engine.SignatureEngine.Sign(data, engineParams);
        }

        /// <summary>
        /// Verification does not apply the licence page limit; only EnsureReady guards it.
        /// </summary>
        private static PdfSignatureInfo VerifyCore(byte[] data)
        {
            var engineResult = Seltevan.PdfEditor.Engine.SignatureEngine.Verify(data);
            return MapEngineResult(engineResult);
        }

        private static List<PdfSignatureInfo> VerifyAllCore(byte[] data)
        {
            // The engine's results are mapped in the order it returns them, one entry per
            // signature.
            var engineResults = Seltevan.PdfEditor.Engine.SignatureEngine.VerifyAllSignatures(data);
            // The list capacity is preset to the engine's result count, so adding the entries
            // never needs to reallocate.
            var sdkList = new List<PdfSignatureInfo>(engineResults.Count);
            foreach (var engineResult in engineResults)
            {
                sdkList.Add(MapEngineResult(engineResult));
            }
            return sdkList;
        }

        private static PdfSignatureInfo MapEngineResult(Seltevan.PdfEditor.Engine.SignatureVerificationResult engineResult)
        {
            // This is a field-by-field copy. Any new property on the engine result stays invisible
            // to SDK callers until it is added here.
            return new PdfSignatureInfo
            {
                IsSigned = engineResult.IsSigned,
                SignerName = engineResult.SignerName,
                Reason = engineResult.Reason,
                Location = engineResult.Location,
                SignDate = engineResult.SignDate,
                IsValid = engineResult.IsValid,
                ValidationMessage = engineResult.ValidationMessage,
                CertificateSubject = engineResult.CertificateSubject,
                CertificateIssuer = engineResult.CertificateIssuer,
                CertificateSerialNumber = engineResult.CertificateSerialNumber,
                CertificateNotBefore = engineResult.CertificateNotBefore,
                CertificateNotAfter = engineResult.CertificateNotAfter,
                HasTimestamp = engineResult.HasTimestamp,
                TimestampDate = engineResult.TimestampDate,
            };
        }

        /// <summary>
        /// Every public entry point calls this first, so licence initialisation is enforced on both
        /// sign and verify paths.
        /// </summary>
        private static void EnsureReady()
        {
            LicenseGuard.EnsureInitialized();
        }
    }
}
