using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Seltevan.PdfEditor
{
    /// <summary>
    /// Async wrappers for <see cref="PdfSplitter"/>.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [System.Obsolete("Use async methods on PdfSplitter directly (e.g. PdfSplitter.SplitAsync) instead.")]
    public static class PdfSplitterAsync
    {
        /// <summary>
        /// Async variant of <see cref="PdfSplitter.Split(string)"/>.
        /// </summary>
        /// <param name="inputPath">Path to the source PDF.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task resolving to one byte-array per page.</returns>
        public static Task<List<byte[]>> SplitAsync(
            string inputPath,
            CancellationToken cancellationToken = default)
        {
            // The token only prevents the start; a split that has begun runs to the end.
            return Task.Run(() => PdfSplitter.Split(inputPath), cancellationToken);
        }

        /// <summary>
        /// Async variant of <see cref="PdfSplitter.Split(System.IO.Stream)"/>. The input stream is drained asynchronously before the sync split runs.
        /// </summary>
        /// <param name="inputStream">Source PDF stream. Read fully before processing starts.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task resolving to one byte-array per page.</returns>
        public static async Task<List<byte[]>> SplitAsync(
            Stream inputStream,
            CancellationToken cancellationToken = default)
        {
            // Buffering first means the caller's stream is never read from the pool thread.
            byte[] data = await AsyncStreamHelper.ReadStreamAsync(inputStream, cancellationToken).ConfigureAwait(false);
            // The byte overload is used here, so no MemoryStream needs to outlive the split.
            return await Task.Run(() => PdfSplitter.Split(data), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Async variant of <see cref="PdfSplitter.Split(byte[])"/>.
        /// </summary>
        /// <param name="inputData">Source PDF bytes, already loaded into memory.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task resolving to one byte-array per page.</returns>
        public static Task<List<byte[]>> SplitAsync(
            byte[] inputData,
            CancellationToken cancellationToken = default)
        {
            // inputData is shared with the pool thread and must stay unchanged until the task
            // completes.
            return Task.Run(() => PdfSplitter.Split(inputData), cancellationToken);
        }

        /// <summary>
        /// Async variant of <see cref="PdfSplitter.ExtractPages(string, int[])"/>.
        /// </summary>
        /// <param name="inputPath">Path to the source PDF.</param>
        /// <param name="pageNumbers">Page numbers to copy.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task resolving to the bytes of the new PDF containing the requested pages.</returns>
        public static Task<byte[]> ExtractPagesAsync(
            string inputPath,
            int[] pageNumbers,
            CancellationToken cancellationToken = default)
        {
            // pageNumbers is read on the pool thread, so changes to the array before completion
            // affect which pages are copied.
            return Task.Run(() => PdfSplitter.ExtractPages(inputPath, pageNumbers), cancellationToken);
        }

        /// <summary>
        /// Async variant of <see cref="PdfSplitter.ExtractPages(System.IO.Stream, int[])"/>. The input stream is drained asynchronously before the sync extraction runs.
        /// </summary>
        /// <param name="inputStream">Source PDF stream. Read fully before processing starts.</param>
        /// <param name="pageNumbers">Page numbers to copy.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task resolving to the bytes of the new PDF containing the requested pages.</returns>
        public static async Task<byte[]> ExtractPagesAsync(
            Stream inputStream,
            int[] pageNumbers,
            CancellationToken cancellationToken = default)
        {
            // A read failure or cancellation surfaces here, before any page is copied.
            byte[] data = await AsyncStreamHelper.ReadStreamAsync(inputStream, cancellationToken).ConfigureAwait(false);
            // Uses the byte overload so the buffered data is passed directly with no extra stream
            // wrapper.
            return await Task.Run(() => PdfSplitter.ExtractPages(data, pageNumbers), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Async variant of <see cref="PdfSplitter.ExtractPages(byte[], int[])"/>.
        /// </summary>
        /// <param name="inputData">Source PDF bytes, already loaded into memory.</param>
        /// <param name="pageNumbers">Page numbers to copy.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task resolving to the bytes of the new PDF containing the requested pages.</returns>
        public static Task<byte[]> ExtractPagesAsync(
            byte[] inputData,
            int[] pageNumbers,
            CancellationToken cancellationToken = default)
        {
            // Both arrays are shared with the pool thread, not copied.
            return Task.Run(() => PdfSplitter.ExtractPages(inputData, pageNumbers), cancellationToken);
        }

        /// <summary>
        /// Async variant of <see cref="PdfSplitter.SplitToFiles(string, string)"/>.
        /// </summary>
        /// <param name="inputPath">Path to the source PDF.</param>
        /// <param name="outputPattern">File path pattern for the page files.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task that completes after the page files have been written.</returns>
        public static Task SplitToFilesAsync(
            string inputPath,
            string outputPattern,
            CancellationToken cancellationToken = default)
        {
            // Page files are only created if the token is still uncancelled when the delegate
            // starts.
            return Task.Run(() => PdfSplitter.SplitToFiles(inputPath, outputPattern), cancellationToken);
        }
    }
}
