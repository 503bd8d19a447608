using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Seltevan.PdfEditor.Engine
{
    /// <summary>
    /// Writes a new PDF file from scratch.
    ///
    /// Writes to an in-memory buffer (<see cref="System.IO.MemoryStream"/>) and returns the
    /// finished bytes from Finalize().
    ///
    /// Two output strategies, both driven from the same Finalize() entry point:
    ///   * Classic xref:  object offsets → traditional cross-reference table at the end.
    ///   * Object streams (when enabled): suitable objects are packed into /Type /ObjStm streams and
    ///     the cross-reference table is replaced by a compressed /Type /XRef stream.
    /// </summary>
    internal class PdfDocumentWriter : IPdfObjectSink
    {
        /// <summary>
        /// Set once by Finalize; every write method checks it so nothing lands after the trailer
        /// and startxref.
        /// </summary>
        private bool _finalized;
        private readonly bool _objectStreams;

        /// <summary>Objects per ObjStm.</summary>
        private const int ObjectsPerStream = 200;

        /// <summary>
        /// Defaults to a "1.4" header with classic xref output.
        /// </summary>
        public PdfDocumentWriter() : this("1.4") { }

        public PdfDocumentWriter(string version) : this(version, false) { }

        private readonly MemoryStream _ms = new MemoryStream();
        private int _nextObjNum = 1;
        private readonly Dictionary<int, long> _objectOffsets = new Dictionary<int, long>();
        private string _version = "1.4";

        // Object-stream mode: ordinary top-level objects waiting to be packed, plus the placement
        // of every compressed object (object number → stream number, index inside the stream).
        private readonly List<KeyValuePair<int, PdfObj>> _pending = new List<KeyValuePair<int, PdfObj>>();
        private readonly Dictionary<int, KeyValuePair<int, int>> _compressed = new Dictionary<int, KeyValuePair<int, int>>();

        /// <param name="useObjectStreams">Pack objects into object streams and write an xref stream.
        /// Requires PDF 1.5; the requested header version may be raised accordingly.</param>
        public PdfDocumentWriter(string version, bool useObjectStreams)
        {
            _objectStreams = useObjectStreams;
            // A missing, one-part or non-numeric version also counts as below 1.5, so it is
            // replaced by "1.5" in object-stream mode.
            if (useObjectStreams && VersionBelow(version, 1, 5))
                version = "1.5";
            _version = version;
            // The header goes into the buffer straight away, so the first object offset always
            // falls after it.
            WriteHeader();
        }

        /// <summary>Compare a "&lt;major&gt;.&lt;minor&gt;" version string against a minimum.</summary>
        private static bool VersionBelow(string version, int major, int minor)
        {
            // Any version that cannot be parsed counts as below the minimum, so the caller raises
            // it rather than keeping it.
            if (string.IsNullOrEmpty(version))
                return true;
            var parts = version.Split('.');
            if (parts.Length < 2)
                return true;
            int maj, min;
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out maj) ||
                !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out min))
                return true;
            // Example: "1.4" against 1.5 gives 1 == 1 and 4 < 5, so true; "2.0" gives 2 > 1, so
            // false.
            return maj < major || (maj == major && min < minor);
        }

        // -- Public API -------------------------------------------------------

        public int AllocateObjectNumber() => _nextObjNum++;

        /// <summary>
        /// Moves the allocator past numbers taken elsewhere, such as copied objects, so later
        /// allocations cannot collide; it never moves the counter backwards.
        /// </summary>
        public void ReserveThrough(int maxObjNum)
        {
            if (maxObjNum >= _nextObjNum)
                _nextObjNum = maxObjNum + 1;
        }

        public void WriteObject(int objNum, PdfObj obj)
        {
            if (_finalized)
                throw new InvalidOperationException("Writer has been finalized.");

            // Object-stream mode: queue ordinary plain objects for packing. Streams stay as
            // top-level xref-listed objects.
            if (_objectStreams && !(obj is PdfStream))
            {
                // A queued object has no byte offset; FlushObjectStreams gives it a place in an
                // object stream, and the xref stream lists it as type 2.
                _pending.Add(new KeyValuePair<int, PdfObj>(objNum, obj));
                return;
            }

            var offset = _ms.Position;
            // Writing the same object number twice overwrites the offset, so only the last copy is
            // reachable through the xref.
            _objectOffsets[objNum] = offset;
            WriteAscii($"{objNum} 0 obj\n");
            WriteAscii(obj.ToPdfString());
            WriteAscii("\nendobj\n");
        }

        public void WriteStream(int objNum, PdfDict dict, byte[] data, bool compress = true)
        {
            if (_finalized)
                throw new InvalidOperationException("Writer has been finalized.");

            // Empty data is never Flate-encoded, so the stream goes out with /Length 0 and no
            // /Filter.
            byte[] encoded;
            if (compress && data.Length > 0)
                encoded = FlateCodec.Compress(data);
            else
                encoded = data;

            var offset = _ms.Position;
            _objectOffsets[objNum] = offset;

            WriteAscii($"{objNum} 0 obj\n");
            WriteAscii("<<");

            // Copy dictionary entries, excluding Length, Filter, DecodeParms, DL (we rewrite them)
            foreach (var kvp in dict.Entries)
            {
                // These keys describe the input encoding; they are dropped and rebuilt below so
                // they match the bytes actually written.
                if (kvp.Key == "Length" || kvp.Key == "Filter" ||
                    kvp.Key == "DecodeParms" || kvp.Key == "DL")
                    continue;
                WriteAscii("/" + kvp.Key + " " + kvp.Value.ToPdfString());
            }

            WriteAscii($"/Length {encoded.Length}");

            if (compress && data.Length > 0)
                WriteAscii("/Filter/FlateDecode");

            WriteAscii(">>\n");
            WriteAscii("stream\n");
            // Stream bytes are written raw, not through Latin1, so binary data is not changed.
            _ms.Write(encoded, 0, encoded.Length);
            WriteAscii("\nendstream\n");
            WriteAscii("endobj\n");
        }

        /// <summary>
        /// Writes a stream whose data is already encoded (e.g. copied verbatim from another PDF).
        /// The caller is responsible for leaving the dictionary's /Filter and /DecodeParms untouched
        /// so the existing encoding applies unchanged.
        /// </summary>
        public void WriteRawStream(int objNum, PdfDict dict, byte[] rawStreamBytes)
        {
            if (_finalized)
                throw new InvalidOperationException("Writer has been finalized.");

            var offset = _ms.Position;
            _objectOffsets[objNum] = offset;

            WriteAscii($"{objNum} 0 obj\n");
            WriteAscii("<<");

            foreach (var kvp in dict.Entries)
            {
                // Only /Length is rewritten here; /Filter and /DecodeParms pass through, since the
                // bytes keep their existing encoding.
                if (kvp.Key == "Length")
                    continue;
                WriteAscii("/" + kvp.Key + " " + kvp.Value.ToPdfString());
            }

            WriteAscii($"/Length {rawStreamBytes.Length}");
            WriteAscii(">>\n");

            WriteAscii("stream\n");
            _ms.Write(rawStreamBytes, 0, rawStreamBytes.Length);
            WriteAscii("\nendstream\n");
            WriteAscii("endobj\n");
        }

        /// <summary>
        /// Finalize: object streams + xref stream (object-stream mode) or classic xref table.
        /// trailerExtras should contain /Root, /Info, /ID, etc.
        /// </summary>
        public byte[] Finalize(PdfDict trailerExtras)
        {
            if (_finalized)
                throw new InvalidOperationException("Writer has already been finalized.");

            if (_objectStreams)
            {
                // Queued objects must be flushed first: the flush writes new stream objects and
                // fills _compressed, which the xref stream needs.
                FlushObjectStreams();
                WriteXrefStream(trailerExtras);
            }
            else
            {
                WriteClassicXref(trailerExtras);
            }

            // Only set after a successful write, so a failure during flushing leaves the writer
            // unfinalized.
            _finalized = true;
            return _ms.ToArray();
        }

        // -- Internals --------------------------------------------------------

        private void WriteHeader()
        {
            // Written as Latin-1; a version string should stay ASCII for the header to read as
            // "%PDF-x.y".
            WriteAscii("%PDF-" + _version + "\n");
            // Binary comment (4 high-bit bytes)
            _ms.Write(new byte[] { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A }, 0, 6);
        }

        /// <summary>
        /// Pack the queued objects into compressed /Type /ObjStm stream(s): each stream holds a
        /// header of "objnum offset" pairs followed by the concatenated object bodies, Flate-encoded.
        /// </summary>
        private void FlushObjectStreams()
        {
            // Splits the queue into chunks of ObjectsPerStream; for example 450 objects give
            // streams of 200, 200 and 50.
            for (int i = 0; i < _pending.Count; i += ObjectsPerStream)
            {
                int count = Math.Min(ObjectsPerStream, _pending.Count - i);
                var header = new StringBuilder();
                var data = new StringBuilder();

                for (int k = 0; k < count; k++)
                {
                    var item = _pending[i + k];
                    // Each offset is measured from the start of the object data, not the stream
                    // start; /First supplies the base. This counts chars, which match bytes only
                    // because Latin1 maps one char to one byte.
                    header.Append(item.Key.ToString(CultureInfo.InvariantCulture)).Append(' ')
                          .Append(data.Length.ToString(CultureInfo.InvariantCulture)).Append(' ');
                    data.Append(item.Value.ToPdfString()).Append('\n');
                }
                header.Append('\n');

                // Allocated after the queued objects, so stream object numbers are always higher
                // than those of the objects they hold.
                int streamObj = AllocateObjectNumber();
                var sd = new PdfDict();
                sd.Set("Type", new PdfName("ObjStm"));
                sd.Set("N", new PdfInt(count));
                // /First is the header length in chars, which equals its byte length after Latin1.
                // For example "5 0 6 12 \n" gives 10.
                sd.Set("First", new PdfInt(header.Length));

                WriteStream(streamObj, sd, Latin1(header.ToString() + data.ToString()), compress: true);

                // Index k is the object's position inside the stream; the xref entry stores it in
                // field 3.
                for (int k = 0; k < count; k++)
                    _compressed[_pending[i + k].Key] = new KeyValuePair<int, int>(streamObj, k);
            }
            _pending.Clear();
        }

        /// <summary>
        /// Write the /Type /XRef stream: a table of fixed 7-byte entries (type, field2, field3) for
        /// every object number, Flate-encoded, then startxref/%%EOF.
        /// </summary>
        private void WriteXrefStream(PdfDict trailerExtras)
        {
            // The xref stream gets the last number, so Size = _nextObjNum taken afterwards covers
            // it.
            int xrefObj = AllocateObjectNumber();
            var offset = _ms.Position;
            // Its offset is recorded before it is written, so it lists itself as a type 1 object.
            _objectOffsets[xrefObj] = offset;   // describes itself: type 1

            int size = _nextObjNum;
            // Each entry is 7 bytes: 1 type, 4 for offset or stream number, 2 for generation or
            // index, matching /W [1 4 2].
            var data = new byte[size * 7];
            for (int n = 0; n < size; n++)
            {
                int o = n * 7;
                long off;
                if (_objectOffsets.TryGetValue(n, out off))
                {
                    // The offset is cast to 32 bits, so offsets of 4 GiB or more would wrap.
                    data[o] = 1; PutUInt32(data, o + 1, (uint)off);
                }
                else
                {
                    KeyValuePair<int, int> cs;
                    if (_compressed.TryGetValue(n, out cs))
                    {
                        data[o] = 2; PutUInt32(data, o + 1, (uint)cs.Key);
                        // The index is stored big-endian in 2 bytes; with 200 objects per stream
                        // it stays below 256.
                        data[o + 5] = (byte)(cs.Value >> 8); data[o + 6] = (byte)cs.Value;
                    }
                    else if (n == 0)
                    {
                        data[o] = 0; data[o + 5] = 0xFF; data[o + 6] = 0xFF;   // free-list head
                    }
                    // any other gap (possible only if an object number was allocated but never
                    // written) stays type 0 = free, an unambiguous default
                }
            }

            var xd = new PdfDict();
            xd.Set("Type", new PdfName("XRef"));
            xd.Set("Size", new PdfInt(size));
            xd.Set("W", new PdfArray(new List<PdfObj> { new PdfInt(1), new PdfInt(4), new PdfInt(2) }));
            if (trailerExtras != null)
                foreach (var kvp in trailerExtras.Entries)
                {
                    // /Size comes from this writer, and /Prev and /XRefStm belong to incremental
                    // updates, which this writer does not produce.
                    if (kvp.Key == "Size" || kvp.Key == "Prev" || kvp.Key == "XRefStm") continue;
                    xd.Set(kvp.Key, kvp.Value);
                }

            WriteStream(xrefObj, xd, data, compress: true);

            WriteAscii("startxref\n");
            WriteAscii($"{offset}\n");
            WriteAscii("%%EOF\n");
        }

        /// <summary>
        /// Big-endian, as xref stream fields require; for example 0x01020304 becomes 01 02 03 04.
        /// </summary>
        private static void PutUInt32(byte[] buf, int at, uint v)
        {
            buf[at] = (byte)(v >> 24); buf[at + 1] = (byte)(v >> 16);
            buf[at + 2] = (byte)(v >> 8); buf[at + 3] = (byte)v;
        }

        private void WriteClassicXref(PdfDict trailerExtras)
        {
            // -- Cross-reference ----------------------------------------------

            var xrefOffset = _ms.Position;
            WriteAscii("xref\n");

            // Always: object 0 is the free-list head
            WriteAscii("0 1\n");
            // Entry lines are exactly 20 bytes, including the space before "\n".
            WriteAscii("0000000000 65535 f \n");

            var sortedObjs = new List<int>(_objectOffsets.Keys);
            sortedObjs.Sort();

            // Write subsections: objects must be listed in ascending order
            int i = 0;
            while (i < sortedObjs.Count)
            {
                int start = sortedObjs[i];
                int j = 1;
                // Groups consecutive numbers into one subsection; for example objects 1,2,3,7
                // become "1 3" and "7 1".
                while (i + j < sortedObjs.Count && sortedObjs[i + j] == start + j)
                    j++;

                WriteAscii($"{start} {j}\n");
                for (int k = 0; k < j; k++)
                {
                    var off = _objectOffsets[sortedObjs[i + k]];
                    // Every object is written with generation 0, so every entry has generation
                    // 00000.
                    WriteAscii(string.Format("{0:D10} {1:D5} n \n", off, 0));
                }

                i += j;
            }

            // -- Trailer -------------------------------------------------------

            int maxObj = Math.Max((sortedObjs.Count > 0 ? sortedObjs[sortedObjs.Count - 1] : 0) + 1, _nextObjNum);

            WriteAscii("trailer\n");
            WriteAscii("<<\n");
            WriteAscii($"/Size {maxObj}\n");

            if (trailerExtras != null)
            {
                foreach (var kvp in trailerExtras.Entries)
                {
                    if (kvp.Key == "Size") continue;
                    WriteAscii($"/{kvp.Key} {kvp.Value.ToPdfString()}\n");
                }
            }

            WriteAscii(">>\n");
            WriteAscii("startxref\n");
            WriteAscii($"{xrefOffset}\n");
            WriteAscii("%%EOF\n");
        }

        /// <summary>
        /// Encode text as Latin-1. PDF treats strings at the byte level, so this round-trips any
        /// ISO-8859-1 byte the reader stored and never writes multi-byte UTF-8 to the file.
        /// </summary>
        private static byte[] Latin1(string text)
        {
            // Chars above 0xFF keep only their low byte; this keeps one output byte per char,
            // which the offset arithmetic depends on.
            var b = new byte[text.Length];
            for (int i = 0; i < text.Length; i++)
                b[i] = (byte)(text[i] & 0xFF);
            return b;
        }

        private void WriteAscii(string text)
        {
            var b = Latin1(text);
            _ms.Write(b, 0, b.Length);
        }
    }
}
