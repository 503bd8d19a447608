/*
 * Represents PDF values as a small class tree, where every type writes its own PDF syntax through
 * ToPdfString. Scalar types hold a single value, arrays and dictionaries hold child objects, and
 * references name an indirect object by object and generation number. Arrays and dictionaries
 * serialize by calling ToPdfString on each child in turn. A stream pairs a dictionary with its
 * stored bytes. To decode them, it reads /Filter and /DecodeParms, resolves indirect entries
 * through an optional Resolver callback, and then runs each filter followed by any PNG or TIFF
 * predictor.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Text;
using Seltevan.PdfEditor.Compression;

namespace Seltevan.PdfEditor.Engine
{
    /// <summary>
    /// Base class for all PDF objects.
    /// </summary>
    internal abstract class PdfObj
    {
        public abstract string ToPdfString();
    }

    /// <summary>PDF integer number.</summary>
    internal class PdfInt : PdfObj
    {
        public long Value { get; }
        public PdfInt(long value) { Value = value; }
        /// <summary>
        /// Invariant culture keeps the digits and minus sign the same whatever the machine's
        /// locale.
        /// </summary>
        public override string ToPdfString() => Value.ToString(CultureInfo.InvariantCulture);
        public override string ToString() => Value.ToString();
    }

    /// <summary>PDF real (floating-point) number.</summary>
    internal class PdfReal : PdfObj
    {
        public double Value { get; }
        public PdfReal(double value) { Value = value; }
        /// <summary>
        /// The required first decimal keeps a whole value such as 3 written as "3.0", so it reads
        /// back as a real; further digits appear only when nonzero, so 0.25 gives "0.25".
        /// </summary>
        public override string ToPdfString() => Value.ToString("0.0###############", CultureInfo.InvariantCulture);
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>PDF string (literal or hex encoded).</summary>
    internal class PdfStr : PdfObj
    {
        /// <summary>
        /// Literal strings store one char per byte, while hex strings store the hex digits
        /// themselves rather than the decoded bytes.
        /// </summary>
        public string Value { get; }
        public bool IsHex { get; }
        public PdfStr(string value, bool isHex = false)
        {
            Value = value;
            IsHex = isHex;
        }
        public byte[] GetBytes()
        {
            if (IsHex)
            {
                string hex = Value;
                // An odd digit count is completed with a trailing zero, so "ABC" yields the bytes
                // 0xAB and 0xC0.
                if (hex.Length % 2 != 0) hex += "0"; // pad odd hex strings
                var bytes = new byte[hex.Length / 2];
                for (int i = 0; i < bytes.Length; i++)
                    bytes[i] = (byte)((HexDigit(hex[i * 2]) << 4) | HexDigit(hex[i * 2 + 1]));
                return bytes;
            }
            else
            {
                var bytes = new byte[Value.Length];
                for (int i = 0; i < Value.Length; i++)
                    bytes[i] = (byte)(Value[i] & 0xFF);
                return bytes;
            }
        }
        public string DecodeText()
        {
            var bytes = GetBytes();
            // A leading FE FF pair marks UTF-16BE text; the two mark bytes are skipped and
            // decoding starts at the third byte.
            if (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF)
                return System.Text.Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
            // Without the mark, hex strings are decoded byte for byte as Latin-1; literal strings
            // return their stored chars as they are.
            if (IsHex)
            {
                var chars = new char[bytes.Length];
                for (int i = 0; i < bytes.Length; i++) chars[i] = (char)bytes[i];
                return new string(chars);
            }
            return Value; // Latin-1 decoding by tokenizer
        }

        /// <summary>
        /// Encode a managed string as a PDF string. Latin-1 text becomes a literal string;
        /// text containing any characters outside Latin-1 becomes a UTF-16BE hex string
        /// prefixed with the FEFF byte order mark.
        /// </summary>
        public static PdfStr CreateText(string text)
        {
            // One char above 0xFF is enough to select the hex UTF-16BE form; text whose chars all
            // fit in one byte stays literal.
            bool hasNonLatin1 = false;
            foreach (var c in text)
                if (c > 0xFF) { hasNonLatin1 = true; break; }

            if (hasNonLatin1)
            {
                var utf16 = System.Text.Encoding.BigEndianUnicode.GetBytes(text);
                // The capacity allows two hex digits for each UTF-16 byte plus the two mark bytes.
                var sb = new System.Text.StringBuilder((utf16.Length + 2) * 2);
                sb.Append("FEFF"); // BOM marker (0xFE 0xFF)
                // For example, "Ł" (U+0141) encodes to bytes 01 41, so the stored hex is
                // "FEFF0141".
                foreach (var b in utf16) sb.Append(b.ToString("X2"));
                return new PdfStr(sb.ToString(), isHex: true);
            }

            // Latin-1 literal string; delimiters are escaped by ToPdfString.
            return new PdfStr(text);
        }

        /// <summary>
        /// Hex strings are written exactly as stored inside angle brackets, whereas literal strings
        /// are wrapped in parentheses with escapes added.
        /// </summary>
        public override string ToPdfString()
        {
            if (IsHex)
            {
                return "<" + Value + ">";
            }
            else
            {
                var sb = new System.Text.StringBuilder();
                sb.Append('(');
                foreach (char c in Value)
                {
                    switch (c)
                    {
                        // Escaping parentheses and backslash stops an inner ')' from ending the
                        // string early, so a)b is written as (a\)b); chars not listed are written
                        // unchanged.
                        case '(':  sb.Append("\\("); break;
                        case ')':  sb.Append("\\)"); break;
                        case '\\': sb.Append("\\\\"); break;
                        case '\r': sb.Append("\\r"); break;
                        case '\n': sb.Append("\\n"); break;
                        case '\t': sb.Append("\\t"); break;
                        case '\b': sb.Append("\\b"); break;
                        case '\f': sb.Append("\\f"); break;
                        default: sb.Append(c); break;
                    }
                }
                sb.Append(')');
                return sb.ToString();
            }
        }
        /// <summary>
        /// A char that is not a hex digit counts as 0 rather than throwing, so "G1" decodes to
        /// 0x01.
        /// </summary>
        private static int HexDigit(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return 0;
        }
    }

    /// <summary>PDF name (e.g. /Type, /MediaBox).</summary>
    internal class PdfName : PdfObj
    {
        public string Value { get; }
        public PdfName(string value) { Value = value; }
        /// <summary>
        /// Any char outside '!'..'~', and any delimiter listed here, is written as '#' plus two hex
        /// digits; for example, the name "A B" becomes /A#20B.
        /// </summary>
        public override string ToPdfString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append('/');
            foreach (char c in Value)
            {
                // Escape delimiters and whitespace per PDF name encoding
                if (c < '!' || c > '~' || c == '#' || c == '(' || c == ')' ||
                    c == '<' || c == '>' || c == '[' || c == ']' || c == '{' ||
                    c == '}' || c == '/' || c == '%')
                {
                    sb.Append('#');
                    // The cast keeps only the low byte of the char, so a char above 0xFF is
                    // written as that single byte.
                    sb.Append(((byte)c).ToString("X2"));
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// For display only, this adds the slash but does no # escaping.
        /// </summary>
        public override string ToString() => "/" + Value;
    }

    /// <summary>PDF boolean.</summary>
    internal class PdfBool : PdfObj
    {
        public bool Value { get; }
        public PdfBool(bool value) { Value = value; }
        public override string ToPdfString() => Value ? "true" : "false";
    }

    /// <summary>PDF null.</summary>
    internal class PdfNull : PdfObj
    {
        /// <summary>
        /// Null checks in this code use "is PdfNull", which also matches instances made with the
        /// public constructor.
        /// </summary>
        public static readonly PdfNull Instance = new PdfNull();
        public override string ToPdfString() => "null";
        public PdfNull() { }
    }

    /// <summary>PDF array.</summary>
    internal class PdfArray : PdfObj
    {
        public List<PdfObj> Items { get; }
        public PdfArray() { Items = new List<PdfObj>(); }
        /// <summary>
        /// The list passed in is kept rather than copied, so changes made through either reference
        /// show up in the array.
        /// </summary>
        public PdfArray(List<PdfObj> items) { Items = items; }
        public PdfObj this[int index] => Items[index];
        public int Count => Items.Count;
        public override string ToPdfString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append('[');
            for (int i = 0; i < Items.Count; i++)
            {
                // Items are separated by single spaces, for example [1 /A (x)].
                if (i > 0) sb.Append(' ');
                sb.Append(Items[i].ToPdfString());
            }
            sb.Append(']');
            return sb.ToString();
        }
    }

    /// <summary>PDF dictionary (ordered key → value).</summary>
    internal class PdfDict : PdfObj
    {
        public Dictionary<string, PdfObj> Entries { get; }
        /// <summary>
        /// The ordinal comparer makes keys case-sensitive, so "Length" and "length" are separate
        /// entries.
        /// </summary>
        public PdfDict() { Entries = new Dictionary<string, PdfObj>(StringComparer.Ordinal); }
        /// <summary>
        /// The typed getters return null both when a key is missing and when its value has a
        /// different type; a PdfRef value is not resolved, so GetInt on 5 0 R returns null.
        /// </summary>
        public PdfObj? Get(string key) => Entries.TryGetValue(key, out var v) ? v : null;
        public string? GetName(string key) => (Get(key) as PdfName)?.Value;
        public long? GetInt(string key) => (Get(key) as PdfInt)?.Value;
        public PdfDict? GetDict(string key) => Get(key) as PdfDict;
        public PdfArray? GetArray(string key) => Get(key) as PdfArray;
        public PdfRef? GetRef(string key) => Get(key) as PdfRef;
        /// <summary>
        /// Setting an existing key replaces its value.
        /// </summary>
        public void Set(string key, PdfObj value) => Entries[key] = value;

        public override string ToPdfString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("<<");
            foreach (var kv in Entries)
            {
                // Keys are serialized as PDF names with their leading slash and any required
                // '#XX' escapes for delimiters/whitespace.
                sb.Append(new PdfName(kv.Key).ToPdfString());
                sb.Append(' ');
                sb.Append(kv.Value.ToPdfString());
                // Each entry is followed by a newline, so a single /Type /Page entry serializes as
                // <</Type /Page followed by a newline and then >>.
                sb.Append('\n');
            }
            sb.Append(">>");
            return sb.ToString();
        }
    }

    /// <summary>PDF stream (dict + raw data).</summary>
    internal class PdfStream : PdfObj
    {
        public PdfDict Dict { get; }
        /// <summary>
        /// Holds the bytes still encoded by the /Filter chain; they are decoded only when
        /// GetDecodedData is called.
        /// </summary>
        public byte[] RawData { get; set; }
        /// <summary>
        /// The parser sets this to the first byte after the end-of-line that follows the stream
        /// keyword.
        /// </summary>
        internal int DataOffset { get; set; } // byte offset in source of stream data
        /// <summary>
        /// When this is null, any indirect /Filter or /DecodeParms entry makes ResolveIndirect
        /// throw.
        /// </summary>
        internal Func<PdfRef, PdfObj?>? Resolver { get; set; } // resolves indirect refs in filter/params

        public PdfStream(PdfDict dict, byte[] rawData)
        {
            Dict = dict;
            RawData = rawData;
        }

        /// <summary>Resolve a possibly-indirect value (e.g. a /Filter or /DecodeParms entry that is an indirect reference) using the document's Resolver.</summary>
        private PdfObj? ResolveIndirect(PdfObj? obj, string entryName)
        {
            // Direct values pass through unchanged, including null for a missing entry.
            if (obj is not PdfRef r) return obj;
            PdfObj? resolved = Resolver?.Invoke(r);
            // A missing resolver and a reference that resolves to nothing both end in
            // NotSupportedException.
            if (resolved == null)
                throw new NotSupportedException(
                    $"Stream {entryName} is an indirect reference ({r.ObjNum} {r.GenNum} R) " +
                    $"that cannot be resolved in this context.");
            // A reference that resolves to PdfNull is treated the same as a missing entry.
            return resolved is PdfNull ? null : resolved;
        }

        /// <summary>Get the filter chain (ordered, in encode order).</summary>
        public List<string> GetFilterChain()
        {
            // A single name gives a one-item list, an array gives its names in order with non-name
            // items dropped, and anything else gives an empty list.
            var result = new List<string>();
            var resolved = ResolveIndirect(Dict.Get("Filter"), "/Filter");
            if (resolved is PdfName name) { result.Add(name.Value); return result; }
            if (resolved is PdfArray arr)
                foreach (var item in arr.Items)
                    if (ResolveIndirect(item, "/Filter") is PdfName n) result.Add(n.Value);
            return result;
        }

        /// <summary>Get decode parms for each filter (parallel to filter chain).</summary>
        public List<PdfDict?> GetDecodeParmsChain()
        {
            // For an array, each item gets one slot, with null for any non-dictionary item, so the
            // positions stay aligned with the filter chain.
            var result = new List<PdfDict?>();
            var resolved = ResolveIndirect(Dict.Get("DecodeParms"), "/DecodeParms");
            if (resolved is PdfDict d) { result.Add(d); return result; }
            if (resolved is PdfArray arr)
                foreach (var item in arr.Items)
                {
                    var nd = ResolveIndirect(item, "/DecodeParms");
                    result.Add(nd is PdfDict parms ? parms : null);
                }
            return result;
        }

        /// <summary>Decoded data: apply all filters in sequence.</summary>
        public byte[] GetDecodedData()
        {
            var filters = GetFilterChain();
            // Without filters the raw data is returned; otherwise every filter in the chain
            // is applied in order.
            if (filters.Count == 0) return RawData;

            var parmsList = GetDecodeParmsChain();
            byte[] data = RawData;
            for (int i = 0; i < filters.Count; i++)
            {
                var filter = filters[i];
                // The parameter list can be shorter than the filter chain: a single /DecodeParms
                // dictionary used with two filters applies only to the first, and the second gets
                // null.
                var parms = i < parmsList.Count ? parmsList[i] : null;
                // Each filter's output becomes the next filter's input, so [/ASCII85Decode
                // /FlateDecode] first undoes ASCII85 and then inflates the result.
                data = ApplyFilter(filter, data, parms, filters);
            }
            return data;
        }

        private byte[] ApplyFilter(string filter, byte[] input, PdfDict? parms, List<string> fullChain)
        {
            switch (filter)
            {
                case "FlateDecode":
                case "Fl":
                    var flatedData = FlateCodec.Decompress(input);
                    return ApplyPredictor(flatedData, parms);

                case "LZWDecode":
                case "LZW":
                    // If EarlyChange is absent, or there are no parameters at all, the value 1 is
                    // used.
                    int earlyChange = (int)(parms?.GetInt("EarlyChange") ?? 1);
                    var lzwData = LzwCodec.Decompress(input, earlyChange);
                    return ApplyPredictor(lzwData, parms);

                case "AHx":
                case "ASCIIHexDecode":
                    return AsciiHexCodec.Decompress(input);

                case "A85":
                case "ASCII85Decode":
                    return Ascii85Codec.Decompress(input);

                case "RL":
                case "RunLengthDecode":
                    return RunLengthCodec.Decompress(input);

                case "JBIG2Decode":
                case "DCTDecode":
                case "JPXDecode":
                case "DCT":
                case "CCF":
                case "CCITTFaxDecode":
                    // Image codecs are passed through undecoded
                    return input;

                default:
                    {
                        // The error message lists the whole chain, not only the filter that
                        // failed.
                        string chain = string.Join(",", fullChain.ToArray());
                        throw new NotSupportedException($"PDF filter not supported: {filter} (filter chain: [{chain}])");
                    }
            }
        }

        /// <summary>Apply PNG/TIFF predictor post-processing.</summary>
        private static byte[] ApplyPredictor(byte[] data, PdfDict? decodeParms)
        {
            if (decodeParms == null) return data;
            // Predictor values below 2 leave the data unchanged; 2 selects TIFF, 10 and above
            // select PNG, and the values 3 to 9 fall through to return the data as it is.
            int predictor = (int)(decodeParms.GetInt("Predictor") ?? 1);
            if (predictor < 2) return data; // no predictor

            int columns = (int)(decodeParms.GetInt("Columns") ?? 1);
            int colors = (int)(decodeParms.GetInt("Colors") ?? 1);
            int bpc = (int)(decodeParms.GetInt("BitsPerComponent") ?? 8);
            // Colors 3 with 8 bits gives 3 bytes per pixel; with one 1-bit colour the division
            // gives 0, which Math.Max raises to 1.
            int bytesPerPixel = Math.Max(1, colors * bpc / 8);
            // For example, Columns 5, Colors 3 and 8 bits give 120 bits, or 15 bytes; 10 one-bit
            // columns give (10 + 7) / 8 = 2 bytes.
            int rowLength = (columns * colors * bpc + 7) / 8; // ceil(bits/8)

            // The exact predictor value of 10 or more is not used further, because each row's own
            // leading tag byte chooses the algorithm.
            if (predictor >= 10) // PNG predictor
                return ApplyPngPredictor(data, rowLength, bytesPerPixel);
            if (predictor == 2) // TIFF predictor
                return ApplyTiffPredictor(data, rowLength, bytesPerPixel);

            return data;
        }

        private static byte[] ApplyPngPredictor(byte[] data, int rowLength, int bytesPerPixel)
        {
            // Every PNG row begins with one filter-type byte ahead of its data.
            int stride = rowLength + 1;
            // Input shorter than one full row is returned unchanged, with its tag byte still in
            // place.
            if (stride <= 1 || data.Length < stride) return data;

            // Bytes that do not make up a full row are dropped: 33 bytes with a stride of 16 give
            // 2 rows, and the last byte is discarded.
            int rows = data.Length / stride;
            var result = new byte[rows * rowLength];
            // The previous row starts as all zeros, so the first row's "up" neighbours are 0.
            var prevRow = new byte[rowLength];

            for (int r = 0; r < rows; r++)
            {
                int srcOff = r * stride;
                int dstOff = r * rowLength;
                byte filterByte = data[srcOff];

                for (int i = 0; i < rowLength; i++)
                {
                    byte x = data[srcOff + 1 + i];
                    // The left neighbour is read from output that has already been decoded, and is
                    // 0 within the first pixel of each row.
                    byte a = i >= bytesPerPixel ? result[dstOff + i - bytesPerPixel] : (byte)0; // left
                    byte b = prevRow[i]; // up
                    byte c = i >= bytesPerPixel && r > 0 ? prevRow[i - bytesPerPixel] : (byte)0; // up-left

                    byte recon;
                    switch (filterByte)
                    {
                        case 0: recon = x; break; // None
                        // Casting to byte wraps modulo 256, so x = 200 and a = 100 gives 44.
                        case 1: recon = (byte)(x + a); break; // Sub
                        case 2: recon = (byte)(x + b); break; // Up
                        // The sum is computed as an int before halving, so a = b = 255 averages to
                        // 255 without wrapping.
                        case 3: recon = (byte)(x + (a + b) / 2); break; // Average
                        case 4: recon = (byte)(x + PaethPredictor(a, b, c)); break; // Paeth
                        // Unknown tag bytes copy the row as it is.
                        default: recon = x; break;
                    }
                    result[dstOff + i] = recon;
                }
                // The decoded row is saved as the "up" source for the next row.
                Buffer.BlockCopy(result, dstOff, prevRow, 0, rowLength);
            }

            return result;
        }

        /// <summary>
        /// Returns whichever neighbour is closest to a + b - c, with ties going to a and then b;
        /// for a = 10, b = 20, c = 15, p is 15 and c wins with distance 0.
        /// </summary>
        private static byte PaethPredictor(byte a, byte b, byte c)
        {
            int p = a + b - c;
            int pa = Math.Abs(p - a);
            int pb = Math.Abs(p - b);
            int pc = Math.Abs(p - c);
            if (pa <= pb && pa <= pc) return a;
            if (pb <= pc) return b;
            return c;
        }

        /// <summary>
        /// Each byte has the byte one pixel to its left added to it, working left to right so that
        /// sums build up: the bytes 1, 1, 1 with one byte per pixel become 1, 2, 3.
        /// </summary>
        private static byte[] ApplyTiffPredictor(byte[] data, int rowLength, int bytesPerPixel)
        {
            if (rowLength <= 0) return data;
            // A trailing partial row is not counted, and it stays as copied.
            int rows = data.Length / rowLength;
            var result = new byte[data.Length];
            Buffer.BlockCopy(data, 0, result, 0, data.Length);
            // Horizontal difference: accumulate differences per byte within each row
            for (int r = 0; r < rows; r++)
            {
                int rowOff = r * rowLength;
                for (int i = bytesPerPixel; i < rowLength; i++)
                {
                    if (rowOff + i < result.Length)
                        result[rowOff + i] = (byte)(result[rowOff + i] + result[rowOff + i - bytesPerPixel]);
                }
            }
            return result;
        }

        public override string ToPdfString()
        {
            // The stream data itself is written as "...", so the actual bytes have to be taken
            // from RawData.
            return Dict.ToPdfString() + "\nstream\n...\nendstream";
        }
    }

    /// <summary>PDF indirect reference (e.g. 5 0 R).</summary>
    internal class PdfRef : PdfObj
    {
        public int ObjNum { get; }
        public int GenNum { get; }
        /// <summary>
        /// The generation number defaults to 0.
        /// </summary>
        public PdfRef(int objNum, int genNum = 0) { ObjNum = objNum; GenNum = genNum; }
        public override string ToPdfString() => $"{ObjNum} {GenNum} R";
        public override string ToString() => $"{ObjNum} {GenNum} R";
        /// <summary>
        /// Two references are equal when both numbers match, which lets 5 0 R work as a dictionary
        /// or set key.
        /// </summary>
        public override bool Equals(object? obj) => obj is PdfRef r && ObjNum == r.ObjNum && GenNum == r.GenNum;
        /// <summary>
        /// Multiplication binds tighter than XOR, so the hash is (ObjNum * 397) ^ GenNum.
        /// </summary>
        public override int GetHashCode() => ObjNum * 397 ^ GenNum;
    }
}
