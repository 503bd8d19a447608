using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Seltevan.PdfEditor
{
    /// <summary>
    /// Async wrappers for <see cref="PdfTextExtractor"/>.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [System.Obsolete("Use async methods on PdfTextExtractor directly (e.g. PdfTextExtractor.ExtractTextAsync) instead.")]
    public static class PdfTextExtractorAsync
    {
        /// <summary>
        /// Async variant of <see cref="PdfTextExtractor.ExtractText(string)"/>.
        /// </summary>
        /// <param name="path">Path to the source PDF.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task resolving to the text result.</returns>
        public static Task<PdfTextResult> ExtractTextAsync(
            string path,
            CancellationToken cancellationToken = default)
        {
            // The token only prevents the start; extraction that has begun is not interrupted.
            return Task.Run(() => PdfTextExtractor.ExtractText(path), cancellationToken);
        }

        /// <summary>
        /// Async variant of <see cref="PdfTextExtractor.ExtractText(System.IO.Stream)"/>. The source stream is drained into a <see cref="MemoryStream"/> before the sync extraction runs.
        /// </summary>
        /// <param name="stream">PDF stream to read fully before extraction.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task resolving to the text result.</returns>
        public static async Task<PdfTextResult> ExtractTextAsync(
            Stream stream,
            CancellationToken cancellationToken = default)
        {
            // The caller's stream is read here on the calling context, never on the pool thread.
            byte[] data = await AsyncStreamHelper.ReadStreamAsync(stream, cancellationToken).ConfigureAwait(false);
            // The MemoryStream stays alive across the await below because the using scope ends
            // only when this method returns.
            using var ms = new MemoryStream(data);
            // Awaiting inside the using scope is required: returning the task unawaited would
            // dispose ms while extraction might still read it.
            return await Task.Run(() => PdfTextExtractor.ExtractText(ms), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Async variant of <see cref="PdfTextExtractor.ExtractText(string, int[])"/>.
        /// </summary>
        /// <param name="path">Path to the source PDF.</param>
        /// <param name="pages">Pages to extract.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task resolving to the text result.</returns>
        public static Task<PdfTextResult> ExtractTextAsync(
            string path,
            int[] pages,
            CancellationToken cancellationToken = default)
        {
            // pages is read on the pool thread, so the caller must not change it before
            // completion.
            return Task.Run(() => PdfTextExtractor.ExtractText(path, pages), cancellationToken);
        }

        /// <summary>
        /// Async variant of <see cref="PdfTextExtractor.ExtractText(System.IO.Stream, int[])"/>.
        /// </summary>
        /// <param name="stream">PDF stream to read fully before extraction.</param>
        /// <param name="pages">Pages to extract.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task resolving to the text result.</returns>
        public static async Task<PdfTextResult> ExtractTextAsync(
            Stream stream,
            int[] pages,
            CancellationToken cancellationToken = default)
        {
            // Buffering first means a cancelled read stops the work before extraction starts.
            byte[] data = await AsyncStreamHelper.ReadStreamAsync(stream, cancellationToken).ConfigureAwait(false);
            // Disposed only after the awaited extraction finishes, because the await sits inside
            // the using scope.
            using var ms = new MemoryStream(data);
            // The awaited call keeps ms alive until extraction ends.
            return await Task.Run(() => PdfTextExtractor.ExtractText(ms, pages), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Async variant of <see cref="PdfTextExtractor.ExtractStructured(string)"/>.
        /// </summary>
        /// <param name="path">Path to the source PDF.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task resolving to the structured text result.</returns>
        public static Task<PdfStructuredTextResult> ExtractStructuredAsync(
            string path,
            CancellationToken cancellationToken = default)
        {
            // Cancellation only takes effect before the structured extraction begins.
            return Task.Run(() => PdfTextExtractor.ExtractStructured(path), cancellationToken);
        }

        /// <summary>
        /// Async variant of <see cref="PdfTextExtractor.ExtractStructured(System.IO.Stream)"/>. The source stream is drained into a <see cref="MemoryStream"/> before the sync extraction runs.
        /// </summary>
        /// <param name="stream">PDF stream to read fully before extraction.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task resolving to the structured text result.</returns>
        public static async Task<PdfStructuredTextResult> ExtractStructuredAsync(
            Stream stream,
            CancellationToken cancellationToken = default)
        {
            // The whole stream is held in memory, so very large inputs cost their full size in
            // RAM.
            byte[] data = await AsyncStreamHelper.ReadStreamAsync(stream, cancellationToken).ConfigureAwait(false);
            // The wrapper lives until the awaited extraction below completes.
            using var ms = new MemoryStream(data);
            // The await must stay inside the using scope, or ms could be disposed mid-read.
            return await Task.Run(() => PdfTextExtractor.ExtractStructured(ms), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Async variant of <see cref="PdfTextExtractor.ExtractStructured(string, int[])"/>.
        /// </summary>
        /// <param name="path">Path to the source PDF.</param>
        /// <param name="pages">Pages to extract.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task resolving to the structured text result.</returns>
        public static Task<PdfStructuredTextResult> ExtractStructuredAsync(
            string path,
            int[] pages,
            CancellationToken cancellationToken = default)
        {
            // Cancellation only takes effect before the delegate starts.
            return Task.Run(() => PdfTextExtractor.ExtractStructured(path, pages), cancellationToken);
        }

        /// <summary>
        /// Async variant of <see cref="PdfTextExtractor.ExtractStructured(System.IO.Stream, int[])"/>.
        /// </summary>
        /// <param name="stream">PDF stream to read fully before extraction.</param>
        /// <param name="pages">Pages to extract.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task resolving to the structured text result.</returns>
        public static async Task<PdfStructuredTextResult> ExtractStructuredAsync(
            Stream stream,
            int[] pages,
            CancellationToken cancellationToken = default)
        {
            // The read honours the token, unlike the extraction that follows.
            byte[] data = await AsyncStreamHelper.ReadStreamAsync(stream, cancellationToken).ConfigureAwait(false);
            // Disposed after the awaited extraction, not before.
            using var ms = new MemoryStream(data);
            // The await keeps ms valid for the whole extraction.
            return await Task.Run(() => PdfTextExtractor.ExtractStructured(ms, pages), cancellationToken).ConfigureAwait(false);
        }
    }
}
