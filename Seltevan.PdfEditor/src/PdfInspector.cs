using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Seltevan.PdfEditor.Engine;

namespace Seltevan.PdfEditor
{
    /// <summary>
    /// Read-only inspection of a PDF file — page count, title,
    /// fonts used, encryption flags — without touching the file
    /// any further.
    /// </summary>
    public static class PdfInspector
    {
        /// <summary>
        /// Inspects the PDF at <paramref name="path"/>.
        /// Throws <see cref="ArgumentNullException"/> if <paramref name="path"/> is null
        /// or empty. Throws <see cref="FileNotFoundException"/> if the file
        /// does not exist (from <see cref="File.ReadAllBytes"/>).
        /// </summary>
        public static PdfDocumentInfo Inspect(string path)
        {
            // An empty path is rejected with ArgumentNullException as well, not ArgumentException.
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            byte[] data = File.ReadAllBytes(path);
            return InspectCore(data);
        }

        /// <summary>
        /// Inspects the PDF available on <paramref name="stream"/>.
        /// Throws <see cref="ArgumentNullException"/> if
        /// <paramref name="stream"/> is null.
        /// </summary>
        public static PdfDocumentInfo Inspect(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            byte[] data;
            using (var ms = new MemoryStream())
            {
                // Copies from the stream's current position to its end; the caller's stream is not
                // rewound or disposed here.
                stream.CopyTo(ms);
                data = ms.ToArray();
            }
            return InspectCore(data);
        }

        /// <summary>
        /// Returns just the page count for a PDF — cheaper than
        /// <see cref="Inspect(string)"/> when the caller only needs
        /// this one number.
        /// </summary>
        /// <remarks>
        /// Still parses the whole trailer/xref and document catalog
        /// (this library has no incremental "page count only" parse
        /// path), but skips all per-page content-stream work that
        /// <see cref="Inspect(string)"/> does on top of counting —
        /// font enumeration, <see cref="TextReplacer.ExtractPageText"/>
        /// per page.
        /// </remarks>
        /// <exception cref="ArgumentNullException"> if
        /// <paramref name="path"/> is null or empty.</exception>
        public static int GetPageCount(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            return GetPageCount(File.ReadAllBytes(path));
        }

        /// <summary>
        /// <see cref="GetPageCount(string)"/> overload that reads the
        /// PDF from a stream.
        /// </summary>
        /// <exception cref="ArgumentNullException"> if
        /// <paramref name="stream"/> is null.</exception>
        public static int GetPageCount(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            byte[] data;
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                data = ms.ToArray();
            }
            return GetPageCount(data);
        }

        /// <summary>
        /// <see cref="GetPageCount(string)"/> overload over an in-memory
        /// PDF.
        /// </summary>
        /// <exception cref="ArgumentNullException"> if
        /// <paramref name="data"/> is null.</exception>
        public static int GetPageCount(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            // The whole file is parsed here even though only the count is wanted; a load failure
            // propagates to the caller rather than being turned into 0.
            var doc = PdfDocument.Load(data);

            // Fast path: the loaded document already holds the page count.
            if (doc.PageCount > 0 || !doc.IsEncrypted)
                return doc.PageCount;

            // Encrypted fallback: read the root page-tree node's /Count key
            // directly; structure-only, never touches a stream body.
            try
            {
                // Walks Root to /Pages to /Count by hand, resolving each indirect reference,
                // because the loaded page list can be empty for an encrypted file.
                PdfDict catalog = doc.GetCatalogDict();
                PdfDict pagesDict = catalog == null ? null :
                    doc.ResolveIfRef(catalog.Get("Pages")) as PdfDict;
                long? count = pagesDict == null ? null : pagesDict.GetInt("Count");
                // /Count is a long in the file; anything not positive or larger than int.MaxValue
                // is reported as 0 rather than truncated, so a /Count of 5000000000 yields 0.
                return count != null && count.Value > 0 && count.Value <= int.MaxValue
                    ? (int)count.Value : 0;
            }
            catch
            {
                // Any failure in the fallback walk means "count unknown" and is reported as 0,
                // never thrown.
                return 0;
            }
        }

        /// <summary>Async wrapper around <see cref="GetPageCount(string)"/>.</summary>
        public static Task<int> GetPageCountAsync(string path, CancellationToken cancellationToken = default)
        {
            // The token only stops the work from starting; once GetPageCount is running it is not
            // observed, so cancellation mid-parse has no effect.
            return Task.Run(() => GetPageCount(path), cancellationToken);
        }

        /// <summary>Async wrapper around <see cref="GetPageCount(Stream)"/>.</summary>
        public static Task<int> GetPageCountAsync(Stream stream, CancellationToken cancellationToken = default)
        {
            // The stream is read on a pool thread, so the caller must not touch or dispose it
            // until the task completes.
            return Task.Run(() => GetPageCount(stream), cancellationToken);
        }

        /// <summary>Async wrapper around <see cref="Inspect(string)"/>.</summary>
        public static Task<PdfDocumentInfo> InspectAsync(string path, CancellationToken cancellationToken = default)
        {
            // Same cancellation rule as the other wrappers: the token is checked only before the
            // delegate starts.
            return Task.Run(() => Inspect(path), cancellationToken);
        }

        /// <summary>Async wrapper around <see cref="Inspect(Stream)"/>.</summary>
        public static Task<PdfDocumentInfo> InspectAsync(Stream stream, CancellationToken cancellationToken = default)
        {
            return Task.Run(() => Inspect(stream), cancellationToken);
        }

        /// <summary>
        /// Classifies each page of a PDF as digital, scanned, already-OCR'd, or
        /// image-only-outlined, from content already in hand — no rendering and
        /// no OCR engine involved. Pages of an encrypted document are reported
        /// as <see cref="PageContentKind.Empty"/>.
        /// </summary>
        /// <param name="pdfPath">Path to the PDF file.</param>
        /// <returns>One <see cref="PageContentInfo"/> per page, in order.</returns>
        /// <exception cref="System.ArgumentNullException">
        /// (<paramref name="pdfPath"/>) is null or empty.
        /// </exception>
        /// <exception cref="System.IO.IOException">
        /// (from <see cref="File.ReadAllBytes"/>) <paramref name="pdfPath"/>
        /// can't be read.
        /// </exception>
        /// <exception cref="System.IO.InvalidDataException">
        /// The file's structure can't be parsed (checked up front, before any
        /// per-page work).
        /// </exception>
        public static IReadOnlyList<PageContentInfo> AnalyzePages(string pdfPath)
        {
            if (string.IsNullOrEmpty(pdfPath))
                throw new ArgumentNullException(nameof(pdfPath));

            // The whole file is read into memory before parsing; the parser works on a byte array,
            // not a stream.
            return AnalyzePagesCore(File.ReadAllBytes(pdfPath));
        }

        /// <summary>
        /// <see cref="AnalyzePages(string)"/> overload that reads the PDF from a
        /// stream instead of a file path.
        /// </summary>
        /// <exception cref="System.ArgumentNullException">
        /// <paramref name="pdfStream"/> is null.
        /// </exception>
        public static IReadOnlyList<PageContentInfo> AnalyzePages(Stream pdfStream)
        {
            if (pdfStream == null)
                throw new ArgumentNullException(nameof(pdfStream));

            byte[] data;
            using (var ms = new MemoryStream())
            {
                pdfStream.CopyTo(ms);
                data = ms.ToArray();
            }
            return AnalyzePagesCore(data);
        }

        /// <summary>
        /// Classifies a whole document by rolling up
        /// <see cref="AnalyzePages(string)"/>'s per-page classification:
        /// uniform across pages maps directly; any disagreement is
        /// <see cref="DocumentContentKind.Mixed"/>.
        /// </summary>
        /// <param name="pdfPath">Path to the PDF file.</param>
        /// <returns>
        /// <see cref="DocumentContentKind.Empty"/> for a zero-page document;
        /// <see cref="DocumentContentKind.Mixed"/> when pages don't all agree;
        /// otherwise the one distinct non-mixed page classification
        /// <see cref="PageContentKind.Digital"/> → <see cref="DocumentContentKind.Digital"/>,
        /// <see cref="PageContentKind.Scanned"/> → <see cref="DocumentContentKind.Scanned"/>,
        /// <see cref="PageContentKind.AlreadyOcrd"/> → <see cref="DocumentContentKind.AlreadyOcrd"/>,
        /// <see cref="PageContentKind.Outlined"/> → <see cref="DocumentContentKind.Outlined"/>,
        /// <see cref="PageContentKind.Empty"/> → <see cref="DocumentContentKind.Empty"/>.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">
        /// (<paramref name="pdfPath"/>) is null or empty.
        /// </exception>
        /// <exception cref="System.IO.IOException">
        /// (from <see cref="File.ReadAllBytes"/>) <paramref name="pdfPath"/>
        /// can't be read.
        /// </exception>
        /// <exception cref="System.IO.InvalidDataException">
        /// The file's structure can't be parsed (checked up front, before any
        /// per-page work).
        /// </exception>
        public static DocumentContentKind ClassifyDocument(string pdfPath)
        {
            return RollUp(AnalyzePages(pdfPath));
        }

        // Minimum glyph-like path count for the outlined rule to even consider
        // a page — keeps a small number of shapes (a logo, a rule line, a
        // couple of small symbols) from ever reading as outlined glyphs.
        internal const int OutlinedMinGlyphPaths = 40;

        // Higher bar for the outlined rule on a page with substantial image
        // coverage, so ordinary vector art layered with an image is not
        // misread as outlined glyphs.
        internal const int OutlinedMinGlyphPathsOverImage = 200;

        private static IReadOnlyList<PageContentInfo> AnalyzePagesCore(byte[] data)
        {
            var doc = PdfDocument.Load(data);
            var results = new List<PageContentInfo>();

            // Content streams of an encrypted document are not analysed here, so every page is
            // reported Empty with all measurements left at their defaults.
            if (doc.IsEncrypted)
            {
                foreach (PdfPage page in doc.Pages)
                {
                    results.Add(new PageContentInfo
                    {
                        PageNumber = page.PageNumber,
                        Kind = PageContentKind.Empty
                    });
                }
                return results;
            }

            foreach (PdfPage page in doc.Pages)
            {
                // A failure in one page's analysis is not caught, so it aborts the whole call
                // instead of skipping that page.
                PageAnalysis a = PageContentAnalyzer.Analyze(doc, page);
                results.Add(new PageContentInfo
                {
                    PageNumber = page.PageNumber,
                    TextCharCount = a.TextCharCount,
                    TextCoverageRatio = a.TextCoverageRatio,
                    ImageCoverageRatio = a.ImageCoverageRatio,
                    HasInvisibleTextLayer = a.HasInvisibleTextLayer,
                    GlyphLikePathCount = a.GlyphLikePathCount,
                    Kind = Classify(a)
                });
            }

            return results;
        }

        /// <summary>
        /// Order matters: each rule only sees pages rejected by the rules above it, so moving a
        /// rule changes results for pages that match several.
        /// </summary>
        private static PageContentKind Classify(PageAnalysis a)
        {
            // Outlined: glyphs drawn as filled paths instead of text ops. This
            // check must precede the OCR/scanned checks below, or such a page
            // would read as Scanned. Either the page is mostly free of images,
            // or its path count clears the higher over-image bar.
            if (a.GlyphLikePathCount >= OutlinedMinGlyphPaths
                && a.GlyphLikePathCount > 2 * a.TextCharCount
                && (a.ImageCoverageRatio < 0.4
                    || a.GlyphLikePathCount >= OutlinedMinGlyphPathsOverImage))
                return PageContentKind.Outlined;

            // Runs before the OCR and scan rules so a near-blank page with a tiny image and a few
            // stray characters is not reported as Scanned.
            if (a.TextCharCount < 10 && a.ImageCoverageRatio < 0.1)
                return PageContentKind.Empty;

            // An invisible text layer over a page-dominating image is an
            // existing OCR layer.
            if (a.HasInvisibleTextLayer && a.ImageCoverageRatio > 0.4)
                return PageContentKind.AlreadyOcrd;

            // A page covered more than 40% by an image with fewer than 50 characters and no
            // invisible text layer is taken as a scan still needing OCR.
            if (a.TextCharCount < 50 && a.ImageCoverageRatio > 0.4)
                return PageContentKind.Scanned;

            // Anything not caught above, including image-heavy pages with 50 or more characters,
            // counts as Digital.
            return PageContentKind.Digital;
        }

        private static DocumentContentKind RollUp(IReadOnlyList<PageContentInfo> pages)
        {
            // A zero-page list is Empty rather than Mixed because there is no first page to
            // compare against.
            if (pages.Count == 0)
                return DocumentContentKind.Empty;

            PageContentKind first = pages[0].Kind;
            foreach (PageContentInfo p in pages)
            {
                // One differing page is enough to make the whole document Mixed, including a
                // single Empty page among Digital ones.
                if (p.Kind != first)
                    return DocumentContentKind.Mixed;
            }

            switch (first)
            {
                case PageContentKind.Digital: return DocumentContentKind.Digital;
                case PageContentKind.Scanned: return DocumentContentKind.Scanned;
                case PageContentKind.AlreadyOcrd: return DocumentContentKind.AlreadyOcrd;
                case PageContentKind.Outlined: return DocumentContentKind.Outlined;
                // Reached for PageContentKind.Empty and for any kind added later without a
                // matching case here.
                default: return DocumentContentKind.Empty;
            }
        }

        /// <summary>
        /// Dumps what this library understands about a PDF's structure —
        /// filter chains, font subtypes, the encryption dictionary, and
        /// (when loading fails outright) the load error itself — so
        /// callers can diagnose a file this library rejects without
        /// reaching for an external tool like Ghostscript.
        /// </summary>
        public static PdfStructureDump DumpStructure(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            byte[] data = File.ReadAllBytes(path);
            PdfStructureDump dump = DumpStructureCore(data, null);
            dump.FileName = Path.GetFileName(path);
            dump.FileSizeBytes = data.Length;
            return dump;
        }

        /// <summary>
        /// <see cref="DumpStructure(string)"/> over raw bytes / a stream.
        /// Pass <paramref name="password"/> to load an encrypted file with
        /// that password.
        /// </summary>
        public static PdfStructureDump DumpStructure(byte[] data, string password = null)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            PdfStructureDump dump = DumpStructureCore(data, password);
            dump.FileSizeBytes = data.Length;
            return dump;
        }

        /// <summary>
        /// Stream overload of <see cref="DumpStructure(byte[], string)"/>.
        /// </summary>
        public static PdfStructureDump DumpStructure(Stream stream, string password = null)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            byte[] data;
            using (var ms = new MemoryStream()) { stream.CopyTo(ms); data = ms.ToArray(); }
            PdfStructureDump dump = DumpStructureCore(data, password);
            dump.FileSizeBytes = data.Length;
            return dump;
        }

        /// <summary>
        /// Async overload, for symmetry with <see cref="InspectAsync(string, CancellationToken)"/>.
        /// </summary>
        public static Task<PdfStructureDump> DumpStructureAsync(string path, CancellationToken cancellationToken = default)
        {
            return Task.Run(() => DumpStructure(path), cancellationToken);
        }

        /// <summary>
        /// Load failures are captured into LoadError rather than thrown so a rejected file still
        /// yields a dump; only failures after loading are handled per section.
        /// </summary>
        private static PdfStructureDump DumpStructureCore(byte[] data, string password)
        {
            var dump = new PdfStructureDump();

            PdfDocument doc;
            try
            {
                doc = password == null
                    ? PdfDocument.Load(data)
                    : PdfDocument.Load(data, password);
            }
            catch (Exception ex)
            {
                // Only type name and message are kept; the stack trace and inner exceptions are
                // dropped.
                dump.LoadError = ex.GetType().Name + ": " + ex.Message;
                return dump;
            }

            dump.Version = doc.Version;
            dump.PageCount = doc.PageCount;
            dump.IsEncrypted = doc.IsEncrypted;
            dump.UsesXrefStreams = doc.UsesXrefStreams;
            dump.XrefEntryCount = doc.XrefTable.Count;

            // Encryption details are read in their own try so a malformed /Encrypt dictionary adds
            // a note but does not stop the object walk below.
            if (doc.IsEncrypted)
            {
                try
                {
                    PdfEncryptionInfo info = PdfDecryptor.GetInfo(doc);
                    dump.EncryptionVersion = info.Version;
                    dump.EncryptionRevision = info.Revision;
                    dump.EncryptionKeyLengthBits = info.KeyLengthBits;
                    dump.EncryptionPermissionFlags = info.PermissionFlags;

                    PdfDict encDict = doc.ResolveIfRef(doc.Trailer.Get("Encrypt")) as PdfDict;
                    if (encDict != null)
                    {
                        dump.EncryptionFilterName = encDict.GetName("Filter");
                        dump.EncryptionSubFilter = encDict.GetName("SubFilter");
                        string stmF = encDict.GetName("StmF");
                        string strF = encDict.GetName("StrF");
                        string eff = encDict.GetName("EFF");
                        // Assigned only when present so an absent /StmF, /StrF or /EFF stays null
                        // and is omitted from ToString.
                        if (stmF != null) dump.EncryptionStmF = stmF;
                        if (strF != null) dump.EncryptionStrF = strF;
                        if (eff != null) dump.EncryptionEFF = eff;
                    }
                }
                catch (Exception ex)
                {
                    dump.Notes.Add("Failed to read encryption dict: " + ex.Message);
                }
            }

            try
            {
                PdfDict info = doc.GetInfoDict();
                // Producer and Creator are skipped for encrypted files because Info strings there
                // are still encrypted.
                if (info != null && !doc.IsEncrypted)
                {
                    dump.Producer = doc.GetInfoString(info, "Producer");
                    dump.Creator = doc.GetInfoString(info, "Creator");
                }
            }
            catch
            {
                // Informational only.
            }

            var filterCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            var unsupported = new List<UnsupportedStreamInfo>();
            var subtypeCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            var encodingCounts = new Dictionary<string, int>(StringComparer.Ordinal);

            int streamCount = 0, liveEntries = 0, unresolvable = 0;

            foreach (var kvp in doc.XrefTable)
            {
                PdfCrossRefEntry xe = kvp.Value;
                // Object 0 is the head of the free list and never a real object, so it is excluded
                // along with free entries.
                if (!xe.InUse || kvp.Key == 0) continue;
                liveEntries++;

                PdfObj obj;
                try
                {
                    obj = doc.ResolveObject(new PdfRef(kvp.Key, xe.GenNum));
                }
                catch (Exception ex)
                {
                    unresolvable++;
                    // Notes are capped at 50 additions here so a badly damaged file cannot flood
                    // the dump; unresolvable is still counted past the cap.
                    if (dump.Notes.Count < 50)
                        dump.Notes.Add($"obj {kvp.Key}: resolve failed — {ex.Message}");
                    continue;
                }
                if (obj == null) { unresolvable++; continue; }

                var stream = obj as PdfStream;
                if (stream != null)
                {
                    streamCount++;

                    List<string> chain = stream.GetFilterChain();
                    // The key joins filters in stream order, so "LZWDecode+FlateDecode" and
                    // "FlateDecode+LZWDecode" are counted separately.
                    string chainKey = chain.Count == 0 ? "(none)" : string.Join("+", chain.ToArray());
                    int cc;
                    if (filterCounts.TryGetValue(chainKey, out cc))
                        filterCounts[chainKey] = cc + 1;
                    else
                        filterCounts[chainKey] = 1;

                    // Decoding is only attempted on unencrypted files, since encrypted stream
                    // bodies would fail for reasons unrelated to their filters.
                    if (chain.Count > 0 && !doc.IsEncrypted)
                    {
                        try
                        {
                            // Decoded only to see whether it throws; the result is discarded.
                            stream.GetDecodedData();
                        }
                        catch (Exception ex)
                        {
                            // Only NotSupportedException and InvalidDataException are recorded;
                            // any other decode exception is swallowed without a trace.
                            if (ex is NotSupportedException || ex is InvalidDataException)
                            {
                                // The list is capped at 50 entries; later failing streams are
                                // dropped silently.
                                if (unsupported.Count < 50)
                                    unsupported.Add(new UnsupportedStreamInfo
                                    {
                                        ObjectNumber = kvp.Key,
                                        FilterChain = chainKey,
                                        SubType = stream.Dict.GetName("Subtype"),
                                        Length = stream.RawData.Length,
                                        Error = ex.GetType().Name + ": " + ex.Message
                                    });
                            }
                        }
                    }
                }

                // Not an else branch: a stream object is also tested for being a font dictionary,
                // depending on whether PdfStream derives from PdfDict.
                var dict = obj as PdfDict;
                if (dict != null && dict.GetName("Type") == "Font")
                {
                    string subtype = dict.GetName("Subtype") ?? "(unknown)";
                    int c;
                    if (subtypeCounts.TryGetValue(subtype, out c))
                        subtypeCounts[subtype] = c + 1;
                    else
                        subtypeCounts[subtype] = 1;

                    PdfObj encObj = dict.Get("Encoding");
                    string encKey;
                    var encName = encObj as PdfName;
                    if (encName != null) encKey = encName.Value;
                    else if (encObj is PdfDict) encKey = "(custom dict)";
                    else if (encObj is PdfRef) encKey = "(indirect)";
                    else encKey = "(none)";

                    int ec;
                    if (encodingCounts.TryGetValue(encKey, out ec))
                        encodingCounts[encKey] = ec + 1;
                    else
                        encodingCounts[encKey] = 1;
                }
            }

            dump.TotalObjects = liveEntries;
            dump.StreamObjectCount = streamCount;
            dump.UnresolvableObjects = unresolvable;

            foreach (KeyValuePair<string, int> kvp in filterCounts)
                dump.FilterChains[kvp.Key] = kvp.Value;
            foreach (KeyValuePair<string, int> kvp in subtypeCounts)
                dump.FontSubtypes[kvp.Key] = kvp.Value;
            foreach (KeyValuePair<string, int> kvp in encodingCounts)
                dump.FontEncodings[kvp.Key] = kvp.Value;
            dump.UnsupportedStreams = unsupported;

            // Best-effort catalog flags (AcroForm / embedded-files / portfolio)
            // — read-only, and only when the file isn't encrypted (same
            // constraint as producer/creator above).
            if (!doc.IsEncrypted)
            {
                try
                {
                    PdfDict catalog = doc.GetCatalogDict();
                    if (catalog != null)
                    {
                        PdfDict acroForm = doc.ResolveIfRef(catalog.Get("AcroForm")) as PdfDict;
                        if (acroForm != null)
                        {
                            dump.HasAcroForm = true;
                            long? sigFlags = acroForm.GetInt("SigFlags");
                            // Bit 1 (value 1) of /SigFlags is the signatures-exist flag; other
                            // bits are ignored.
                            if (sigFlags != null && (sigFlags.Value & 0x1) != 0)
                                dump.HasDigitalSignature = true;
                        }

                        PdfDict names = doc.ResolveIfRef(catalog.Get("Names")) as PdfDict;
                        if (names != null && names.Get("EmbeddedFiles") != null)
                            dump.HasEmbeddedFiles = true;

                        // Only presence of /Collection is checked; its contents are not inspected.
                        if (catalog.Get("Collection") != null)
                            dump.IsPortfolio = true;
                    }
                }
                catch
                {
                    // Informational only.
                }
            }

            return dump;
        }

        private static PdfDocumentInfo InspectCore(byte[] data)
        {
            // Unlike DumpStructure, a load failure here propagates to the caller.
            PdfDocument doc = PdfDocument.Load(data);

            var info = new PdfDocumentInfo
            {
                Version = doc.Version,
                PageCount = doc.PageCount,
                IsEncrypted = doc.IsEncrypted
            };

            // Info strings are read even when encrypted, unlike in DumpStructureCore, so they may
            // come back still encrypted.
            PdfDict infoDict = doc.GetInfoDict();
            if (infoDict != null)
            {
                info.Title = doc.GetInfoString(infoDict, "Title");
                info.Author = doc.GetInfoString(infoDict, "Author");
                info.Producer = doc.GetInfoString(infoDict, "Producer");
                info.Creator = doc.GetInfoString(infoDict, "Creator");
                info.CreationDate = doc.GetInfoDate(infoDict, "CreationDate");
                info.ModificationDate = doc.GetInfoDate(infoDict, "ModDate");
            }

            var fontSet = new HashSet<string>(StringComparer.Ordinal);

            // Encrypted documents leave Pages empty and FontsUsed empty; the page count above
            // still comes from the loaded document.
            if (!doc.IsEncrypted)
            {
                foreach (PdfPage page in doc.Pages)
                {
                    // A failure in font enumeration is not caught and aborts the whole Inspect
                    // call; only text extraction below is guarded.
                    List<string> fonts = doc.GetFontsUsed(page);
                    int charCount = 0;
                    try
                    {
                        charCount = TextReplacer.ExtractPageText(doc, page).Length;
                    }
                    catch
                    {
                        // Text extraction is informational; never fail an inspect call.
                    }

                    info.Pages.Add(new PdfPageInfo
                    {
                        PageNumber = page.PageNumber,
                        WidthInPoints = page.Width,
                        HeightInPoints = page.Height,
                        CharacterCount = charCount,
                        FontsUsed = fonts
                    });

                    foreach (string f in fonts)
                        fontSet.Add(f);
                }
            }

            // Built from a HashSet, so the document-level list has no duplicates but its order is
            // not defined.
            info.FontsUsed = new List<string>(fontSet);

            // AcroForm — read-only detection, no flattening.
            try
            {
                // Reaches the catalog through the trailer /Root reference; a missing /Root leaves
                // all form flags false.
                PdfRef rootRef = doc.Trailer.GetRef("Root");
                if (rootRef != null)
                {
                    PdfDict catalog = doc.ResolveObject(rootRef) as PdfDict;
                    if (catalog != null)
                    {
                        PdfObj acroObj = catalog.Get("AcroForm");
                        PdfDict acroForm = doc.ResolveIfRef(acroObj) as PdfDict;
                        if (acroForm != null)
                        {
                            info.HasFormFields = true;

                            PdfArray fields = doc.ResolveIfRef(acroForm.Get("Fields")) as PdfArray;
                            if (fields != null)
                                info.FormFieldCount = fields.Count;

                            long? sigFlags = acroForm.GetInt("SigFlags");
                            // The SigFlags bit is checked first; only when it is clear are the
                            // top-level /Fields entries scanned for a /FT /Sig field.
                            if (sigFlags != null && (sigFlags.Value & 0x1) != 0)
                            {
                                info.HasDigitalSignatures = true;
                            }
                            else if (fields != null)
                            {
                                // Only top-level fields are checked; /Kids children are not
                                // descended into, so a nested signature field is missed.
                                for (int i = 0; i < fields.Count; i++)
                                {
                                    PdfDict field = doc.ResolveIfRef(fields[i]) as PdfDict;
                                    if (field != null && field.GetName("FT") == "Sig")
                                    {
                                        info.HasDigitalSignatures = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // Information only — never fail an Inspect call over this.
            }

            return info;
        }
    }

    /// <summary>
    /// Document-level information returned by <see cref="PdfInspector.Inspect(string)"/>.
    /// </summary>
    public class PdfDocumentInfo
    {
        public int PageCount { get; set; }
        public string Version { get; set; } = string.Empty;
        public string Title { get; set; }
        public string Author { get; set; }
        public string Producer { get; set; }
        public string Creator { get; set; }
        public DateTime? CreationDate { get; set; }
        public DateTime? ModificationDate { get; set; }
        public bool IsEncrypted { get; set; }
        public List<string> FontsUsed { get; set; } = new List<string>();

        /// <summary>
        /// True when the document has an <c>/AcroForm</c> dictionary
        /// (i.e. it contains interactive form fields).
        /// </summary>
        public bool HasFormFields { get; set; }

        /// <summary>
        /// Number of entries in <c>/AcroForm /Fields</c>. Zero when
        /// <see cref="HasFormFields"/> is false, or when the dictionary
        /// exists but declares no fields.
        /// </summary>
        public int FormFieldCount { get; set; }

        /// <summary>
        /// True when the document appears to contain at least one digital
        /// signature — either via the <c>/AcroForm /SigFlags</c> signatures-
        /// exist bit (bit 1), or at least one <c>/FT /Sig</c> field in the
        /// form. This library never verifies or modifies signatures; this is
        /// detection only.
        /// </summary>
        public bool HasDigitalSignatures { get; set; }

        /// <summary>
        /// Per-page detail; empty for an encrypted document.
        /// </summary>
        public List<PdfPageInfo> Pages { get; set; } = new List<PdfPageInfo>();
    }

    /// <summary>
    /// Per-page information, including which fonts that page's own
    /// content stream references — see
    /// <see cref="PdfDocument.GetFontsUsed(PdfPage)"/>.
    /// </summary>
    public class PdfPageInfo
    {
        public int PageNumber { get; set; }
        public double WidthInPoints { get; set; }
        public double HeightInPoints { get; set; }

        /// <summary>
        /// Length, in characters, of all text extracted from this
        /// page's content stream — 0 when the text can't be
        /// extracted. Informational only.
        /// </summary>
        public int CharacterCount { get; set; }

        /// <summary>
        /// Distinct font names used on this page; empty for a page
        /// with no font resources.
        /// </summary>
        public List<string> FontsUsed { get; set; } = new List<string>();
    }

    /// <summary>
    /// Structural dump of a PDF file — what this library understands
    /// about its container/filter/encryption layers — returned by
    /// <see cref="PdfInspector.DumpStructure(string)"/>. Intended for
    /// diagnosing why a specific file fails (or round-trips) the way
    /// it does, without needing an external tool like Ghostscript.
    /// </summary>
    public class PdfStructureDump
    {
        /// <summary>File name only (no directory), when dumped via a path.</summary>
        public string FileName { get; set; }

        public long FileSizeBytes { get; set; }

        /// <summary>
        /// Set when loading itself failed outright; every field below
        /// is then left at its zero/empty default. Everything else on
        /// this class is populated only when this is null.
        /// </summary>
        public string LoadError { get; set; }

        /// <summary>"1.3", "1.7", "2.0", ... — from the file header.</summary>
        public string Version { get; set; } = string.Empty;

        public int PageCount { get; set; }
        public int TotalObjects { get; set; }
        public int StreamObjectCount { get; set; }
        public int XrefEntryCount { get; set; }
        public bool UsesXrefStreams { get; set; }

        /// <summary>Objects that failed to resolve.</summary>
        public int UnresolvableObjects { get; set; }

        public string Producer { get; set; }
        public string Creator { get; set; }

        /// <summary>
        /// Distinct filter chains seen across all streams, e.g.
        /// "FlateDecode" or "LZWDecode+FlateDecode", with how many
        /// streams use each. Helps pin down exactly which filter(s)
        /// a failing file's content stream went through.
        /// </summary>
        public Dictionary<string, int> FilterChains { get; set; }
            = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Distinct /Subtype seen on /Type /Font dictionaries, with
        /// counts — e.g. Type0 (CID fonts), TrueType, Type1.
        /// </summary>
        public Dictionary<string, int> FontSubtypes { get; set; }
            = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Distinct /Encoding shapes seen on /Type /Font dictionaries —
        /// a name (e.g. "WinAnsiEncoding", "Identity-H"), "(custom
        /// dict)" for an encoding dictionary with its own
        /// Differences, "(indirect)" for a reference, or "(none)".
        /// </summary>
        public Dictionary<string, int> FontEncodings { get; set; }
            = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Streams whose decode failed because their filter isn't
        /// supported or their data is invalid (at most 50 entries).
        /// </summary>
        public List<UnsupportedStreamInfo> UnsupportedStreams { get; set; }
            = new List<UnsupportedStreamInfo>();

        /// <summary>
        /// Diagnostic notes collected while dumping (e.g. objects that
        /// failed to resolve).
        /// </summary>
        public List<string> Notes { get; set; } = new List<string>();

        /// <summary>Whether the file declared encryption at all.</summary>
        public bool IsEncrypted { get; set; }

        public int EncryptionVersion { get; set; }
        public int EncryptionRevision { get; set; }
        public int EncryptionKeyLengthBits { get; set; }
        public int EncryptionPermissionFlags { get; set; }

        /// <summary>e.g. "/Filter" name on the encryption dict (usually "Standard").</summary>
        public string EncryptionFilterName { get; set; }

        /// <summary>e.g. "/SubFilter" (e.g. "adbe.pkcs7.s5", "ETSI.CAdES.detached").</summary>
        public string EncryptionSubFilter { get; set; }

        public string EncryptionStmF { get; set; }
        public string EncryptionStrF { get; set; }
        public string EncryptionEFF { get; set; }

        /// <summary>
        /// True when catalog /AcroForm is present. For an encrypted
        /// document this and the 3 catalog-level flags below stay false.
        /// </summary>
        public bool HasAcroForm { get; set; }

        /// <summary>/AcroForm /SigFlags bit 1 (signatures exist) set.</summary>
        public bool HasDigitalSignature { get; set; }

        /// <summary>/Names /EmbeddedFiles present.</summary>
        public bool HasEmbeddedFiles { get; set; }

        /// <summary>Catalog /Collection present (a PDF portfolio).</summary>
        public bool IsPortfolio { get; set; }

        /// <summary>
        /// Human-readable rendering of the dump.
        /// </summary>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=== Seltevan.PdfEditor Structure Dump ===");
            if (!string.IsNullOrEmpty(FileName))
                sb.AppendLine("File:           " + FileName);
            sb.AppendLine("Size:           " + FileSizeBytes + " bytes");

            // After a load error only the file name, size and error are printed, since no other
            // field was filled.
            if (!string.IsNullOrEmpty(LoadError))
            {
                sb.AppendLine("Load error:     " + LoadError);
                return sb.ToString();
            }

            sb.AppendLine("PDF version:    " + Version);
            sb.AppendLine("Pages:          " + PageCount);
            sb.AppendLine("Objects:        " + TotalObjects + " (xref entries: " + XrefEntryCount + ")");
            sb.AppendLine("Stream objects: " + StreamObjectCount);
            sb.AppendLine("Xref streams:   " + (UsesXrefStreams ? "yes" : "no"));
            if (UnresolvableObjects > 0)
                sb.AppendLine("Unresolvable:   " + UnresolvableObjects);
            if (!string.IsNullOrEmpty(Producer)) sb.AppendLine("Producer:       " + Producer);
            if (!string.IsNullOrEmpty(Creator)) sb.AppendLine("Creator:        " + Creator);

            sb.AppendLine();
            sb.AppendLine("--- Encryption ---");
            sb.AppendLine("Encrypted:      " + (IsEncrypted ? "yes" : "no"));
            if (IsEncrypted)
            {
                sb.AppendLine("Version (V):    " + EncryptionVersion);
                sb.AppendLine("Revision (R):   " + EncryptionRevision);
                sb.AppendLine("Key length:     " + EncryptionKeyLengthBits + " bits");
                // X8 prints the permission flags as a 32-bit pattern, so a negative value such as
                // -4 shows as 0xFFFFFFFC.
                sb.AppendLine("Permissions:    0x" + EncryptionPermissionFlags.ToString("X8"));
                if (EncryptionFilterName != null) sb.AppendLine("Filter:         /" + EncryptionFilterName);
                if (EncryptionSubFilter != null) sb.AppendLine("SubFilter:      /" + EncryptionSubFilter);
                if (EncryptionStmF != null) sb.AppendLine("StmF:           /" + EncryptionStmF);
                if (EncryptionStrF != null) sb.AppendLine("StrF:           /" + EncryptionStrF);
                if (EncryptionEFF != null) sb.AppendLine("EFF:            /" + EncryptionEFF);
            }

            sb.AppendLine();
            sb.AppendLine("--- Filter chains (streams) ---");
            if (FilterChains.Count == 0)
                sb.AppendLine("(none)");
            else
                foreach (KeyValuePair<string, int> kvp in System.Linq.Enumerable.OrderByDescending(
                    FilterChains, x => x.Value))
                    sb.AppendLine("  " + kvp.Key.PadRight(40) + " " + kvp.Value);

            sb.AppendLine();
            sb.AppendLine("--- Font subtypes ---");
            if (FontSubtypes.Count == 0)
                sb.AppendLine("(none)");
            else
                foreach (KeyValuePair<string, int> kvp in System.Linq.Enumerable.OrderByDescending(
                    FontSubtypes, x => x.Value))
                    sb.AppendLine("  /" + kvp.Key.PadRight(20) + " " + kvp.Value);

            sb.AppendLine();
            sb.AppendLine("--- Font encodings ---");
            if (FontEncodings.Count == 0)
                sb.AppendLine("(none)");
            else
                foreach (KeyValuePair<string, int> kvp in System.Linq.Enumerable.OrderByDescending(
                    FontEncodings, x => x.Value))
                    sb.AppendLine("  " + kvp.Key.PadRight(20) + " " + kvp.Value);

            sb.AppendLine();
            sb.AppendLine("--- Catalog flags ---");
            sb.AppendLine("AcroForm:       " + (HasAcroForm ? "yes" : "no"));
            sb.AppendLine("Signed:         " + (HasDigitalSignature ? "yes" : "no"));
            sb.AppendLine("EmbeddedFiles:  " + (HasEmbeddedFiles ? "yes" : "no"));
            sb.AppendLine("Portfolio:      " + (IsPortfolio ? "yes" : "no"));

            if (UnsupportedStreams.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("--- Unsupported / failing streams (" + UnsupportedStreams.Count + ") ---");
                foreach (UnsupportedStreamInfo u in UnsupportedStreams)
                {
                    sb.Append("  obj ").Append(u.ObjectNumber);
                    sb.Append(" filters=[").Append(u.FilterChain).Append("]");
                    if (u.SubType != null) sb.Append(" subtype=/").Append(u.SubType);
                    sb.Append(" len=").Append(u.Length);
                    sb.AppendLine();
                    sb.AppendLine("    " + u.Error);
                }
            }

            if (Notes.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("--- Notes ---");
                foreach (string n in Notes)
                    sb.AppendLine("  " + n);
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// One stream this library couldn't decode — see
    /// <see cref="PdfStructureDump.UnsupportedStreams"/>.
    /// </summary>
    public class UnsupportedStreamInfo
    {
        public int ObjectNumber { get; set; }

        /// <summary>Full /Filter chain as written, e.g. "LZWDecode+FlateDecode".</summary>
        public string FilterChain { get; set; } = string.Empty;

        /// <summary>/Subtype from this stream's dictionary, when present (e.g. "Image", "Type1C").</summary>
        public string SubType { get; set; }

        public int Length { get; set; }

        /// <summary>Exception type + message from the decode attempt.</summary>
        public string Error { get; set; } = string.Empty;
    }
}
