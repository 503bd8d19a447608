using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Seltevan.PdfEditor
{
    /// <summary>
    /// Async wrappers for <see cref="PdfFindReplace"/> — available only under
    /// the maintenance-mode <c>Async</c> suffix. Each method offloads the
    /// synchronous implementation to a thread-pool thread via
    /// <see cref="Task.Run{TResult}(System.Func{TResult}, System.Threading.CancellationToken)"/>.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [System.Obsolete("Use async methods on PdfFindReplace directly (e.g. PdfFindReplace.ExecuteAsync) instead.")]
    public static class PdfFindReplaceAsync
    {
        /// <summary>
        /// Async variant of <see cref="PdfFindReplace.Execute(string, string, string, string, PdfFindReplaceOptions)"/>.
        /// </summary>
        /// <param name="inputPath">Path to the source PDF.</param>
        /// <param name="outputPath">Path where the modified PDF will be written.</param>
        /// <param name="searchText">Text to find.</param>
        /// <param name="replaceText">Replacement text.</param>
        /// <param name="options">Optional find/replace options.</param>
        /// <param name="cancellationToken">Cancellation token; currently scheduling-only.</param>
        /// <returns>A task resolving to the find/replace result.</returns>
        public static Task<PdfFindReplaceResult> ExecuteAsync(
            string inputPath,
            string outputPath,
            string searchText,
            string replaceText,
            PdfFindReplaceOptions? options = null,
            CancellationToken cancellationToken = default)
        {
            // The token is only checked before the delegate starts; once Execute begins it runs to
            // completion regardless of cancellation.
            return Task.Run(
                () => PdfFindReplace.Execute(inputPath, outputPath, searchText, replaceText, options),
                cancellationToken);
        }

        /// <summary>
        /// Async variant of <see cref="PdfFindReplace.Execute(System.IO.Stream, System.IO.Stream, string, string, PdfFindReplaceOptions)"/>.
        /// </summary>
        /// <param name="input">Source PDF stream. Read fully into memory before processing.</param>
        /// <param name="output">Destination stream for the rewritten PDF.</param>
        /// <param name="searchText">Text to find.</param>
        /// <param name="replaceText">Replacement text.</param>
        /// <param name="options">Optional find/replace options.</param>
        /// <param name="cancellationToken">Cancellation token; currently scheduling-only.</param>
        /// <returns>A task resolving to the find/replace result.</returns>
        public static async Task<PdfFindReplaceResult> ExecuteAsync(
            Stream input,
            Stream output,
            string searchText,
            string replaceText,
            PdfFindReplaceOptions? options = null,
            CancellationToken cancellationToken = default)
        {
            // The whole input is buffered before any work starts, so a cancelled or failing read
            // leaves output untouched.
            byte[] data = await AsyncStreamHelper.ReadStreamAsync(input, cancellationToken).ConfigureAwait(false);
            using MemoryStream inputMs = new(data);
            // The caller's output stream is written from a pool thread, so the caller must not use
            // it until this task completes.
            return await Task.Run(
                () => PdfFindReplace.Execute(inputMs, output, searchText, replaceText, options),
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Async variant of <see cref="PdfFindReplace.Execute(string, string, System.Collections.Generic.IEnumerable{FindReplacePair}, PdfFindReplaceOptions)"/>.
        /// </summary>
        /// <param name="inputPath">Path to the source PDF.</param>
        /// <param name="outputPath">Path where the modified PDF will be written.</param>
        /// <param name="pairs">Search/replace pairs to apply.</param>
        /// <param name="options">Optional find/replace options (applies to every entry).</param>
        /// <param name="cancellationToken">Cancellation token; currently scheduling-only.</param>
        /// <returns>A task resolving to the find/replace result.</returns>
        public static Task<PdfFindReplaceResult> ExecuteAsync(
            string inputPath,
            string outputPath,
            System.Collections.Generic.IEnumerable<FindReplacePair> pairs,
            PdfFindReplaceOptions? options = null,
            CancellationToken cancellationToken = default)
        {
            // The pairs sequence is enumerated on the pool thread, so a lazily built sequence runs
            // its code there and must not change until the task ends.
            return Task.Run(
                () => PdfFindReplace.Execute(inputPath, outputPath, pairs, options),
                cancellationToken);
        }
    }
}
