using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Seltevan.PdfEditor
{
    /// <summary>
    /// Async wrappers for <see cref="PdfFormFiller"/>.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [System.Obsolete("Use async methods on PdfFormFiller directly (e.g. PdfFormFiller.FillAsync) instead.")]
    public static class PdfFormFillerAsync
    {
        /// <summary>
        /// Async variant of <see cref="PdfFormFiller.GetFields(string)"/>.
        /// </summary>
        /// <param name="path">Path to the source PDF.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task resolving to the list of form fields.</returns>
        public static Task<List<PdfFormField>> GetFieldsAsync(
            string path,
            CancellationToken cancellationToken = default)
        {
            // The token only prevents the start; reading fields is not interrupted once begun.
            return Task.Run(() => PdfFormFiller.GetFields(path), cancellationToken);
        }

        /// <summary>
        /// Async variant of <see cref="PdfFormFiller.GetFields(System.IO.Stream)"/>. The input stream is drained asynchronously before the sync call runs.
        /// </summary>
        /// <param name="stream">Source PDF stream. Read fully before processing starts.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task resolving to the list of form fields.</returns>
        public static async Task<List<PdfFormField>> GetFieldsAsync(
            Stream stream,
            CancellationToken cancellationToken = default)
        {
            // Buffering first keeps the caller's stream off the pool thread.
            byte[] data = await AsyncStreamHelper.ReadStreamAsync(stream, cancellationToken).ConfigureAwait(false);
            // ms is disposed when this method returns, after GetFields has finished.
            using var ms = new MemoryStream(data);
            // The await must stay inside the using scope so ms is still open during GetFields.
            return await Task.Run(() => PdfFormFiller.GetFields(ms), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Async variant of <see cref="PdfFormFiller.GetFields(byte[])"/>.
        /// </summary>
        /// <param name="data">Source PDF bytes, already loaded into memory.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task resolving to the list of form fields.</returns>
        public static Task<List<PdfFormField>> GetFieldsAsync(
            byte[] data,
            CancellationToken cancellationToken = default)
        {
            // data is shared with the pool thread, not copied.
            return Task.Run(() => PdfFormFiller.GetFields(data), cancellationToken);
        }

        /// <summary>
        /// Async variant of <see cref="PdfFormFiller.Fill(string, string, System.Collections.Generic.Dictionary{string, string})"/>.
        /// </summary>
        /// <param name="inputPath">Path to the source PDF.</param>
        /// <param name="outputPath">Path the filled PDF will be written to.</param>
        /// <param name="fieldValues">Field name → value mappings to apply.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task resolving to the fill result.</returns>
        public static Task<PdfFormFillResult> FillAsync(
            string inputPath,
            string outputPath,
            Dictionary<string, string> fieldValues,
            CancellationToken cancellationToken = default)
        {
            // fieldValues is read on the pool thread, so it must not be mutated until the task
            // completes.
            return Task.Run(() => PdfFormFiller.Fill(inputPath, outputPath, fieldValues), cancellationToken);
        }

        /// <summary>
        /// Async variant of <see cref="PdfFormFiller.Fill(System.IO.Stream, System.IO.Stream, System.Collections.Generic.Dictionary{string, string})"/>. The input stream is drained asynchronously before the sync call runs.
        /// </summary>
        /// <param name="input">Source PDF stream. Read fully before processing starts.</param>
        /// <param name="output">Destination stream for the filled PDF.</param>
        /// <param name="fieldValues">Field name → value mappings to apply.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task resolving to the fill result.</returns>
        public static async Task<PdfFormFillResult> FillAsync(
            Stream input,
            Stream output,
            Dictionary<string, string> fieldValues,
            CancellationToken cancellationToken = default)
        {
            // Only the input is buffered; the output stream is handed to the pool thread as is.
            byte[] data = await AsyncStreamHelper.ReadStreamAsync(input, cancellationToken).ConfigureAwait(false);
            // Kept open until the awaited fill below completes.
            using var inputMs = new MemoryStream(data);
            // Writes to the caller's output stream on the pool thread; the caller must leave it
            // alone until completion.
            return await Task.Run(() => PdfFormFiller.Fill(inputMs, output, fieldValues), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Async variant of <see cref="PdfFormFiller.Fill(byte[], System.Collections.Generic.Dictionary{string, string})"/>.
        /// </summary>
        /// <param name="inputData">Source PDF bytes, already loaded into memory.</param>
        /// <param name="fieldValues">Field name → value mappings to apply.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task resolving to the filled PDF bytes.</returns>
        public static Task<byte[]> FillAsync(
            byte[] inputData,
            Dictionary<string, string> fieldValues,
            CancellationToken cancellationToken = default)
        {
            // Both the byte array and the dictionary are shared with the pool thread.
            return Task.Run(() => PdfFormFiller.Fill(inputData, fieldValues), cancellationToken);
        }

        /// <summary>
        /// Async variant of <see cref="PdfFormFiller.Flatten(string, string)"/>.
        /// </summary>
        /// <param name="inputPath">Path to the source PDF.</param>
        /// <param name="outputPath">Path the flattened PDF will be written to.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task that completes after the flattened PDF has been written.</returns>
        public static Task FlattenAsync(
            string inputPath,
            string outputPath,
            CancellationToken cancellationToken = default)
        {
            // The output file is only written if the token is uncancelled when the delegate
            // starts.
            return Task.Run(() => PdfFormFiller.Flatten(inputPath, outputPath), cancellationToken);
        }

        /// <summary>
        /// Async variant of <see cref="PdfFormFiller.Flatten(byte[])"/>.
        /// </summary>
        /// <param name="inputData">Source PDF bytes, already loaded into memory.</param>
        /// <param name="cancellationToken">Cancellation token (currently the offloaded work is not itself cancellable).</param>
        /// <returns>A task resolving to the flattened PDF bytes.</returns>
        public static Task<byte[]> FlattenAsync(
            byte[] inputData,
            CancellationToken cancellationToken = default)
        {
            // Cancellation is honoured only before the flatten starts.
            return Task.Run(() => PdfFormFiller.Flatten(inputData), cancellationToken);
        }
    }
}
