using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Seltevan.PdfEditor
{
    /// <summary>
    /// Async wrappers for <see cref="PdfMerger"/>. All methods are exposed
    /// under the maintenance-mode <c>Async</c> suffix and simply offload
    /// the sync implementation to a thread-pool thread.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [System.Obsolete("Use async methods on PdfMerger directly (e.g. PdfMerger.MergeAsync) instead.")]
    public static class PdfMergerAsync
    {
        /// <summary>
        /// Async variant of <see cref="PdfMerger.Merge(string[])"/>.
        /// </summary>
        /// <param name="inputPaths">Paths to the source PDFs in concatenation order.</param>
        /// <param name="cancellationToken">Cancellation token (currently the method body itself is not cancellable).</param>
        /// <returns>A task resolving to the merged PDF bytes.</returns>
        public static Task<byte[]> MergeAsync(
            string[] inputPaths,
            CancellationToken cancellationToken = default)
        {
            // A token already cancelled makes the task cancelled without reading any file; after
            // that the merge cannot be stopped.
            return Task.Run(() => PdfMerger.Merge(inputPaths), cancellationToken);
        }

        /// <summary>
        /// Async variant of <see cref="PdfMerger.Merge(System.IO.Stream[])"/>.
        /// All input streams are drained asynchronously before the sync merge runs.
        /// </summary>
        /// <param name="inputStreams">Source PDF streams in concatenation order. Each is read fully before processing starts.</param>
        /// <param name="cancellationToken">Cancellation token (currently the method body itself is not cancellable).</param>
        /// <returns>A task resolving to the merged PDF bytes.</returns>
        public static async Task<byte[]> MergeAsync(
            Stream[] inputStreams,
            CancellationToken cancellationToken = default)
        {
            // One slot per stream, so the buffered inputs keep the caller's concatenation order;
            // an empty array yields an empty set of buffers.
            byte[][] dataArrays = new byte[inputStreams.Length][];
            // Streams are drained one at a time, so peak memory is the sum of all inputs and a
            // null entry throws before anything is merged.
            for (int i = 0; i < inputStreams.Length; i++)
            {
                // If any read fails or is cancelled, the merge never starts and the earlier
                // buffers are discarded.
                dataArrays[i] = await AsyncStreamHelper.ReadStreamAsync(inputStreams[i], cancellationToken).ConfigureAwait(false);
            }
            // Passing the buffers rather than the streams means the merge never touches the
            // caller's streams.
            return await Task.Run(() => PdfMerger.Merge(dataArrays), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Async variant of <see cref="PdfMerger.Merge(byte[][])"/>.
        /// </summary>
        /// <param name="inputData">Pre-loaded source PDFs in concatenation order.</param>
        /// <param name="cancellationToken">Cancellation token (currently the method body itself is not cancellable).</param>
        /// <returns>A task resolving to the merged PDF bytes.</returns>
        public static Task<byte[]> MergeAsync(
            byte[][] inputData,
            CancellationToken cancellationToken = default)
        {
            // The caller's arrays are read on the pool thread, so they must not be modified until
            // the task completes.
            return Task.Run(() => PdfMerger.Merge(inputData), cancellationToken);
        }

        /// <summary>
        /// Async variant of <see cref="PdfMerger.Merge(System.Collections.Generic.IEnumerable{PdfMergeInput})"/>.
        /// </summary>
        /// <param name="inputs">Merge inputs, concatenated in order.</param>
        /// <param name="cancellationToken">Cancellation token (currently the method body itself is not cancellable).</param>
        /// <returns>A task resolving to the merged PDF bytes.</returns>
        public static Task<byte[]> MergeAsync(
            IEnumerable<PdfMergeInput> inputs,
            CancellationToken cancellationToken = default)
        {
            // The inputs sequence is enumerated on the pool thread, not at the call site.
            return Task.Run(() => PdfMerger.Merge(inputs), cancellationToken);
        }

        /// <summary>
        /// Async variant of <see cref="PdfMerger.MergeToFile(string[], string)"/>.
        /// </summary>
        /// <param name="inputPaths">Paths to the source PDFs in concatenation order.</param>
        /// <param name="outputPath">Path the merged PDF will be written to.</param>
        /// <param name="cancellationToken">Cancellation token (currently the method body itself is not cancellable).</param>
        /// <returns>A task that completes once the merged PDF has been written.</returns>
        public static Task MergeToFileAsync(
            string[] inputPaths,
            string outputPath,
            CancellationToken cancellationToken = default)
        {
            // The output file is written only if the token is not cancelled before the delegate
            // starts.
            return Task.Run(() => PdfMerger.MergeToFile(inputPaths, outputPath), cancellationToken);
        }
    }
}
