using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Seltevan.PdfEditor
{
    /// <summary>
    /// Async wrappers for <see cref="PdfRedactor"/> — available only under
    /// the maintenance-mode <c>Async</c> suffix. Each method offloads the
    /// synchronous implementation to a thread-pool thread via
    /// <see cref="Task.Run{TResult}(System.Func{TResult}, System.Threading.CancellationToken)"/>.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [System.Obsolete("Use async methods on PdfRedactor directly (e.g. PdfRedactor.RedactAsync) instead.")]
    public static class PdfRedactorAsync
    {
        /// <summary>
        /// Async variant of <see cref="PdfRedactor.Redact(string, string, System.Collections.Generic.IEnumerable{PdfRedaction})"/>.
        /// </summary>
        /// <param name="inputPath">Path to the source PDF.</param>
        /// <param name="outputPath">Path the redacted PDF will be written to.</param>
        /// <param name="redactions">Redactions to apply.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task resolving to the redaction result.</returns>
        public static Task<PdfRedactionResult> RedactAsync(
            string inputPath,
            string outputPath,
            IEnumerable<PdfRedaction> redactions,
            CancellationToken cancellationToken = default)
        {
            // The redactions sequence is enumerated on the pool thread, so a lazy sequence runs
            // there.
            return Task.Run(
                () => PdfRedactor.Redact(inputPath, outputPath, redactions),
                cancellationToken);
        }

        /// <summary>
        /// Async variant of <see cref="PdfRedactor.Redact(System.IO.Stream, System.IO.Stream, System.Collections.Generic.IEnumerable{PdfRedaction})"/>. The input stream is drained asynchronously before the sync redaction runs.
        /// </summary>
        /// <param name="input">Source PDF stream. Read fully before processing starts.</param>
        /// <param name="output">Destination stream for the redacted PDF.</param>
        /// <param name="redactions">Redactions to apply.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task resolving to the redaction result.</returns>
        public static async Task<PdfRedactionResult> RedactAsync(
            Stream input,
            Stream output,
            IEnumerable<PdfRedaction> redactions,
            CancellationToken cancellationToken = default)
        {
            // A failed or cancelled read stops before any redaction is written.
            byte[] data = await AsyncStreamHelper.ReadStreamAsync(input, cancellationToken).ConfigureAwait(false);
            using MemoryStream inputMs = new(data);
            // The await inside the using scope keeps inputMs open until Redact returns; output is
            // written from the pool thread.
            return await Task.Run(
                () => PdfRedactor.Redact(inputMs, output, redactions),
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Async variant of <see cref="PdfRedactor.Redact(byte[], System.Collections.Generic.IEnumerable{PdfRedaction})"/>.
        /// </summary>
        /// <param name="inputData">Source PDF bytes, already loaded into memory.</param>
        /// <param name="redactions">Redactions to apply.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task resolving to the redacted PDF bytes.</returns>
        public static Task<byte[]> RedactAsync(
            byte[] inputData,
            IEnumerable<PdfRedaction> redactions,
            CancellationToken cancellationToken = default)
        {
            // inputData and redactions are shared with the pool thread until the task completes.
            return Task.Run(
                () => PdfRedactor.Redact(inputData, redactions),
                cancellationToken);
        }
    }
}
