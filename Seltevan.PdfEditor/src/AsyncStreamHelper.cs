using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Seltevan.PdfEditor
{
    /// <summary>
    /// Internal stream-to-byte-array helper shared by the Async API wrappers.
    /// </summary>
    internal static class AsyncStreamHelper
    {
        /// <summary>
        /// Drain <paramref name="stream"/> into a new byte array.
        /// </summary>
        internal static async Task<byte[]> ReadStreamAsync(Stream stream, CancellationToken cancellationToken)
        {
            // Checked up front so a null stream fails before any buffer is allocated.
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            using MemoryStream ms = new();
            // A buffer of 81920 bytes stays under the 85000-byte large object heap threshold.
            byte[] buffer = new byte[81920];
            int read;
            // A read of 0 bytes marks the end of the stream; an empty stream yields an empty
            // array.
            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
            {
                ms.Write(buffer, 0, read);
            }
            // ToArray copies only the bytes written, so the result length equals the total read.
            return ms.ToArray();
        }
    }
}
