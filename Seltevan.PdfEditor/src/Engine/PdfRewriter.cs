/*
 * Serializes an edited PdfDocument back to bytes in one of two ways: it appends an incremental
 * update after the unchanged original data, or it rewrites every object into a new file. Each
 * writer records an (object number, generation, offset) tuple from ms.Position just before it
 * writes an object. Those records then drive the cross-reference section, which is either a
 * classic xref table or, for incremental updates of documents that use them, a Flate-compressed
 * xref stream. A content edit either replaces an existing stream object under its own number or,
 * when only a page reference is given, adds a new stream object and rewrites the page dictionary
 * so /Contents points at it. The offsets match the bytes only because every write goes through the
 * same MemoryStream and WriteAscii emits one byte per character.
 */
using System.Text;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// All members are static and share no fields, so each public call builds its output in its own
/// MemoryStream and returns a new array.
/// </summary>
internal class PdfRewriter
{
    /// <summary>
    /// Produces an incremental update: the original bytes, then the replacement objects, then a new
    /// xref section and trailer whose /Prev links back to the old one. Readers use the last
    /// definition of an object number, so the appended objects override the originals without
    /// changing them.
    /// </summary>
    public static byte[] WriteIncremental(PdfDocument doc, List<StreamModification> modifications)
    {
        // With nothing to change, the method returns doc.RawData as is and builds no new buffer.
        if (modifications.Count == 0)
            return doc.RawData;

        using var ms = new MemoryStream();

        ms.Write(doc.RawData, 0, doc.RawData.Length);

        // This makes sure the first appended "N G obj" header starts on its own line. An empty
        // original gets no extra line feed.
        if (doc.RawData.Length > 0 && doc.RawData[doc.RawData.Length - 1] != 0x0A)
            WriteAscii(ms, "\n");

        // Every appended object adds a tuple here. The xref writers later sort this list and group
        // it into subsections.
        var newObjectOffsets = new List<(int objNum, int genNum, long offset)>();
        int maxObjNum = 0;

        // New object numbers must not collide with existing ones. For example, if the highest key
        // in XrefTable is 40, the first page-level edit gets stream object 41.
        foreach (var kvp in doc.XrefTable)
        {
            if (kvp.Key > maxObjNum) maxObjNum = kvp.Key;
        }

        foreach (var mod in modifications)
        {
            byte[] compressedData;
            bool storedRaw;

            // Raw data is written exactly as given. Otherwise the data is deflated, and the
            // dictionary below declares /FlateDecode.
            if (mod.IsRawStream)
            {
                compressedData = mod.NewStreamData;
                storedRaw = true;
            }
            else
            {
                compressedData = FlateCodec.Compress(mod.NewStreamData);
                storedRaw = false;
            }

            // A direct stream reference replaces that stream object, keeping its original object
            // and generation numbers.
            if (mod.ContentStreamRef != null)
            {
                int objNum = mod.ContentStreamRef.ObjNum;
                int genNum = mod.ContentStreamRef.GenNum;
                long offset = ms.Position;
                newObjectOffsets.Add((objNum, genNum, offset));

                WriteAscii(ms, $"{objNum} {genNum} obj\n");
                WriteAscii(ms, "<<");

                if (mod.OriginalStreamDict != null)
                {
                    foreach (var entry in mod.OriginalStreamDict.Entries)
                    {
                        // Length is recomputed below. DL is dropped because it would describe the
                        // old decoded data.
                        if (entry.Key == "Length" || entry.Key == "DL")
                            continue;
                        // When the data was recompressed, any old Filter and DecodeParms no longer
                        // describe the bytes, so they are left out. For raw data they are kept and
                        // must match the bytes as given.
                        if (!storedRaw && (entry.Key == "Filter" || entry.Key == "DecodeParms"))
                            continue;
                        WriteAscii(ms, "/" + entry.Key + " " + entry.Value.ToPdfString());
                    }
                }

                WriteAscii(ms, $"/Length {compressedData.Length}");
                if (!storedRaw)
                    WriteAscii(ms, " /Filter /FlateDecode");
                WriteAscii(ms, ">>\n");

                // The line feed before endstream falls outside the /Length count, so a reader that
                // honours /Length reads exactly compressedData.
                WriteAscii(ms, "stream\n");
                ms.Write(compressedData, 0, compressedData.Length);
                WriteAscii(ms, "\nendstream\n");

                WriteAscii(ms, "endobj\n");
            }
            else if (mod.PageDictRef != null)
            {
                // A page-level edit needs a fresh stream object. Incrementing maxObjNum keeps
                // successive page edits on distinct numbers, and it also feeds the /Size and
                // xref-stream number computed later.
                maxObjNum++;
                int newStreamObjNum = maxObjNum;
                long streamOffset = ms.Position;
                newObjectOffsets.Add((newStreamObjNum, 0, streamOffset));

                WriteAscii(ms, $"{newStreamObjNum} 0 obj\n");
                WriteAscii(ms, "<<");
                WriteAscii(ms, $"/Length {compressedData.Length}");
                if (!storedRaw)
                    WriteAscii(ms, " /Filter /FlateDecode");
                WriteAscii(ms, ">>\n");
                WriteAscii(ms, "stream\n");
                ms.Write(compressedData, 0, compressedData.Length);
                WriteAscii(ms, "\nendstream\n");
                WriteAscii(ms, "endobj\n");

                // The page dictionary is written after the stream, under the page's original
                // number and generation, so it supersedes the old page object.
                long pageOffset = ms.Position;
                int origPageObjNum = mod.PageDictRef.ObjNum;
                int origPageGenNum = mod.PageDictRef.GenNum;
                newObjectOffsets.Add((origPageObjNum, origPageGenNum, pageOffset));

                WriteAscii(ms, $"{origPageObjNum} {origPageGenNum} obj\n");
                WriteAscii(ms, "<<\n");

                if (mod.OriginalPageDict != null)
                {
                    foreach (var entry in mod.OriginalPageDict.Entries)
                    {
                        // The old /Contents value, whether a single reference or an array, is
                        // dropped, and the new stream replaces it entirely.
                        if (entry.Key == "Contents")
                            continue;
                        WriteAscii(ms, $"/{entry.Key} {entry.Value.ToPdfString()}\n");
                    }
                }

                WriteAscii(ms, $"/Contents {newStreamObjNum} 0 R\n");
                WriteAscii(ms, ">>\n");
                WriteAscii(ms, "endobj\n");
            }
        }

        // The update uses the same cross-reference form as the original file, so it matches how
        // the existing chain of sections is stored.
        if (doc.UsesXrefStreams)
            WriteIncrementalXrefStream(ms, newObjectOffsets, maxObjNum, doc);
        else
            WriteIncrementalClassicXref(ms, newObjectOffsets, maxObjNum, doc);

        return ms.ToArray();
    }

    /// <summary>
    /// Same incremental update as WriteIncremental, plus whole-object replacements or additions,
    /// which are appended after the stream edits. Either list may be null or empty. The original
    /// bytes come back only when both are.
    /// </summary>
    public static byte[] WriteIncrementalWithObjectMods(PdfDocument doc,
        List<StreamModification> streamMods, List<ObjectModification> objectMods)
    {
        if ((streamMods == null || streamMods.Count == 0) &&
            (objectMods == null || objectMods.Count == 0))
            return doc.RawData;

        using var ms = new MemoryStream();

        ms.Write(doc.RawData, 0, doc.RawData.Length);

        if (doc.RawData.Length > 0 && doc.RawData[doc.RawData.Length - 1] != 0x0A)
            WriteAscii(ms, "\n");

        var newObjectOffsets = new List<(int objNum, int genNum, long offset)>();
        int maxObjNum = 0;

        foreach (var kvp in doc.XrefTable)
        {
            if (kvp.Key > maxObjNum) maxObjNum = kvp.Key;
        }

        // Object modifications may introduce numbers beyond the current table. Raising maxObjNum
        // first stops a page edit's new stream from reusing such a number.
        if (objectMods != null)
        {
            foreach (var om in objectMods)
            {
                if (om.ObjNum > maxObjNum) maxObjNum = om.ObjNum;
            }
        }

        if (streamMods != null)
        {
            foreach (var mod in streamMods)
            {
                byte[] compressedData;
                bool storedRaw;
                // Same encoding choice as in WriteIncremental: raw data stays as given, and
                // everything else is deflated and marked /FlateDecode.
                if (mod.IsRawStream) { compressedData = mod.NewStreamData; storedRaw = true; }
                else { compressedData = FlateCodec.Compress(mod.NewStreamData); storedRaw = false; }

                if (mod.ContentStreamRef != null)
                {
                    int objNum = mod.ContentStreamRef.ObjNum;
                    int genNum = mod.ContentStreamRef.GenNum;
                    long offset = ms.Position;
                    newObjectOffsets.Add((objNum, genNum, offset));
                    WriteAscii(ms, $"{objNum} {genNum} obj\n");
                    WriteAscii(ms, "<<");
                    if (mod.OriginalStreamDict != null)
                        foreach (var entry in mod.OriginalStreamDict.Entries)
                        {
                            if (entry.Key == "Length" || entry.Key == "DL") continue;
                            if (!storedRaw && (entry.Key == "Filter" || entry.Key == "DecodeParms")) continue;
                            WriteAscii(ms, "/" + entry.Key + " " + entry.Value.ToPdfString());
                        }
                    WriteAscii(ms, $"/Length {compressedData.Length}");
                    if (!storedRaw) WriteAscii(ms, " /Filter /FlateDecode");
                    WriteAscii(ms, ">>\n");
                    WriteAscii(ms, "stream\n");
                    ms.Write(compressedData, 0, compressedData.Length);
                    WriteAscii(ms, "\nendstream\n");
                    WriteAscii(ms, "endobj\n");
                }
                else if (mod.PageDictRef != null)
                {
                    // New stream numbers start above both the table and every object modification.
                    // For example, with a table maximum of 40 and an object mod numbered 45, the
                    // new stream is 46.
                    maxObjNum++;
                    int newStreamObjNum = maxObjNum;
                    long streamOffset = ms.Position;
                    newObjectOffsets.Add((newStreamObjNum, 0, streamOffset));
                    WriteAscii(ms, $"{newStreamObjNum} 0 obj\n");
                    WriteAscii(ms, "<<");
                    WriteAscii(ms, $"/Length {compressedData.Length}");
                    if (!storedRaw) WriteAscii(ms, " /Filter /FlateDecode");
                    WriteAscii(ms, ">>\n");
                    WriteAscii(ms, "stream\n");
                    ms.Write(compressedData, 0, compressedData.Length);
                    WriteAscii(ms, "\nendstream\n");
                    WriteAscii(ms, "endobj\n");

                    long pageOffset = ms.Position;
                    int origPageObjNum = mod.PageDictRef.ObjNum;
                    int origPageGenNum = mod.PageDictRef.GenNum;
                    newObjectOffsets.Add((origPageObjNum, origPageGenNum, pageOffset));
                    WriteAscii(ms, $"{origPageObjNum} {origPageGenNum} obj\n");
                    WriteAscii(ms, "<<\n");
                    if (mod.OriginalPageDict != null)
                        foreach (var entry in mod.OriginalPageDict.Entries)
                        {
                            if (entry.Key == "Contents") continue;
                            WriteAscii(ms, $"/{entry.Key} {entry.Value.ToPdfString()}\n");
                        }
                    WriteAscii(ms, $"/Contents {newStreamObjNum} 0 R\n");
                    WriteAscii(ms, ">>\n");
                    WriteAscii(ms, "endobj\n");
                }
            }
        }

        // Object modifications are written after the stream changes; an object that is also a page
        // or stream target keeps the stream change, as in the full rewrite, and the object
        // modification is not written.
        if (objectMods != null)
        {
            foreach (var om in objectMods)
            {
                if (newObjectOffsets.Exists(e => e.objNum == om.ObjNum))
                    continue;
                long offset = ms.Position;
                newObjectOffsets.Add((om.ObjNum, om.GenNum, offset));
                if (om.ObjNum > maxObjNum) maxObjNum = om.ObjNum;

                WriteAscii(ms, $"{om.ObjNum} {om.GenNum} obj\n");

                // A stream object's data is written from RawData without recompression, so the
                // copied dictionary's own Filter entries must already describe those bytes.
                if (om.NewObject is PdfStream stream)
                {
                    byte[] data = stream.RawData ?? Array.Empty<byte>();
                    var dict = new PdfDict();
                    foreach (var kvp in stream.Dict.Entries)
                        if (kvp.Key != "Length") dict.Set(kvp.Key, kvp.Value);
                    // /Length is always rebuilt from the data actually written, whatever value the
                    // modification carried. Null RawData becomes an empty stream with /Length 0.
                    dict.Set("Length", new PdfInt(data.Length));
                    WriteAscii(ms, dict.ToPdfString());
                    WriteAscii(ms, "\nstream\n");
                    ms.Write(data, 0, data.Length);
                    WriteAscii(ms, "\nendstream\n");
                }
                else
                {
                    // A non-stream object is serialized with its own ToPdfString output.
                    WriteAscii(ms, om.NewObject.ToPdfString());
                    WriteAscii(ms, "\n");
                }
                WriteAscii(ms, "endobj\n");
            }
        }

        if (doc.UsesXrefStreams)
            WriteIncrementalXrefStream(ms, newObjectOffsets, maxObjNum, doc);
        else
            WriteIncrementalClassicXref(ms, newObjectOffsets, maxObjNum, doc);

        return ms.ToArray();
    }

    /// <summary>
    /// Writes a classic xref table that covers only the appended objects, followed by a trailer
    /// chaining to the previous section through /Prev.
    /// </summary>
    private static void WriteIncrementalClassicXref(MemoryStream ms,
        List<(int objNum, int genNum, long offset)> entries, int maxObjNum, PdfDocument doc)
    {
        long xrefOffset = ms.Position;
        WriteAscii(ms, "xref\n");

        // The list is sorted by object number so consecutive numbers can share one subsection
        // header.
        entries.Sort((a, b) => a.objNum.CompareTo(b.objNum));

        int i = 0;
        while (i < entries.Count)
        {
            int startObj = entries[i].objNum;
            int count = 1;
            // This groups consecutive numbers into one subsection. For example, objects 5, 6 and 9
            // produce "5 2" followed by two lines, then "9 1" followed by one line.
            while (i + count < entries.Count && entries[i + count].objNum == startObj + count)
                count++;

            WriteAscii(ms, $"{startObj} {count}\n");
            for (int j = 0; j < count; j++)
            {
                var e = entries[i + j];
                // Each line is exactly 20 bytes: a 10-digit offset, a 5-digit generation, "n", and
                // a space before the line feed, which is the fixed width classic xref entries use.
                string line = string.Format("{0:D10} {1:D5} n \n", e.offset, e.genNum);
                WriteAscii(ms, line);
            }
            i += count;
        }

        // /Size must cover the highest object number. It never shrinks below the original /Size,
        // so objects defined only in earlier sections stay in range.
        int size = maxObjNum + 1;
        var origSize = doc.Trailer.GetInt("Size");
        if (origSize != null && origSize.Value > size)
            size = (int)origSize.Value;

        WriteAscii(ms, "trailer\n");
        WriteAscii(ms, "<<\n");
        WriteAscii(ms, $"/Size {size}\n");
        // /Prev points at the original startxref offset, which lets readers follow the chain back
        // to the original table.
        WriteAscii(ms, $"/Prev {doc.StartXrefOffset}\n");

        var rootRef = doc.Trailer.Get("Root");
        if (rootRef != null)
            WriteAscii(ms, "/Root " + rootRef.ToPdfString() + "\n");

        var infoRef = doc.Trailer.Get("Info");
        if (infoRef != null)
            WriteAscii(ms, "/Info " + infoRef.ToPdfString() + "\n");

        var idArr = doc.Trailer.Get("ID");
        if (idArr != null)
            WriteAscii(ms, "/ID " + idArr.ToPdfString() + "\n");

        // /Encrypt is carried forward only when the document is flagged encrypted, even if the old
        // trailer has the key.
        var encRef = doc.Trailer.Get("Encrypt");
        if (encRef != null && doc.IsEncrypted)
            WriteAscii(ms, "/Encrypt " + encRef.ToPdfString() + "\n");

        WriteAscii(ms, ">>\n");
        WriteAscii(ms, "startxref\n");
        WriteAscii(ms, $"{xrefOffset}\n");
        WriteAscii(ms, "%%EOF\n");
    }

    /// <summary>
    /// Writes the update's cross-reference data as an xref stream object, which also acts as the
    /// trailer. Its fields are packed big-endian, with widths chosen from the largest values
    /// present.
    /// </summary>
    private static void WriteIncrementalXrefStream(MemoryStream ms,
        List<(int objNum, int genNum, long offset)> entries, int maxObjNum, PdfDocument doc)
    {
        // The xref stream needs its own object number, one above every number used so far.
        int xrefObjNum = maxObjNum + 1;

        long xrefOffset = ms.Position;

        // The xref stream lists itself. Its offset is the current position because it is the next
        // thing written.
        entries.Add((xrefObjNum, 0, xrefOffset));

        entries.Sort((a, b) => a.objNum.CompareTo(b.objNum));

        // The largest offset and generation decide how many bytes each field needs. The xref
        // stream's own offset is the largest candidate to start from.
        long maxOffset = xrefOffset;
        int maxGen = 0;
        foreach (var e in entries)
        {
            if (e.offset > maxOffset) maxOffset = e.offset;
            if (e.genNum > maxGen) maxGen = e.genNum;
        }

        // For example, a maximum offset of 70000 needs 3 bytes and generation 0 still takes 1
        // byte, so each entry is 1+3+1 = 5 bytes, and /W becomes [1 3 1].
        int offSize = BytesNeeded(maxOffset);
        int genSize = Math.Max(1, BytesNeeded(maxGen));
        int entrySize = 1 + offSize + genSize;

        var indexPairs = new List<(int first, int count)>();
        var xrefData = new byte[entries.Count * entrySize];
        int pos = 0;

        int i = 0;
        while (i < entries.Count)
        {
            int startObj = entries[i].objNum;
            int count = 1;
            while (i + count < entries.Count && entries[i + count].objNum == startObj + count)
                count++;

            indexPairs.Add((startObj, count));

            for (int j = 0; j < count; j++)
            {
                var e = entries[i + j];
                // Type 1 marks an in-use object stored at a byte offset.
                xrefData[pos++] = 1;
                WriteFieldBE(xrefData, ref pos, e.offset, offSize);
                WriteFieldBE(xrefData, ref pos, e.genNum, genSize);
            }
            i += count;
        }

        // The packed entries are deflated without a predictor, so /DecodeParms is not written.
        byte[] compressed = FlateCodec.Compress(xrefData);

        // As in the classic trailer, /Size covers the xref stream's own number but never drops
        // below the original /Size.
        int xrefSize = xrefObjNum + 1;
        var origSize = doc.Trailer.GetInt("Size");
        if (origSize != null && origSize.Value > xrefSize)
            xrefSize = (int)origSize.Value;

        // /Index lists the first number and count of each subsection in the same order as the
        // packed data. For example, runs 5–6 and 9 give "[5 2 9 1 ]".
        var sb = new StringBuilder();
        sb.Append('[');
        foreach (var (first, count) in indexPairs)
        {
            sb.Append(first);
            sb.Append(' ');
            sb.Append(count);
            sb.Append(' ');
        }
        sb.Append(']');

        WriteAscii(ms, $"{xrefObjNum} 0 obj\n");
        WriteAscii(ms, "<<\n");
        WriteAscii(ms, "/Type /XRef\n");
        WriteAscii(ms, $"/Size {xrefSize}\n");
        WriteAscii(ms, $"/W [1 {offSize} {genSize}]\n");
        WriteAscii(ms, $"/Index {sb}\n");
        // /Prev chains to the original cross-reference section, which may itself be a table or a
        // stream.
        WriteAscii(ms, $"/Prev {doc.StartXrefOffset}\n");

        var rootRef = doc.Trailer.Get("Root");
        if (rootRef != null) WriteAscii(ms, "/Root " + rootRef.ToPdfString() + "\n");

        var infoRef = doc.Trailer.Get("Info");
        if (infoRef != null) WriteAscii(ms, "/Info " + infoRef.ToPdfString() + "\n");

        var idArr = doc.Trailer.Get("ID");
        if (idArr != null) WriteAscii(ms, "/ID " + idArr.ToPdfString() + "\n");

        var encRef = doc.Trailer.Get("Encrypt");
        if (encRef != null && doc.IsEncrypted)
            WriteAscii(ms, "/Encrypt " + encRef.ToPdfString() + "\n");

        WriteAscii(ms, $"/Length {compressed.Length}\n");
        WriteAscii(ms, "/Filter /FlateDecode\n");
        WriteAscii(ms, ">>\n");

        WriteAscii(ms, "stream\n");
        ms.Write(compressed, 0, compressed.Length);
        WriteAscii(ms, "\nendstream\n");
        WriteAscii(ms, "endobj\n");

        // startxref points at the xref stream object itself, not at a table keyword.
        WriteAscii(ms, "startxref\n");
        WriteAscii(ms, $"{xrefOffset}\n");
        WriteAscii(ms, "%%EOF\n");
    }

    /// <summary>
    /// Returns how many bytes a non-negative value needs in big-endian form, from 1 up to 5. Zero
    /// and negative values get 1.
    /// </summary>
    private static int BytesNeeded(long value)
    {
        if (value <= 0xFF) return 1;
        if (value <= 0xFFFF) return 2;
        if (value <= 0xFFFFFF) return 3;
        if (value <= 0xFFFFFFFFu) return 4;
        return 5;
    }

    /// <summary>
    /// Writes the low byteCount bytes of value, most significant first, and advances pos. For
    /// example, 0x012345 in 3 bytes becomes 01 23 45. Higher bytes that do not fit are dropped.
    /// </summary>
    private static void WriteFieldBE(byte[] data, ref int pos, long value, int byteCount)
    {
        for (int i = byteCount - 1; i >= 0; i--)
            data[pos++] = (byte)((value >> (i * 8)) & 0xFF);
    }

    /// <summary>
    /// Rebuilds the whole file instead of appending. Objects are emitted in object-number order,
    /// edited streams are replaced, objects stored inside containers are unpacked into plain
    /// objects, and everything else is copied byte for byte. One complete classic xref table
    /// follows, with no /Prev.
    /// </summary>
    public static byte[] WriteFull(PdfDocument doc, List<StreamModification> modifications)
    {
        if (modifications.Count == 0)
            return doc.RawData;

        // If two edits name the same stream number, the later one in the list wins. Page-level
        // edits are processed after all existing objects, so their new numbers can be picked above
        // everything written.
        var streamModMap = new Dictionary<int, StreamModification>();
        var pageModList = new List<StreamModification>();
        foreach (var mod in modifications)
        {
            if (mod.ContentStreamRef != null)
                streamModMap[mod.ContentStreamRef.ObjNum] = mod;
            else if (mod.PageDictRef != null)
                pageModList.Add(mod);
        }

        using var ms = new MemoryStream();

        WriteAscii(ms, "%PDF-" + doc.Version + "\n");
        // This fixed six-byte line, ending in a line feed, follows the version header.
        ms.Write(new byte[] { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A }, 0, 6);

        var objectOffsets = new Dictionary<int, (long offset, int gen)>();

        // Only in-use entries with positive numbers are rewritten. Free entries and object 0 are
        // left to the xref writer, which marks missing numbers as free.
        var objRecords = new List<PdfCrossRefEntry>();
        foreach (var kvp in doc.XrefTable)
        {
            if (kvp.Value.InUse && kvp.Key > 0)
                objRecords.Add(kvp.Value);
        }
        objRecords.Sort((a, b) => a.ObjNum.CompareTo(b.ObjNum));

        // Containers whose members are listed individually are not copied themselves. Their
        // members are written out one by one instead, so the container is no longer needed.
        var packedObjNums = new HashSet<int>();
        foreach (var rec in objRecords)
        {
            if (rec.ContainerObjNum > 0)
                packedObjNums.Add(rec.ContainerObjNum);
        }

        foreach (var rec in objRecords)
        {
            int objNum = rec.ObjNum;
            if (packedObjNums.Contains(objNum))
                continue;

            // An edited stream is written fresh in the original object's place, with the same
            // dictionary filtering used in the incremental writers.
            if (streamModMap.TryGetValue(objNum, out var mod))
            {
                byte[] compressedData;
                bool storedRaw;
                if (mod.IsRawStream) { compressedData = mod.NewStreamData; storedRaw = true; }
                else { compressedData = FlateCodec.Compress(mod.NewStreamData); storedRaw = false; }

                long offset = ms.Position;
                objectOffsets[objNum] = (offset, rec.GenNum);

                WriteAscii(ms, $"{objNum} {rec.GenNum} obj\n");
                WriteAscii(ms, "<<");

                if (mod.OriginalStreamDict != null)
                {
                    foreach (var entry in mod.OriginalStreamDict.Entries)
                    {
                        if (entry.Key == "Length" || entry.Key == "DL") continue;
                        if (!storedRaw && (entry.Key == "Filter" || entry.Key == "DecodeParms")) continue;
                        WriteAscii(ms, "/" + entry.Key + " " + entry.Value.ToPdfString());
                    }
                }

                WriteAscii(ms, $"/Length {compressedData.Length}");
                if (!storedRaw) WriteAscii(ms, " /Filter /FlateDecode");
                WriteAscii(ms, ">>\n");
                WriteAscii(ms, "stream\n");
                ms.Write(compressedData, 0, compressedData.Length);
                WriteAscii(ms, "\nendstream\n");
                WriteAscii(ms, "endobj\n");
            }
            else if (rec.ContainerObjNum > 0)
            {
                // Objects inside a container are resolved through the document and reserialized as
                // standalone objects with generation 0.
                var resolved = doc.ResolveObject(new PdfRef(objNum, 0));
                if (resolved != null)
                {
                    long offset = ms.Position;
                    objectOffsets[objNum] = (offset, 0);

                    WriteAscii(ms, $"{objNum} 0 obj\n");
                    WriteAscii(ms, resolved.ToPdfString());
                    WriteAscii(ms, "\nendobj\n");
                }
            }
            else
            {
                // Only offsets strictly inside the original data are copied. Entries with offset 0
                // or past the end get no xref line here and show up as free in the final table.
                if (rec.Offset > 0 && rec.Offset < doc.RawData.Length)
                {
                    long offset = ms.Position;
                    objectOffsets[objNum] = (offset, rec.GenNum);

                    int srcStart = (int)rec.Offset;
                    // This copies the object from its header through "endobj". When no "endobj" is
                    // found, the copy runs to the end of the original data.
                    int srcEnd = FindEndObj(doc.RawData, srcStart);
                    ms.Write(doc.RawData, srcStart, srcEnd - srcStart);

                    // A line feed is added when needed, so the next object header starts on a new
                    // line.
                    if (srcEnd > srcStart && doc.RawData[srcEnd - 1] != 0x0A)
                        WriteAscii(ms, "\n");
                }
            }
        }

        // Page-level edits get numbers above everything written so far. For example, if objects up
        // to 12 were written, two page edits create streams 13 and 14.
        int nextObjNum = 0;
        foreach (var kvp in objectOffsets)
            if (kvp.Key > nextObjNum) nextObjNum = kvp.Key;
        nextObjNum++;

        foreach (var mod in pageModList)
        {
            byte[] compressedData = mod.IsRawStream
                ? mod.NewStreamData
                : FlateCodec.Compress(mod.NewStreamData);

            int newStreamObjNum = nextObjNum++;
            long streamOffset = ms.Position;
            objectOffsets[newStreamObjNum] = (streamOffset, 0);

            WriteAscii(ms, $"{newStreamObjNum} 0 obj\n");
            WriteAscii(ms, "<<");
            WriteAscii(ms, $"/Length {compressedData.Length}");
            if (!mod.IsRawStream) WriteAscii(ms, " /Filter /FlateDecode");
            WriteAscii(ms, ">>\n");
            WriteAscii(ms, "stream\n");
            ms.Write(compressedData, 0, compressedData.Length);
            WriteAscii(ms, "\nendstream\n");
            WriteAscii(ms, "endobj\n");

            int origObjNum = mod.PageDictRef.ObjNum;
            long pageOffset = ms.Position;
            // The page dictionary was probably copied earlier in the loop. Overwriting its entry
            // here points the xref at this later copy, and the earlier bytes stay in the file
            // unreferenced.
            objectOffsets[origObjNum] = (pageOffset, mod.PageDictRef.GenNum);

            WriteAscii(ms, $"{origObjNum} {mod.PageDictRef.GenNum} obj\n");
            WriteAscii(ms, "<<\n");
            if (mod.OriginalPageDict != null)
            {
                foreach (var entry in mod.OriginalPageDict.Entries)
                {
                    if (entry.Key == "Contents") continue;
                    WriteAscii(ms, $"/{entry.Key} {entry.Value.ToPdfString()}\n");
                }
            }
            WriteAscii(ms, $"/Contents {newStreamObjNum} 0 R\n");
            WriteAscii(ms, ">>\n");
            WriteAscii(ms, "endobj\n");
        }

        long xrefOffset = ms.Position;

        // The xref table must start at xrefOffset, which is captured just before the call. The
        // returned maximum object number sets /Size.
        int maxObjNum = WriteCompleteClassicXref(ms, objectOffsets);

        WriteAscii(ms, "trailer\n");
        WriteAscii(ms, "<<\n");
        // A complete table has no earlier section, so the trailer carries /Size = highest number +
        // 1 and no /Prev.
        WriteAscii(ms, $"/Size {maxObjNum + 1}\n");

        var rootRefFull = doc.Trailer.Get("Root");
        if (rootRefFull != null)
            WriteAscii(ms, "/Root " + rootRefFull.ToPdfString() + "\n");

        var infoRefFull = doc.Trailer.Get("Info");
        if (infoRefFull != null)
            WriteAscii(ms, "/Info " + infoRefFull.ToPdfString() + "\n");

        var idArrFull = doc.Trailer.Get("ID");
        if (idArrFull != null)
            WriteAscii(ms, "/ID " + idArrFull.ToPdfString() + "\n");

        var encRefFull = doc.Trailer.Get("Encrypt");
        if (encRefFull != null && doc.IsEncrypted)
            WriteAscii(ms, "/Encrypt " + encRefFull.ToPdfString() + "\n");

        WriteAscii(ms, ">>\n");
        WriteAscii(ms, "startxref\n");
        WriteAscii(ms, $"{xrefOffset}\n");
        WriteAscii(ms, "%%EOF\n");

        return ms.ToArray();
    }

    /// <summary>
    /// Serializes a replacement object's body, without the "obj"/"endobj" wrapper that callers
    /// write themselves. Stream data is written uncompressed as given, and /Length is recomputed
    /// from it, so the dictionary's other entries must already describe those bytes.
    /// </summary>
    private static void WriteObjectModBody(MemoryStream ms, PdfObj newObject)
    {
        if (newObject is PdfStream stream)
        {
            byte[] data = stream.RawData ?? Array.Empty<byte>();
            var dict = new PdfDict();
            foreach (var kvp in stream.Dict.Entries)
                if (kvp.Key != "Length") dict.Set(kvp.Key, kvp.Value);
            dict.Set("Length", new PdfInt(data.Length));
            WriteAscii(ms, dict.ToPdfString());
            WriteAscii(ms, "\nstream\n");
            ms.Write(data, 0, data.Length);
            WriteAscii(ms, "\nendstream\n");
        }
        else
        {
            WriteAscii(ms, newObject.ToPdfString());
            WriteAscii(ms, "\n");
        }
    }

    /// <summary>
    /// Full rewrite with whole-object replacements. For each existing number, a stream edit takes
    /// priority over an object modification, which takes priority over unpacking a contained object
    /// or copying the original bytes. Object modifications with numbers not in the table are
    /// appended afterwards.
    /// </summary>
    public static byte[] WriteFullWithObjectMods(PdfDocument doc,
        List<StreamModification> modifications, List<ObjectModification> objectMods)
    {
        if ((modifications == null || modifications.Count == 0) &&
            (objectMods == null || objectMods.Count == 0))
            return doc.RawData;

        var streamModMap = new Dictionary<int, StreamModification>();
        var pageModList = new List<StreamModification>();
        if (modifications != null)
            foreach (var mod in modifications)
            {
                if (mod.ContentStreamRef != null) streamModMap[mod.ContentStreamRef.ObjNum] = mod;
                else if (mod.PageDictRef != null) pageModList.Add(mod);
            }

        // A later modification of the same number replaces an earlier one.
        var objModMap = new Dictionary<int, ObjectModification>();
        if (objectMods != null)
            foreach (var om in objectMods)
                objModMap[om.ObjNum] = om;

        using var ms = new MemoryStream();

        WriteAscii(ms, "%PDF-" + doc.Version + "\n");
        ms.Write(new byte[] { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A }, 0, 6);

        var objectOffsets = new Dictionary<int, (long offset, int gen)>();

        var objRecords = new List<PdfCrossRefEntry>();
        foreach (var kvp in doc.XrefTable)
        {
            if (kvp.Value.InUse && kvp.Key > 0)
                objRecords.Add(kvp.Value);
        }
        objRecords.Sort((a, b) => a.ObjNum.CompareTo(b.ObjNum));

        var packedObjNums = new HashSet<int>();
        foreach (var rec in objRecords)
        {
            if (rec.ContainerObjNum > 0)
                packedObjNums.Add(rec.ContainerObjNum);
        }

        foreach (var rec in objRecords)
        {
            int objNum = rec.ObjNum;
            if (packedObjNums.Contains(objNum))
                continue;

            if (streamModMap.TryGetValue(objNum, out var mod))
            {
                byte[] compressedData;
                bool storedRaw;
                if (mod.IsRawStream) { compressedData = mod.NewStreamData; storedRaw = true; }
                else { compressedData = FlateCodec.Compress(mod.NewStreamData); storedRaw = false; }

                long offset = ms.Position;
                objectOffsets[objNum] = (offset, rec.GenNum);

                WriteAscii(ms, $"{objNum} {rec.GenNum} obj\n");
                WriteAscii(ms, "<<");
                if (mod.OriginalStreamDict != null)
                    foreach (var entry in mod.OriginalStreamDict.Entries)
                    {
                        if (entry.Key == "Length" || entry.Key == "DL") continue;
                        if (!storedRaw && (entry.Key == "Filter" || entry.Key == "DecodeParms")) continue;
                        WriteAscii(ms, "/" + entry.Key + " " + entry.Value.ToPdfString());
                    }
                WriteAscii(ms, $"/Length {compressedData.Length}");
                if (!storedRaw) WriteAscii(ms, " /Filter /FlateDecode");
                WriteAscii(ms, ">>\n");
                WriteAscii(ms, "stream\n");
                ms.Write(compressedData, 0, compressedData.Length);
                WriteAscii(ms, "\nendstream\nendobj\n");
            }
            else if (objModMap.TryGetValue(objNum, out var om))
            {
                // The replacement keeps the table's generation number, not the modification's own
                // GenNum.
                long offset = ms.Position;
                objectOffsets[objNum] = (offset, rec.GenNum);
                WriteAscii(ms, $"{objNum} {rec.GenNum} obj\n");
                WriteObjectModBody(ms, om.NewObject);
                WriteAscii(ms, "endobj\n");
            }
            else if (rec.ContainerObjNum > 0)
            {
                var resolved = doc.ResolveObject(new PdfRef(objNum, 0));
                if (resolved != null)
                {
                    long offset = ms.Position;
                    objectOffsets[objNum] = (offset, 0);
                    WriteAscii(ms, $"{objNum} 0 obj\n");
                    WriteAscii(ms, resolved.ToPdfString());
                    WriteAscii(ms, "\nendobj\n");
                }
            }
            else
            {
                if (rec.Offset > 0 && rec.Offset < doc.RawData.Length)
                {
                    long offset = ms.Position;
                    objectOffsets[objNum] = (offset, rec.GenNum);
                    int srcStart = (int)rec.Offset;
                    int srcEnd = FindEndObj(doc.RawData, srcStart);
                    ms.Write(doc.RawData, srcStart, srcEnd - srcStart);
                    if (srcEnd > srcStart && doc.RawData[srcEnd - 1] != 0x0A)
                        WriteAscii(ms, "\n");
                }
            }
        }

        if (objectMods != null)
        {
            foreach (var om in objectMods)
            {
                // This step writes only modifications whose numbers were not emitted in the main
                // loop, so each number is written once here. It uses the modification's own
                // generation.
                if (!objectOffsets.ContainsKey(om.ObjNum))
                {
                    long offset = ms.Position;
                    objectOffsets[om.ObjNum] = (offset, om.GenNum);
                    WriteAscii(ms, $"{om.ObjNum} {om.GenNum} obj\n");
                    WriteObjectModBody(ms, om.NewObject);
                    WriteAscii(ms, "endobj\n");
                }
            }
        }

        // Page-edit streams are numbered above everything written, including the objects added
        // just above.
        int nextObjNum = 0;
        foreach (var kvp in objectOffsets)
            if (kvp.Key > nextObjNum) nextObjNum = kvp.Key;
        nextObjNum++;

        foreach (var mod in pageModList)
        {
            byte[] compressedData = mod.IsRawStream ? mod.NewStreamData : FlateCodec.Compress(mod.NewStreamData);
            int newStreamObjNum = nextObjNum++;
            long streamOffset = ms.Position;
            objectOffsets[newStreamObjNum] = (streamOffset, 0);

            WriteAscii(ms, $"{newStreamObjNum} 0 obj\n");
            WriteAscii(ms, $"<< /Length {compressedData.Length}");
            if (!mod.IsRawStream) WriteAscii(ms, " /Filter /FlateDecode");
            WriteAscii(ms, ">>\nstream\n");
            ms.Write(compressedData, 0, compressedData.Length);
            WriteAscii(ms, "\nendstream\nendobj\n");

            int origObjNum = mod.PageDictRef.ObjNum;
            long pageOffset = ms.Position;
            objectOffsets[origObjNum] = (pageOffset, mod.PageDictRef.GenNum);
            WriteAscii(ms, $"{origObjNum} {mod.PageDictRef.GenNum} obj\n<<\n");
            if (mod.OriginalPageDict != null)
                foreach (var entry in mod.OriginalPageDict.Entries)
                {
                    if (entry.Key == "Contents") continue;
                    WriteAscii(ms, $"/{entry.Key} {entry.Value.ToPdfString()}\n");
                }
            WriteAscii(ms, $"/Contents {newStreamObjNum} 0 R\n>>\nendobj\n");
        }

        long xrefOffset = ms.Position;
        int maxObjNum = WriteCompleteClassicXref(ms, objectOffsets);

        WriteAscii(ms, "trailer\n<<\n");
        WriteAscii(ms, $"/Size {maxObjNum + 1}\n");
        var rootRef = doc.Trailer.Get("Root"); if (rootRef != null) WriteAscii(ms, "/Root " + rootRef.ToPdfString() + "\n");
        var infoRef = doc.Trailer.Get("Info"); if (infoRef != null) WriteAscii(ms, "/Info " + infoRef.ToPdfString() + "\n");
        var idArr = doc.Trailer.Get("ID"); if (idArr != null) WriteAscii(ms, "/ID " + idArr.ToPdfString() + "\n");
        var encRef = doc.Trailer.Get("Encrypt"); if (encRef != null && doc.IsEncrypted) WriteAscii(ms, "/Encrypt " + encRef.ToPdfString() + "\n");
        WriteAscii(ms, $">>\nstartxref\n{xrefOffset}\n%%EOF\n");

        return ms.ToArray();
    }

    /// <summary>
    /// Writes one complete classic xref table covering every recorded object plus the free head
    /// entry 0, and returns the highest object number.
    /// </summary>
    private static int WriteCompleteClassicXref(MemoryStream ms, Dictionary<int, (long offset, int gen)> objectOffsets)
    {
        int maxObjNum = 0;
        foreach (var key in objectOffsets.Keys)
        {
            if (key > maxObjNum) maxObjNum = key;
        }

        WriteAscii(ms, "xref\n");

        // When more than 100000 numbers below the maximum are unused, one dense subsection would
        // be mostly free lines. In that case the table lists only the used numbers and 0, grouped
        // into consecutive runs. For example, keys {1, 2, 500000} give subsections "0 3" and
        // "500000 1".
        if ((long)maxObjNum + 1 - objectOffsets.Count > 100000)
        {
            var sortedNums = new List<int>(objectOffsets.Keys);
            // Entry 0 is always included as the free-list head.
            if (!objectOffsets.ContainsKey(0)) sortedNums.Add(0);
            sortedNums.Sort();

            int sp = 0;
            while (sp < sortedNums.Count)
            {
                int end = sp;
                while (end + 1 < sortedNums.Count && sortedNums[end + 1] == sortedNums[end] + 1)
                    end++;
                int count = end - sp + 1;

                WriteAscii(ms, $"{sortedNums[sp]} {count}\n");
                for (int j = sp; j <= end; j++)
                {
                    // Object 0, or any gap inside a run, is written as a free entry with
                    // generation 65535.
                    if (sortedNums[j] == 0 || !objectOffsets.TryGetValue(sortedNums[j], out var e))
                        WriteAscii(ms, "0000000000 65535 f \n");
                    else
                        WriteAscii(ms, string.Format("{0:D10} {1:D5} n \n", e.offset, e.gen));
                }
                sp = end + 1;
            }
        }
        else
        {
            // Dense form: one subsection from 0 to maxObjNum, where each number without a recorded
            // offset gets a free line.
            WriteAscii(ms, $"0 {maxObjNum + 1}\n");
            WriteAscii(ms, "0000000000 65535 f \n");
            for (int i = 1; i <= maxObjNum; i++)
            {
                if (objectOffsets.TryGetValue(i, out var entry))
                {
                    string line = string.Format("{0:D10} {1:D5} n \n", entry.offset, entry.gen);
                    WriteAscii(ms, line);
                }
                else
                {
                    WriteAscii(ms, "0000000000 65535 f \n");
                }
            }
        }
        return maxObjNum;
    }

    /// <summary>
    /// Finds the end of the object starting at start, returning the index just past "endobj", or
    /// data.Length when none is found. If "stream" appears before the first "endobj", the search
    /// resumes after "endstream", so "endobj" bytes inside binary stream data are not mistaken for
    /// the end.
    /// </summary>
    private static int FindEndObj(byte[] data, int start)
    {
        int searchPos = start;

        int streamPos = FindKeyword(data, searchPos, "stream");
        int endobjPos = FindKeyword(data, searchPos, "endobj");

        if (streamPos >= 0 && (endobjPos < 0 || streamPos < endobjPos))
        {
            int endstreamPos = FindKeyword(data, streamPos, "endstream");
            if (endstreamPos >= 0)
                searchPos = endstreamPos + "endstream".Length;
        }

        int pos = FindKeyword(data, searchPos, "endobj");
        if (pos >= 0)
            return pos + "endobj".Length;

        return data.Length;
    }

    /// <summary>
    /// Plain byte-by-byte search that returns the first index at or after start where keyword
    /// matches, or -1. A start past the last possible match position also gives -1.
    /// </summary>
    private static int FindKeyword(byte[] data, int start, string keyword)
    {
        byte[] kw = Encoding.ASCII.GetBytes(keyword);
        for (int i = start; i + kw.Length <= data.Length; i++)
        {
            bool found = true;
            for (int j = 0; j < kw.Length; j++)
            {
                if (data[i + j] != kw[j]) { found = false; break; }
            }
            if (found) return i;
        }
        return -1;
    }

    /// <summary>
    /// Each character becomes exactly one byte, its low 8 bits, so characters up to U+00FF map
    /// one-to-one and the stream position grows by text.Length. Every recorded offset depends on
    /// this.
    /// </summary>
    private static void WriteAscii(MemoryStream ms, string text)
    {
        byte[] bytes = new byte[text.Length];
        for (int i = 0; i < text.Length; i++)
            bytes[i] = (byte)(text[i] & 0xFF);
        ms.Write(bytes, 0, bytes.Length);
    }
}
