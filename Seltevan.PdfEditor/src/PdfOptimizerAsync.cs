using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Seltevan.PdfEditor
{
    /// <summary>
    /// Async wrappers for <see cref="PdfOptimizer"/> — available only under
    /// the maintenance-mode <c>Async</c> suffix. Each method offloads the
    /// synchronous implementation to a thread-pool thread via
    /// <see cref="Task.Run{TResult}(System.Func{TResult}, System.Threading.CancellationToken)"/>.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [System.Obsolete("Use async methods on PdfOptimizer directly (e.g. PdfOptimizer.OptimizeAsync) instead.")]
    public static class PdfOptimizerAsync
    {
        /// <summary>
        /// Async variant of <see cref="PdfOptimizer.Optimize(string, string, PdfOptimizeOptions)"/>.
        /// </summary>
        /// <param name="inputPath">Path to the source PDF.</param>
        /// <param name="outputPath">Path the optimised PDF will be written to.</param>
        /// <param name="options">Optional optimisation options.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task resolving to a <see cref="PdfOptimizeResult"/>.</returns>
        public static Task<PdfOptimizeResult> OptimizeAsync(
            string inputPath,
            string outputPath,
            PdfOptimizeOptions? options = null,
            CancellationToken cancellationToken = default)
        {
            // options may be null; it is passed through unchanged to Optimize.
            return Task.Run(
                () => PdfOptimizer.Optimize(inputPath, outputPath, options),
                cancellationToken);
        }

        /// <summary>
        /// Async variant of <see cref="PdfOptimizer.Optimize(System.IO.Stream, System.IO.Stream, PdfOptimizeOptions)"/>. The input stream is drained asynchronously before the sync work runs.
        /// </summary>
        /// <param name="input">Source PDF stream. Read fully before processing starts.</param>
        /// <param name="output">Destination stream for the optimised PDF.</param>
        /// <param name="options">Optional optimisation options.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task resolving to a <see cref="PdfOptimizeResult"/>.</returns>
        public static async Task<PdfOptimizeResult> OptimizeAsync(
            Stream input,
            Stream output,
            PdfOptimizeOptions? options = null,
            CancellationToken cancellationToken = default)
        {
            // The input is fully buffered, so memory use equals the input size before optimising.
            byte[] data = await AsyncStreamHelper.ReadStreamAsync(input, cancellationToken).ConfigureAwait(false);
            using MemoryStream inputMs = new(data);
            // Awaiting here keeps inputMs open for the whole Optimize call; output is written on
            // the pool thread.
            return await Task.Run(
                () => PdfOptimizer.Optimize(inputMs, output, options),
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Async variant of <see cref="PdfOptimizer.Optimize(byte[], PdfOptimizeOptions)"/>.
        /// </summary>
        /// <param name="inputData">Source PDF bytes, already loaded into memory.</param>
        /// <param name="options">Optional optimisation options.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task resolving to the optimised PDF bytes.</returns>
        public static Task<byte[]> OptimizeAsync(
            byte[] inputData,
            PdfOptimizeOptions? options = null,
            CancellationToken cancellationToken = default)
        {
            // The caller must not modify inputData until the task completes.
            return Task.Run(
                () => PdfOptimizer.Optimize(inputData, options),
                cancellationToken);
        }
    }
}
