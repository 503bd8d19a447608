using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Seltevan.PdfEditor
{
    /// <summary>
    /// Async wrappers for <see cref="PdfAConverter"/> — available only under
    /// the maintenance-mode <c>Async</c> suffix. Each method offloads the
    /// synchronous implementation to a thread-pool thread.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [System.Obsolete("Use async methods on PdfAConverter directly (e.g. PdfAConverter.ValidateAsync) instead.")]
    public static class PdfAConverterAsync
    {
        /// <summary>
        /// Async variant of <see cref="PdfAConverter.Validate(string, PdfALevel)"/>.
        /// </summary>
        public static Task<PdfAValidationResult> ValidateAsync(
            string path,
            PdfALevel level = PdfALevel.PdfA2b,
            CancellationToken cancellationToken = default)
        {
            // level defaults to PdfA2b when not given.
            return Task.Run(() => PdfAConverter.Validate(path, level), cancellationToken);
        }

        /// <summary>
        /// Async variant of <see cref="PdfAConverter.Validate(byte[], PdfALevel)"/>.
        /// </summary>
        public static Task<PdfAValidationResult> ValidateAsync(
            byte[] pdfData,
            PdfALevel level = PdfALevel.PdfA2b,
            CancellationToken cancellationToken = default)
        {
            // pdfData is shared with the pool thread, not copied.
            return Task.Run(() => PdfAConverter.Validate(pdfData, level), cancellationToken);
        }

        /// <summary>
        /// Async variant of <see cref="PdfAConverter.Validate(System.IO.Stream, PdfALevel)"/>. The source stream is drained into a buffer first.
        /// </summary>
        public static async Task<PdfAValidationResult> ValidateAsync(
            Stream stream,
            PdfALevel level = PdfALevel.PdfA2b,
            CancellationToken cancellationToken = default)
        {
            // The read honours the token; validation only checks it before starting.
            byte[] data = await AsyncStreamHelper.ReadStreamAsync(stream, cancellationToken).ConfigureAwait(false);
            // Uses the byte overload, so the buffer is the only copy needed.
            return await Task.Run(() => PdfAConverter.Validate(data, level), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Async variant of <see cref="PdfAConverter.Convert(byte[], PdfALevel)"/> — bytes in, bytes out.
        /// </summary>
        public static Task<byte[]> ConvertAsync(
            byte[] inputData,
            PdfALevel level = PdfALevel.PdfA2b,
            CancellationToken cancellationToken = default)
        {
            // Cancellation only prevents the conversion from starting.
            return Task.Run(() => PdfAConverter.Convert(inputData, level), cancellationToken);
        }

        /// <summary>
        /// Async variant of <see cref="PdfAConverter.Convert(string, PdfALevel)"/> — path → bytes.
        /// </summary>
        public static Task<byte[]> ConvertAsync(
            string inputPath,
            PdfALevel level = PdfALevel.PdfA2b,
            CancellationToken cancellationToken = default)
        {
            // Returns the converted bytes without writing any file.
            return Task.Run(() => PdfAConverter.Convert(inputPath, level), cancellationToken);
        }

        /// <summary>
        /// Async variant of <see cref="PdfAConverter.Convert(string, string, PdfALevel)"/> — path → path.
        /// </summary>
        public static Task ConvertAsync(
            string inputPath,
            string outputPath,
            PdfALevel level = PdfALevel.PdfA2b,
            CancellationToken cancellationToken = default)
        {
            // The output file is written only if the token is uncancelled at start.
            return Task.Run(() => PdfAConverter.Convert(inputPath, outputPath, level), cancellationToken);
        }

        /// <summary>
        /// Async variant of <see cref="PdfAConverter.Convert(System.IO.Stream, PdfALevel)"/> — stream in, bytes out. Input is drained into a buffer first.
        /// </summary>
        public static async Task<byte[]> ConvertAsync(
            Stream input,
            PdfALevel level = PdfALevel.PdfA2b,
            CancellationToken cancellationToken = default)
        {
            // The whole input is held in memory before conversion.
            byte[] data = await AsyncStreamHelper.ReadStreamAsync(input, cancellationToken).ConfigureAwait(false);
            // The byte overload avoids keeping a stream open during conversion.
            return await Task.Run(() => PdfAConverter.Convert(data, level), cancellationToken).ConfigureAwait(false);
        }
    }
}
