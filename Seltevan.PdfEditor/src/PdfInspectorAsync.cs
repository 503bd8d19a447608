using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Seltevan.PdfEditor
{
    /// <summary>
    /// Async wrappers for <see cref="PdfInspector"/> — available only under
    /// the maintenance-mode <c>Async</c> suffix. Each method simply offloads
    /// the synchronous implementation to a thread-pool thread.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [System.Obsolete("Use async methods on PdfInspector directly (e.g. PdfInspector.InspectAsync) instead.")]
    public static class PdfInspectorAsync
    {
        /// <summary>
        /// Async variant of <see cref="PdfInspector.Inspect(string)"/>.
        /// </summary>
        /// <param name="path">Path to the source PDF.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task resolving to the document information.</returns>
        public static Task<PdfDocumentInfo> InspectAsync(
            string path,
            CancellationToken cancellationToken = default)
        {
            // The token only prevents the start; an inspection in progress runs to the end.
            return Task.Run(() => PdfInspector.Inspect(path), cancellationToken);
        }

        /// <summary>
        /// Async variant of <see cref="PdfInspector.Inspect(System.IO.Stream)"/>.
        /// The source stream is drained into a <see cref="MemoryStream"/> before
        /// the sync inspect runs.
        /// </summary>
        /// <param name="stream">PDF stream to read fully before inspection.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task resolving to the document information.</returns>
        public static async Task<PdfDocumentInfo> InspectAsync(
            Stream stream,
            CancellationToken cancellationToken = default)
        {
            // A null stream throws ArgumentNullException from the helper before any pool work is
            // queued.
            byte[] data = await AsyncStreamHelper.ReadStreamAsync(stream, cancellationToken).ConfigureAwait(false);
            // ms must outlive the inspection, which the using scope around the await guarantees.
            using var ms = new MemoryStream(data);
            // Awaiting here, rather than returning the task, keeps ms from being disposed early.
            return await Task.Run(() => PdfInspector.Inspect(ms), cancellationToken).ConfigureAwait(false);
        }
    }
}
