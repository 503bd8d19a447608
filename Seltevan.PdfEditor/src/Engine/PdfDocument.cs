/*
 * Loads a PDF from a byte array into a lazily resolved object model. Parse reads the header
 * version, then finds the last startxref offset. It walks the chain of classic xref tables and
 * xref streams into XrefTable, checks the trailer for encryption and optionally decrypts. It then
 * repairs shifted object numbers and walks the page tree into Pages. Objects are parsed on demand
 * by number through ResolveObject and cached in _objectCache, with compressed objects read out of
 * object streams. The public helpers rely on XrefTable, Trailer and Pages having been filled by
 * Parse.
 */
using System.Globalization;
using System.IO.Compression;
namespace Seltevan.PdfEditor.Engine
{
    internal class PdfDocument
    {
        public byte[] RawData { get; }
        public int PageCount => Pages.Count;
        public string Version { get; private set; } = "1.0";
        public PdfDict Trailer { get; private set; } = new();
        public Dictionary<int, PdfCrossRefEntry> XrefTable { get; } = new();
        public List<PdfPage> Pages { get; } = new();
        /// <summary>
        /// Keyed by object number only, ignoring generation, so one parsed object serves every
        /// reference with that number; TryRepairXref clears it after renumbering entries.
        /// </summary>
        private readonly Dictionary<int, PdfObj> _objectCache = new();
        /// <summary>
        /// Object numbers of content streams referenced more than once across pages, built by
        /// IsPageContentStreamShared; the page count recorded next to it decides when it is
        /// rebuilt, and -1 means it has never been built.
        /// </summary>
        private HashSet<int> _sharedPageContentObjs;
        private int _sharedPageContentPageCount = -1;
        public bool IsEncrypted { get; internal set; }
        public long StartXrefOffset { get; private set; }
        public bool UsesXrefStreams { get; private set; }
        private PdfDocument(byte[] data) { RawData = data; }
        /// <summary>
        /// With no password an encrypted file stops after the encryption check, so IsEncrypted is
        /// true and Pages stays empty.
        /// </summary>
        public static PdfDocument Load(byte[] data)
        {
            var doc = new PdfDocument(data);
            doc.Parse(null);
            return doc;
        }
        public static PdfDocument Load(byte[] data, string password)
        {
            var doc = new PdfDocument(data);
            doc.Parse(password);
            return doc;
        }
        /// <summary>
        /// CheckEncryption must follow ParseXrefChain because the trailer it inspects is set while
        /// reading the xref sections; repair and page collection run only when the file is
        /// unencrypted or PdfDecryptor.TryDecrypt succeeds.
        /// </summary>
        private void Parse(string password)
        {
            ParseVersion();
            long xrefOffset = FindStartXref();
            StartXrefOffset = xrefOffset;
            ParseXrefChain(xrefOffset);
            CheckEncryption();
            if (IsEncrypted)
            {
                if (password == null || !PdfDecryptor.TryDecrypt(this, password))
                {
                    return;
                }
            }
            TryRepairXref();
            BuildPageTree();
        }
        /// <summary>
        /// Compares each in-use, uncompressed entry's declared number with the "N G obj" header
        /// actually found at its offset, and renumbers the table only when every checked entry
        /// disagrees.
        /// </summary>
        private void TryRepairXref()
        {
            var mismatches = new List<(int declared, int actual, long offset, int gen)>();
            int checked_ = 0;
            foreach (var entry in XrefTable.Values)
            {
                // Compressed entries are skipped because their Offset is not a file position, and
                // offsets outside the data cannot be tokenized.
                if (!entry.InUse || entry.ContainerObjNum > 0) continue;
                if (entry.Offset <= 0 || entry.Offset >= RawData.Length) continue;
                try
                {
                    var tok = new PdfTokenizer(RawData, (int)entry.Offset);
                    var t1 = tok.NextToken();
                    // The generation token is consumed without being checked; only the number and
                    // the obj keyword matter here.
                    tok.NextToken();
                    var t3 = tok.PeekToken();
                    if (t1.Type != PdfTokenType.Integer) continue;
                    if (t3.Type != PdfTokenType.Keyword || t3.Value != "obj") continue;
                    int actualObjNum = int.Parse(t1.Value, CultureInfo.InvariantCulture);
                    // Only entries whose header parsed as "integer integer obj" are counted;
                    // entries that throw during tokenizing are skipped and not counted.
                    checked_++;
                    if (actualObjNum != entry.ObjNum)
                    {
                        mismatches.Add((entry.ObjNum, actualObjNum, entry.Offset, entry.GenNum));
                    }
                }
                catch
                {
                }
            }
            // All-or-nothing rule: with 3 entries checked and 3 mismatched the table is rebuilt,
            // but with 3 checked and 2 mismatched it is left untouched, and with no mismatches it
            // is left untouched as well.
            if (mismatches.Count == 0 || mismatches.Count != checked_) return;
            // The rebuilt table keeps every free entry and adds one in-use entry per mismatch,
            // keyed by the number found at the offset. Entries in object streams and entries with
            // out-of-range offsets are not carried over.
            var mergedMap = new Dictionary<int, PdfCrossRefEntry>();
            foreach (var kvp in XrefTable)
            {
                if (!kvp.Value.InUse)
                    mergedMap[kvp.Key] = kvp.Value;
            }
            foreach (var m in mismatches)
            {
                int actualObjNum = m.actual;
                long offset = m.offset;
                int gen = m.gen;
                mergedMap[actualObjNum] = new PdfCrossRefEntry
                {
                    ObjNum = actualObjNum,
                    Offset = offset,
                    GenNum = gen,
                    InUse = true
                };
            }
            XrefTable.Clear();
            foreach (var kvp in mergedMap)
            {
                XrefTable[kvp.Key] = kvp.Value;
            }
            // Drops any objects cached under the old numbering so later lookups parse again
            // through the new table.
            _objectCache.Clear();
        }
        private void ParseVersion()
        {
            // Only the first 20 bytes are searched; when "%PDF-" is absent, Version keeps its
            // default "1.0".
            string header = System.Text.Encoding.ASCII.GetString(RawData, 0, Math.Min(20, RawData.Length));
            int idx = header.IndexOf("%PDF-", StringComparison.Ordinal);
            if (idx >= 0)
            {
                int end = idx + 5;
                while (end < header.Length && header[end] != '\r' && header[end] != '\n') end++;
                Version = header.Substring(idx + 5, end - idx - 5);
            }
        }
        /// <summary>
        /// Scans backwards through the last 1024 bytes for "startxref" and returns the integer that
        /// follows the match nearest the end; a match not followed by an integer is passed over.
        /// </summary>
        private long FindStartXref()
        {
            var tok = new PdfTokenizer(RawData);
            byte[] keyword = System.Text.Encoding.ASCII.GetBytes("startxref");
            // For a 5000-byte file the start positions tried run from 4991 down to 3976; a file
            // shorter than the keyword runs no iterations and throws.
            int searchStart = Math.Max(0, RawData.Length - 1024);
            for (int i = RawData.Length - keyword.Length; i >= searchStart; i--)
            {
                bool match = true;
                for (int j = 0; j < keyword.Length; j++)
                {
                    if (RawData[i + j] != keyword[j]) { match = false; break; }
                }
                if (match)
                {
                    tok.Position = i + keyword.Length;
                    var t = tok.NextToken();
                    if (t.Type == PdfTokenType.Integer)
                    {
                        return long.Parse(t.Value, CultureInfo.InvariantCulture);
                    }
                }
            }
            throw new InvalidOperationException("Cannot find startxref in PDF");
        }
        /// <summary>
        /// Follows Prev links from the newest section to older ones. Both section parsers only add
        /// object numbers not yet present, so entries from newer sections take precedence.
        /// </summary>
        private void ParseXrefChain(long offset)
        {
            var visited = new HashSet<long>();
            long current = offset;
            // A Prev value of -1 from the section parsers ends the walk, and the visited set stops
            // loops where Prev points back to an offset already read.
            while (current >= 0 && !visited.Contains(current))
            {
                visited.Add(current);
                var tok = new PdfTokenizer(RawData, (int)current);
                tok.SkipWhitespaceAndComments();
                var peek = tok.PeekToken();
                long prev = -1;
                // A section starting with the xref keyword is a classic table, while one starting
                // with an integer is taken as the "N G obj" header of an xref stream; anything
                // else ends the chain.
                if (peek.Type == PdfTokenType.Keyword && peek.Value == "xref")
                {
                    prev = ParseClassicXref(tok);
                }
                else if (peek.Type == PdfTokenType.Integer)
                {
                    // UsesXrefStreams is set here only when the newest section is a stream;
                    // ParseClassicXref also sets it when a trailer has XRefStm.
                    if (visited.Count == 1)
                        UsesXrefStreams = true;
                    prev = ParseXrefStream(tok);
                }
                else
                {
                    break;
                }
                current = prev;
            }
        }
        /// <summary>
        /// Expects the tokenizer just before the xref keyword. It reads subsections of "start
        /// count" followed by count triples of offset, generation and n/f marker, then the trailer
        /// dictionary, and returns its Prev offset or -1.
        /// </summary>
        private long ParseClassicXref(PdfTokenizer tokenizer)
        {
            tokenizer.NextToken();
            var entries = new List<PdfCrossRefEntry>();
            while (true)
            {
                tokenizer.SkipWhitespaceAndComments();
                var peek = tokenizer.PeekToken();
                // Without the parentheses && still binds first, so the loop ends on the trailer
                // keyword or on end of input.
                if (peek.Type == PdfTokenType.Keyword && peek.Value == "trailer" || peek.Type == PdfTokenType.Eof)
                    break;
                var startToken = tokenizer.NextToken();
                if (startToken.Type != PdfTokenType.Integer) break;
                var countToken = tokenizer.NextToken();
                if (countToken.Type != PdfTokenType.Integer) break;
                if (!int.TryParse(startToken.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int startNum)) break;
                if (!int.TryParse(countToken.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int count)) break;
                for (int i = 0; i < count; i++)
                {
                    // Each entry consumes three tokens even when it is skipped for non-integer
                    // fields, which keeps the following entries aligned.
                    var offsetToken = tokenizer.NextToken();
                    if (offsetToken.Type == PdfTokenType.Eof) break;
                    var genToken = tokenizer.NextToken();
                    var typeToken = tokenizer.NextToken();
                    if (offsetToken.Type == PdfTokenType.Integer && genToken.Type == PdfTokenType.Integer)
                    {
                        entries.Add(new PdfCrossRefEntry
                        {
                            ObjNum = startNum + i,
                            Offset = long.Parse(offsetToken.Value, CultureInfo.InvariantCulture),
                            GenNum = int.Parse(genToken.Value, CultureInfo.InvariantCulture),
                            InUse = typeToken.Value == "n"
                        });
                    }
                }
            }
            long prev = -1;
            var trailerKeyword = tokenizer.NextToken();
            if (trailerKeyword.Type == PdfTokenType.Keyword && trailerKeyword.Value == "trailer")
            {
                var parser = new PdfParser(tokenizer);
                if (parser.ParseObject() is PdfDict trailerDict)
                {
                    // Only the first trailer read, which belongs to the newest section, becomes
                    // Trailer; trailers of older sections still supply XRefStm and Prev.
                    if (Trailer.Entries.Count == 0)
                        Trailer = trailerDict;
                    // A hybrid file points from the classic trailer to an xref stream. Parsing it
                    // before this table's own entries are added lets the stream's entries win for
                    // duplicate numbers, and any failure while reading it is ignored.
                    if (trailerDict.Get("XRefStm") is PdfInt xrefStmPtr
                        && xrefStmPtr.Value >= 0 && xrefStmPtr.Value < RawData.Length)
                    {
                        UsesXrefStreams = true;
                        try
                        {
                            var xrefStmTok = new PdfTokenizer(RawData, (int)xrefStmPtr.Value);
                            xrefStmTok.SkipWhitespaceAndComments();
                            ParseXrefStream(xrefStmTok);
                        }
                        catch
                        {
                        }
                    }
                    var prevObj = trailerDict.Get("Prev");
                    if (prevObj is PdfInt pv) prev = pv.Value;
                }
            }
            // Numbers already present, from newer sections or from the XRefStm stream above, are
            // kept rather than overwritten.
            foreach (var e in entries)
            {
                if (!XrefTable.ContainsKey(e.ObjNum))
                    XrefTable[e.ObjNum] = e;
            }
            return prev;
        }
        /// <summary>
        /// The three skipped tokens are the stream object's "N G obj" header. A body that is not a
        /// stream throws, and ParseXrefChain does not catch this, so Load fails.
        /// </summary>
        private long ParseXrefStream(PdfTokenizer tokenizer)
        {
            var parser = new PdfParser(tokenizer);
            tokenizer.NextToken();
            tokenizer.NextToken();
            tokenizer.NextToken();
            if (parser.ParseIndirectObjectBody() is not PdfStream stream)
                throw new InvalidOperationException("Expected xref stream");
            var dict = stream.Dict;
            // When the stream is the first section read, its dictionary entries are copied into a
            // new Trailer, since an xref stream has no separate trailer.
            if (Trailer.Entries.Count == 0)
            {
                Trailer = new PdfDict();
                foreach (var kvp in dict.Entries)
                    Trailer.Set(kvp.Key, kvp.Value);
            }
            long prev = -1;
            if (dict.Get("Prev") is PdfInt prevInt)
                prev = prevInt.Value;
            // W gives the byte widths of the type, second and third fields of each entry.
            // Non-integer, negative or missing widths abandon this section's entries but still
            // return Prev.
            var w = dict.GetArray("W");
            if (w == null || w.Count < 3) return prev;
            if (w[0] is not PdfInt wInt1 || w[1] is not PdfInt wInt2 || w[2] is not PdfInt wInt3)
                return prev;
            if (wInt1.Value < 0 || wInt1.Value > int.MaxValue
                || wInt2.Value < 0 || wInt2.Value > int.MaxValue
                || wInt3.Value < 0 || wInt3.Value > int.MaxValue)
                return prev;
            int w1 = (int)wInt1.Value;
            int w2 = (int)wInt2.Value;
            int w3 = (int)wInt3.Value;
            // Summed as long so three large widths cannot overflow. An all-zero W is rejected
            // because no entry would consume any bytes.
            long entrySize = (long)w1 + w2 + w3;
            if (entrySize <= 0) return prev;
            var indexArr = dict.GetArray("Index");
            var objRanges = new List<(int start, int count)>();
            // Index is read in start/count pairs, and a trailing odd item or a pair with
            // non-integer members is ignored; without Index one range covers objects 0 to Size-1.
            if (indexArr != null)
            {
                for (int i = 0; i + 1 < indexArr.Count; i += 2)
                {
                    if (indexArr[i] is not PdfInt sInt || indexArr[i + 1] is not PdfInt cInt)
                        continue;
                    int s = (int)sInt.Value;
                    int c = (int)cInt.Value;
                    objRanges.Add((s, c));
                }
            }
            else
            {
                long size = dict.GetInt("Size") ?? 0;
                objRanges.Add((0, (int)size));
            }
            var data = stream.GetDecodedData();
            int pos = 0;
            // pos runs on across ranges, so the entries of consecutive ranges are packed back to
            // back in the decoded data; reading stops once fewer bytes remain than one entry
            // needs.
            foreach (var (startNum, count) in objRanges)
            {
                if (pos + entrySize > data.Length) break;
                for (int i = 0; i < count; i++)
                {
                    if (pos + entrySize > data.Length) break;
                    // A zero-width type field defaults to 1, meaning an uncompressed object. With
                    // W [1 2 1] the bytes 01 00 0F 00 give type 1, offset 15 and generation 0.
                    long type = ReadXrefField(data, pos, w1, 1);
                    pos += w1;
                    long field2 = ReadXrefField(data, pos, w2, 0);
                    pos += w2;
                    long field3 = ReadXrefField(data, pos, w3, 0);
                    pos += w3;
                    int objNum = startNum + i;
                    if (!XrefTable.ContainsKey(objNum))
                    {
                        // Type 0 is a free entry, type 1 an object at a file offset, and type 2 an
                        // object stored inside the object stream numbered field2 at index field3.
                        // Other types add nothing.
                        if (type == 0)
                        {
                            XrefTable[objNum] = new PdfCrossRefEntry
                            {
                                ObjNum = objNum,
                                Offset = 0,
                                GenNum = (int)field3,
                                InUse = false
                            };
                        }
                        else if (type == 1)
                        {
                            XrefTable[objNum] = new PdfCrossRefEntry
                            {
                                ObjNum = objNum,
                                Offset = field2,
                                GenNum = (int)field3,
                                InUse = true
                            };
                        }
                        else if (type == 2)
                        {
                            XrefTable[objNum] = new PdfCrossRefEntry
                            {
                                ObjNum = objNum,
                                Offset = 0,
                                GenNum = 0,
                                InUse = true,
                                ContainerObjNum = (int)field2,
                                IndexWithinContainer = (int)field3
                            };
                        }
                    }
                }
            }
            return prev;
        }
        /// <summary>
        /// Reads a big-endian unsigned field, so width 2 over the bytes 01 02 gives 258; width 0
        /// returns defaultValue without reading.
        /// </summary>
        private static long ReadXrefField(byte[] data, int offset, int width, long defaultValue)
        {
            if (width == 0) return defaultValue;
            long val = 0;
            for (int i = 0; i < width; i++)
                val = (val << 8) | data[offset + i];
            return val;
        }
        /// <summary>
        /// Only the presence of an Encrypt entry in the trailer is checked; its contents are left
        /// to PdfDecryptor.
        /// </summary>
        private void CheckEncryption()
        {
            var encDict = Trailer.Get("Encrypt");
            IsEncrypted = encDict != null;
        }
        /// <summary>
        /// Tries, in order, an indirect Pages tree under the catalog, then a direct Pages
        /// dictionary, then the catalog itself as a page tree node, and last the catalog as a
        /// single page. When none applies, Pages stays empty.
        /// </summary>
        private void BuildPageTree()
        {
            var catalogRef = Trailer.GetRef("Root");
            if (catalogRef == null) return;
            var catalog = ResolveObject(catalogRef) as PdfDict;
            if (catalog == null) return;
            var pagesRef = catalog.GetRef("Pages");
            if (pagesRef != null)
            {
                var pagesDict = ResolveObject(pagesRef) as PdfDict;
                if (pagesDict != null)
                {
                    CollectPages(pagesDict, pagesRef, 0);
                    return;
                }
            }
            var pagesDirect = catalog.GetDict("Pages");
            if (pagesDirect != null)
            {
                CollectPages(pagesDirect, null, 0);
                return;
            }
            string type = catalog.GetName("Type");
            // The catalog is used as a tree node only when it has no Pages key at all, so a Pages
            // entry that failed to resolve above does not fall through here.
            if (type == "Pages" || catalog.Get("Kids") != null)
            {
                if (catalog.Get("Pages") == null)
                {
                    CollectPages(catalog, catalogRef, 0);
                    return;
                }
            }
            // && binds before ||, so this accepts a dictionary typed Page, or one that has both
            // MediaBox and Contents.
            if (type == "Page" || catalog.Get("MediaBox") != null && catalog.Get("Contents") != null)
            {
                CollectPages(catalog, catalogRef, 0);
            }
        }
        /// <summary>
        /// Looks up key on the page and then up its Parent chain, returning the first value found
        /// with references resolved, or null. The visited set and the 64-step limit stop cyclic or
        /// overly deep parent links.
        /// </summary>
        public PdfObj GetInheritedAttribute(PdfDict pageDict, string key)
        {
            if (pageDict == null) return null;
            var visited = new HashSet<PdfDict>();
            var current = pageDict;
            int depth = 0;
            while (current != null && depth++ < 64 && visited.Add(current))
            {
                var val = current.Get(key);
                if (val != null)
                    return ResolveIfRef(val);
                var parentObj = ResolveIfRef(current.Get("Parent"));
                current = parentObj as PdfDict;
            }
            return null;
        }
        /// <summary>
        /// Walks the page tree depth first, so pages are numbered in document order starting at 1.
        /// Any node whose Type is not Page is treated as an intermediate node with Kids, and
        /// nesting beyond 50 levels is skipped.
        /// </summary>
        private void CollectPages(PdfDict node, PdfRef nodeRef, int depth)
        {
            if (depth > 50) return;
            string type = node.GetName("Type");
            if (type == "Page")
            {
                var page = new PdfPage
                {
                    PageNumber = Pages.Count + 1,
                    PageRef = nodeRef ?? new PdfRef(0, 0),
                    PageDict = node
                };
                var mediaBox = GetInheritedAttribute(node, "MediaBox") as PdfArray;
                if (mediaBox != null && mediaBox.Count >= 4)
                {
                    // Size is the width and height of the inherited MediaBox, so [0 0 612 792]
                    // gives 612 by 792; without a four-element MediaBox, Width and Height keep
                    // their defaults.
                    page.Width = GetNumber(mediaBox[2]) - GetNumber(mediaBox[0]);
                    page.Height = GetNumber(mediaBox[3]) - GetNumber(mediaBox[1]);
                }
                Pages.Add(page);
            }
            else
            {
                var kids = node.GetArray("Kids");
                if (kids == null)
                {
                    // Kids may itself be an indirect reference to an array.
                    var kidsRef = node.GetRef("Kids");
                    if (kidsRef != null)
                        kids = ResolveObject(kidsRef) as PdfArray;
                }
                if (kids == null) return;
                // Kid items that are neither references nor dictionaries are ignored.
                foreach (var kid in kids.Items)
                {
                    if (kid is PdfRef kidRef)
                    {
                        var kidDict = ResolveObject(kidRef) as PdfDict;
                        if (kidDict != null)
                            CollectPages(kidDict, kidRef, depth + 1);
                    }
                    else if (kid is PdfDict kidDict)
                    {
                        CollectPages(kidDict, null, depth + 1);
                    }
                }
            }
        }
        /// <summary>
        /// Returns the object for a number from the cache, from an object stream, or by parsing at
        /// its xref offset. It returns null for unknown numbers, free entries, bad offsets, a
        /// missing obj keyword or any parse exception.
        /// </summary>
        public PdfObj ResolveObject(PdfRef reference)
        {
            if (_objectCache.TryGetValue(reference.ObjNum, out var cached))
                return cached;
            if (!XrefTable.TryGetValue(reference.ObjNum, out var entry))
                return null;
            if (!entry.InUse) return null;
            if (entry.ContainerObjNum > 0)
            {
                var compressed = ResolveCompressedObject(entry);
                // A failed lookup in an object stream is not cached, so it is retried on the next
                // call.
                if (compressed != null)
                    _objectCache[reference.ObjNum] = compressed;
                return compressed;
            }
            if (entry.Offset <= 0 || entry.Offset >= RawData.Length) return null;
            var tokenizer = new PdfTokenizer(RawData, (int)entry.Offset);
            var parser = new PdfParser(tokenizer);
            try
            {
                var num = tokenizer.NextToken();
                var gen = tokenizer.NextToken();
                var objKeyword = tokenizer.NextToken();
                if (objKeyword.Type != PdfTokenType.Keyword || objKeyword.Value != "obj")
                    return null;
                var obj = parser.ParseIndirectObjectBody();
                // Cached before the Length reference below is resolved, so a Length chain that
                // leads back to this number finds the cached object instead of recursing again.
                _objectCache[reference.ObjNum] = obj;
                // The stream gets this method as its resolver so that its own decoding can follow
                // indirect values.
                if (obj is PdfStream s) s.Resolver = ResolveObject;
                if (obj is PdfStream stream)
                {
                    // When Length is indirect and resolves to a positive size that differs from
                    // the bytes the parser took, the raw data is cut again from the file at
                    // DataOffset. For example, a Length of 120 against 118 parsed bytes yields 120
                    // bytes, provided they fit within the file.
                    var lenRef = stream.Dict.Get("Length") as PdfRef;
                    if (lenRef != null)
                    {
                        var lenObj = ResolveObject(lenRef);
                        int resolvedLength = 0;
                        if (lenObj is PdfInt li) resolvedLength = (int)li.Value;
                        else if (lenObj is PdfReal lr) resolvedLength = (int)lr.Value;
                        if (resolvedLength > 0 && resolvedLength != stream.RawData.Length
                            && stream.DataOffset > 0
                            && stream.DataOffset + resolvedLength <= RawData.Length)
                        {
                            var actualRaw = new byte[resolvedLength];
                            Array.Copy(RawData, stream.DataOffset, actualRaw, 0, resolvedLength);
                            stream.RawData = actualRaw;
                        }
                    }
                }
                // If the header at the offset declares a different positive number, the object is
                // also cached under that number.
                if (num.Type == PdfTokenType.Integer)
                {
                    int actualNum = int.Parse(num.Value, CultureInfo.InvariantCulture);
                    if (actualNum != reference.ObjNum && actualNum > 0)
                    {
                        _objectCache[actualNum] = obj;
                    }
                }
                return obj;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Loads the containing object stream from the cache or from its file offset, then reads N
        /// pairs of object number and relative offset from the start of its decoded data. The
        /// target is chosen by IndexWithinContainer alone; the numbers in the pairs are not
        /// compared with the requested one.
        /// </summary>
        private PdfObj ResolveCompressedObject(PdfCrossRefEntry entry)
        {
            try
            {
                if (!XrefTable.TryGetValue(entry.ContainerObjNum, out var containerEntry))
                    return null;
                PdfStream objStream;
                if (_objectCache.TryGetValue(entry.ContainerObjNum, out var cachedContainer))
                {
                    // A cached container that is not a stream yields null here and the lookup
                    // returns null.
                    objStream = cachedContainer as PdfStream;
                }
                else
                {
                    // The container is parsed only from a direct file offset, so an object stream
                    // stored inside another object stream is not found.
                    if (containerEntry.Offset <= 0 || containerEntry.Offset >= RawData.Length)
                        return null;
                    var tokenizer = new PdfTokenizer(RawData, (int)containerEntry.Offset);
                    var parser = new PdfParser(tokenizer);
                    tokenizer.NextToken();
                    tokenizer.NextToken();
                    tokenizer.NextToken();
                    objStream = parser.ParseIndirectObjectBody() as PdfStream;
                    if (objStream != null)
                    {
                        objStream.Resolver = ResolveObject;
                        _objectCache[entry.ContainerObjNum] = objStream;
                    }
                }
                if (objStream == null)
                    return null;
                long first = objStream.Dict.GetInt("First") ?? 0;
                long n = objStream.Dict.GetInt("N") ?? 0;
                var headerTokenizer = new PdfTokenizer(objStream.GetDecodedData());
                var offsets = new List<(int objNum, int offset)>();
                for (int i = 0; i < n; i++)
                {
                    var numTok = headerTokenizer.NextToken();
                    if (numTok.Type == PdfTokenType.Eof) break;
                    var offTok = headerTokenizer.NextToken();
                    if (offTok.Type == PdfTokenType.Eof) break;
                    if (numTok.Type == PdfTokenType.Integer && offTok.Type == PdfTokenType.Integer)
                    {
                        offsets.Add((
                            int.Parse(numTok.Value, CultureInfo.InvariantCulture),
                            int.Parse(offTok.Value, CultureInfo.InvariantCulture)
                        ));
                    }
                }
                if (entry.IndexWithinContainer >= offsets.Count) return null;
                // Offsets in the header are relative to First, so with First 40 and a pair offset
                // of 25 the object is parsed at position 65 of the decoded data.
                int objStreamOffset = (int)first + offsets[entry.IndexWithinContainer].offset;
                headerTokenizer.Position = objStreamOffset;
                var objParser = new PdfParser(headerTokenizer);
                return objParser.ParseObject();
            }
            catch { return null; }
        }
        public PdfObj ResolveIfRef(PdfObj obj)
        {
            if (obj is PdfRef r) return ResolveObject(r);
            return obj;
        }
        /// <summary>
        /// A single content stream is returned decoded. For an array, each decoded stream is
        /// followed by a newline so tokens at the end of one part and the start of the next stay
        /// separate. Non-stream array items are skipped, and a missing or other-typed Contents
        /// gives an empty array.
        /// </summary>
        public byte[] GetPageContentStreamData(PdfPage page)
        {
            var contents = page.PageDict.Get("Contents");
            if (contents == null)
                return Array.Empty<byte>();
            contents = ResolveIfRef(contents);
            if (contents is PdfStream stream)
                return stream.GetDecodedData();
            if (contents is PdfArray arr)
            {
                var allData = new List<byte>();
                foreach (var item in arr.Items)
                {
                    var resolved = ResolveIfRef(item);
                    if (resolved is PdfStream s)
                    {
                        allData.AddRange(s.GetDecodedData());
                        allData.Add((byte)'\n');
                    }
                }
                return allData.ToArray();
            }
            return Array.Empty<byte>();
        }
        /// <summary>
        /// Returns null when Contents is an array of streams, not only when it is missing.
        /// </summary>
        public PdfStream GetPageContentStream(PdfPage page)
        {
            var contents = page.PageDict.Get("Contents");
            if (contents == null) return null;
            contents = ResolveIfRef(contents);
            return contents as PdfStream;
        }
        /// <summary>
        /// Returns the reference only when Contents is an indirect reference to a stream that no
        /// other page also uses; direct, array-valued or shared contents give null.
        /// </summary>
        public PdfRef GetPageContentStreamRef(PdfPage page)
        {
            var contents = page.PageDict.Get("Contents");
            if (contents == null) return null;
            if (contents is PdfRef r)
            {
                if (ResolveObject(r) is PdfStream)
                {
                    if (IsPageContentStreamShared(r.ObjNum))
                        return null;
                    return r;
                }
                return null;
            }
            return null;
        }
        /// <summary>
        /// Counts, over all pages, how often each content object number is referenced, and reports
        /// whether objNum is referenced more than once. For example, two pages with Contents 12 0 R
        /// give a count of 2, so 12 is shared.
        /// </summary>
        public bool IsPageContentStreamShared(int objNum)
        {
            // The set is recomputed only when the page count differs from the one recorded at the
            // last build.
            if (_sharedPageContentObjs == null || _sharedPageContentPageCount != Pages.Count)
            {
                var counts = new Dictionary<int, int>();
                foreach (var page in Pages)
                {
                    if (page?.PageDict == null) continue;
                    var contents = page.PageDict.Get("Contents");
                    if (contents is PdfRef r)
                    {
                        PdfObj resolved = null;
                        try { resolved = ResolveObject(r); } catch { }
                        // An indirect Contents that resolves to an array counts the array's
                        // elements rather than the array's own number; a failed resolution counts
                        // the reference itself.
                        if (resolved is PdfArray resolvedArr)
                        {
                            CountRefs(resolvedArr, counts);
                        }
                        else
                        {
                            Count(r.ObjNum, counts);
                        }
                    }
                    else if (contents is PdfArray arr)
                    {
                        CountRefs(arr, counts);
                    }
                }
                _sharedPageContentObjs = new HashSet<int>();
                foreach (var kvp in counts)
                {
                    if (kvp.Value > 1)
                        _sharedPageContentObjs.Add(kvp.Key);
                }
                _sharedPageContentPageCount = Pages.Count;
            }
            return _sharedPageContentObjs.Contains(objNum);
        }
        private static void CountRefs(PdfArray arr, Dictionary<int, int> counts)
        {
            foreach (var item in arr.Items)
            {
                if (item is PdfRef itemRef) Count(itemRef.ObjNum, counts);
            }
        }
        private static void Count(int objNum, Dictionary<int, int> counts)
        {
            // When objNum is absent, TryGetValue leaves c at 0, so the first occurrence stores 1.
            counts.TryGetValue(objNum, out var c);
            counts[objNum] = c + 1;
        }
        public PdfDict GetCatalogDict()
        {
            var rootRef = Trailer.GetRef("Root");
            return rootRef != null ? ResolveObject(rootRef) as PdfDict : null;
        }
        /// <summary>
        /// Info may be an indirect reference or a dictionary placed directly in the trailer; an
        /// unresolvable reference gives null.
        /// </summary>
        public PdfDict GetInfoDict()
        {
            var infoRef = Trailer.GetRef("Info");
            if (infoRef == null)
            {
                return Trailer.GetDict("Info");
            }
            return ResolveObject(infoRef) as PdfDict;
        }
        /// <summary>
        /// info must not be null. Only string values are decoded; names, numbers and other types
        /// give null.
        /// </summary>
        public string GetInfoString(PdfDict info, string key)
        {
            var val = info.Get(key);
            if (val is PdfStr s) return s.DecodeText();
            return null;
        }
        public DateTime? GetInfoDate(PdfDict info, string key)
        {
            var s = GetInfoString(info, key);
            if (s == null) return null;
            return ParsePdfDate(s);
        }
        /// <summary>
        /// Reads the fixed-width fields YYYYMMDDHHmmSS after an optional "D:" prefix. Fields past
        /// the end of the string default to month 1, day 1 and time 0, and any time-zone suffix is
        /// ignored. The result is marked UTC without any offset adjustment, and out-of-range or
        /// non-numeric fields give null.
        /// </summary>
        private static DateTime? ParsePdfDate(string s)
        {
            if (s.StartsWith("D:", StringComparison.Ordinal)) s = s.Substring(2);
            if (s.Length < 4) return null;
            try
            {
                int year = int.Parse(s.Substring(0, 4), CultureInfo.InvariantCulture);
                int month = s.Length >= 6 ? int.Parse(s.Substring(4, 2), CultureInfo.InvariantCulture) : 1;
                int day = s.Length >= 8 ? int.Parse(s.Substring(6, 2), CultureInfo.InvariantCulture) : 1;
                int hour = s.Length >= 10 ? int.Parse(s.Substring(8, 2), CultureInfo.InvariantCulture) : 0;
                int min = s.Length >= 12 ? int.Parse(s.Substring(10, 2), CultureInfo.InvariantCulture) : 0;
                int sec = s.Length >= 14 ? int.Parse(s.Substring(12, 2), CultureInfo.InvariantCulture) : 0;
                return new DateTime(year, month, day, hour, min, sec, DateTimeKind.Utc);
            }
            catch { return null; }
        }
        /// <summary>
        /// Resources is looked up with inheritance from parent nodes, and the Font entry may be
        /// indirect. Each font's BaseFont name is listed, or its resource key when BaseFont is
        /// missing; entries that do not resolve to a dictionary are skipped, and repeated names are
        /// not removed.
        /// </summary>
        public List<string> GetFontsUsed(PdfPage page)
        {
            var fonts = new List<string>();
            var resources = GetInheritedAttribute(page.PageDict, "Resources") as PdfDict;
            if (resources == null) return fonts;
            var fontDict = ResolveIfRef(resources.Get("Font")) as PdfDict;
            if (fontDict == null) return fonts;
            foreach (var kvp in fontDict.Entries)
            {
                var fd = ResolveIfRef(kvp.Value) as PdfDict;
                if (fd != null)
                {
                    string baseFont = fd.GetName("BaseFont");
                    if (baseFont != null)
                    {
                        fonts.Add(baseFont);
                    }
                    else
                    {
                        fonts.Add(kvp.Key);
                    }
                }
            }
            return fonts;
        }
        /// <summary>
        /// Non-numeric values, including null, count as 0, which feeds the MediaBox arithmetic
        /// above.
        /// </summary>
        private static double GetNumber(PdfObj obj)
        {
            if (obj is PdfInt i) return i.Value;
            if (obj is PdfReal r) return r.Value;
            return 0;
        }
    }
}
