using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Seltevan.PdfEditor
{
    /// <summary>
    /// Async wrappers for <see cref="PdfSigner"/> — available only under
    /// the maintenance-mode <c>Async</c> suffix.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [System.Obsolete("Use async methods on PdfSigner directly (e.g. PdfSigner.SignAsync) instead.")]
    public static class PdfSignerAsync
    {
        /// <summary>
        /// Async variant of <see cref="PdfSigner.Sign(string, PdfSignOptions)"/> — path → signed bytes.
        /// </summary>
        public static Task<byte[]> SignAsync(
            string inputPath,
            PdfSignOptions options,
            CancellationToken cancellationToken = default)
            => Task.Run(() => PdfSigner.Sign(inputPath, options), cancellationToken);

        /// <summary>
        /// Async variant of <see cref="PdfSigner.Sign(string, string, PdfSignOptions)"/> — path → path.
        /// </summary>
        public static Task SignAsync(
            string inputPath,
            string outputPath,
            PdfSignOptions options,
            CancellationToken cancellationToken = default)
            => Task.Run(() => PdfSigner.Sign(inputPath, outputPath, options), cancellationToken);

        /// <summary>
        /// Async variant of <see cref="PdfSigner.Sign(byte[], PdfSignOptions)"/> — bytes → bytes.
        /// </summary>
        public static Task<byte[]> SignAsync(
            byte[] inputData,
            PdfSignOptions options,
            CancellationToken cancellationToken = default)
            => Task.Run(() => PdfSigner.Sign(inputData, options), cancellationToken);

        /// <summary>
        /// Async variant of <see cref="PdfSigner.Sign(System.IO.Stream, PdfSignOptions)"/> — stream → bytes.
        /// </summary>
        public static async Task<byte[]> SignAsync(
            Stream input,
            PdfSignOptions options,
            CancellationToken cancellationToken = default)
        {
            // Buffering first means the byte overload is used for signing, not the stream
            // overload.
            byte[] data = await AsyncStreamHelper.ReadStreamAsync(input, cancellationToken).ConfigureAwait(false);
            // Cancellation only stops the start; a signature in progress is completed.
            return await Task.Run(() => PdfSigner.Sign(data, options), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Async variant of <see cref="PdfSigner.Verify(string)"/>.
        /// </summary>
        public static Task<PdfSignatureInfo> VerifyAsync(
            string path,
            CancellationToken cancellationToken = default)
            => Task.Run(() => PdfSigner.Verify(path), cancellationToken);

        /// <summary>
        /// Async variant of <see cref="PdfSigner.Verify(byte[])"/>.
        /// </summary>
        public static Task<PdfSignatureInfo> VerifyAsync(
            byte[] pdfData,
            CancellationToken cancellationToken = default)
            => Task.Run(() => PdfSigner.Verify(pdfData), cancellationToken);

        /// <summary>
        /// Async variant of <see cref="PdfSigner.Verify(System.IO.Stream)"/>.
        /// </summary>
        public static async Task<PdfSignatureInfo> VerifyAsync(
            Stream stream,
            CancellationToken cancellationToken = default)
        {
            // A null stream throws from the helper before verification is queued.
            byte[] data = await AsyncStreamHelper.ReadStreamAsync(stream, cancellationToken).ConfigureAwait(false);
            // Uses the byte overload, so no stream wrapper needs to stay open.
            return await Task.Run(() => PdfSigner.Verify(data), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Async variant of <see cref="PdfSigner.VerifyAll(string)"/>.
        /// </summary>
        public static Task<List<PdfSignatureInfo>> VerifyAllAsync(
            string path,
            CancellationToken cancellationToken = default)
            => Task.Run(() => PdfSigner.VerifyAll(path), cancellationToken);

        /// <summary>
        /// Async variant of <see cref="PdfSigner.VerifyAll(byte[])"/>.
        /// </summary>
        public static Task<List<PdfSignatureInfo>> VerifyAllAsync(
            byte[] pdfData,
            CancellationToken cancellationToken = default)
            => Task.Run(() => PdfSigner.VerifyAll(pdfData), cancellationToken);
    }
}
