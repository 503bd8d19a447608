/*
 * Decodes LZW-compressed bytes by reading variable-width codes through a
 * most-significant-bit-first BitReader and rebuilding the string table as it goes. The table
 * starts with 256 single-byte entries plus two empty slots for Clear and EOD, so learned entries
 * begin at 258. Each code after the first following a Clear adds the previous output plus one
 * byte. AddTableEntry widens codes from 9 up to 12 bits, one code early when earlyChange is 1.
 * Decoding stops at EOD, at the end of the data, or at a code past the next free slot, and returns
 * whatever was written by then.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Seltevan.PdfEditor.Engine
{
    /// <summary>
    /// TIFF/PDF LZW decompressor (MSB-first bit packing, codes 0-255 literal,
    /// 256=Clear, 257=EOD, 258+=dictionary).
    /// </summary>
    internal static class LzwCodec
    {
        private const int ClearCode = 256;
        private const int EodCode = 257;
        private const int FirstUserCode = 258;
        /// <summary>
        /// Twelve bits cap the table at 4096 entries.
        /// </summary>
        private const int MaxCodeBits = 12;

        /// <summary>
        /// PDF's default <c>/EarlyChange</c> is 1 (code length grows one
        /// code early). Pass 0 to <see cref="Decompress"/> for streams that
        /// set <c>/EarlyChange 0</c> in their DecodeParms.
        /// </summary>
        public static byte[] Decompress(byte[] data, int earlyChange = 1)
        {
            // Null or empty input yields an empty array.
            if (data == null || data.Length == 0) return Array.Empty<byte>();
            var output = new MemoryStream();
            var reader = new BitReader(data);
            var table = new List<byte[]>(4096);
            for (int i = 0; i < ClearCode; i++) table.Add(new[] { (byte)i });
            table.Add(Array.Empty<byte>()); // 256 = Clear
            table.Add(Array.Empty<byte>()); // 257 = EOD
            int codeBits = 9;
            byte[]? prev = null;

            while (true)
            {
                int code;
                // Running out of bits ends decoding just as EOD does, so a stream without EOD
                // still returns its output.
                if (!reader.TryReadBits(codeBits, out code)) break;
                if (code == EodCode) break;
                if (code == ClearCode)
                {
                    // Clear drops every learned entry but keeps the 258 fixed ones. Setting prev
                    // to null means the next code adds no table entry.
                    table.RemoveRange(FirstUserCode, table.Count - FirstUserCode);
                    codeBits = 9;
                    prev = null;
                    continue;
                }

                byte[] entry;
                if (code < table.Count)
                {
                    entry = table[code];
                    // The new entry is the previous output extended by the first byte of the
                    // current one.
                    if (prev != null)
                    {
                        var newEntry = new byte[prev.Length + 1];
                        Buffer.BlockCopy(prev, 0, newEntry, 0, prev.Length);
                        newEntry[prev.Length] = entry[0];
                        AddTableEntry(table, newEntry, ref codeBits, earlyChange);
                    }
                }
                else if (code == table.Count && prev != null)
                {
                    // Special case: code not yet in dictionary — the algorithm
                    // guarantees it equals the previous string extended by its
                    // first byte.
                    var projected = new byte[prev.Length + 1];
                    // For example, if prev is "AB", the unknown code stands for "ABA".
                    Buffer.BlockCopy(prev, 0, projected, 0, prev.Length);
                    projected[prev.Length] = prev[0];
                    entry = projected;
                    AddTableEntry(table, projected, ref codeBits, earlyChange);
                }
                else
                {
                    // A code beyond the next free slot, or a not-yet-defined code right after a
                    // Clear, ends decoding.
                    break; // malformed stream
                }

                output.Write(entry, 0, entry.Length);
                prev = entry;
            }

            return output.ToArray();
        }

        private static void AddTableEntry(List<byte[]> table, byte[] entry, ref int codeBits, int earlyChange)
        {
            // Once the table is full, no more entries are added and the width stays at 12 bits.
            if (table.Count >= 4096) return;
            table.Add(entry);
            // With codeBits 9, an earlyChange of 1 gives a limit of 511, so the width becomes 10
            // once the table holds 511 entries; an earlyChange of 0 waits until 512.
            int limit = (1 << codeBits) - earlyChange;
            if (table.Count >= limit && codeBits < MaxCodeBits) codeBits++;
        }

        /// <summary>
        /// Bits waiting to be read sit in the low _bitsInBuffer bits of _buffer.
        /// </summary>
        private sealed class BitReader
        {
            private readonly byte[] _data;
            private int _bytePos;
            private int _bitsInBuffer;
            private uint _buffer;

            public BitReader(byte[] data) { _data = data; }

            public bool TryReadBits(int n, out int value)
            {
                // Refills one byte at a time, appending it below the bits already waiting.
                while (_bitsInBuffer < n)
                {
                    if (_bytePos >= _data.Length)
                    {
                        // With nothing left at all, false tells the decoder to stop.
                        if (_bitsInBuffer == 0) { value = 0; return false; }
                        // Pad remaining bits with zero.
                        _buffer <<= (n - _bitsInBuffer);
                        // Leftover bits are shifted up and zero-filled. For example, with 5 bits
                        // left and n = 9, they move up 4 places to form the code.
                        value = (int)(_buffer & ((1u << n) - 1));
                        _bitsInBuffer = 0;
                        _buffer = 0;
                        return true;
                    }
                    _buffer = (_buffer << 8) | _data[_bytePos++];
                    _bitsInBuffer += 8;
                }
                _bitsInBuffer -= n;
                // The top n waiting bits form the code, and lower bits stay for the next read.
                value = (int)((_buffer >> _bitsInBuffer) & ((1u << n) - 1));
                return true;
            }
        }
    }
}
