using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Seltevan.PdfEditor.Engine;
using Seltevan.PdfEditor.Licensing;

namespace Seltevan.PdfEditor
{
    /// <summary>
    /// Splits and extracts pages from PDF documents.
    /// </summary>
    public static class PdfSplitter
    {
        /// <summary>
        /// Splits a multi-page PDF into individual single-page PDFs.
        /// </summary>
        /// <param name="inputPath">Path to the input PDF file.</param>
        /// <returns>List of individual page PDFs as byte arrays.</returns>
        public static List<byte[]> Split(string inputPath)
        {
            // This runs ahead of the argument checks in every public entry point, so it is reached
            // even with invalid arguments.
            LicenseGuard.EnsureInitialized();
            // An empty path also throws ArgumentNullException, not ArgumentException.
            if (string.IsNullOrEmpty(inputPath))
                throw new ArgumentNullException(nameof(inputPath));
            {
                // The whole file is read into memory before parsing.
                var data = System.IO.File.ReadAllBytes(inputPath);
                return SplitCore(data, null);
            }
        }

        /// <summary>
        /// Splits a multi-page PDF into individual single-page PDFs.
        /// </summary>
        /// <param name="inputStream">Stream containing the PDF data.</param>
        /// <returns>List of individual page PDFs as byte arrays.</returns>
        public static List<byte[]> Split(System.IO.Stream inputStream)
        {
            LicenseGuard.EnsureInitialized();
            if (inputStream == null)
                throw new ArgumentNullException(nameof(inputStream));
            {
                byte[] data;
                using (var ms = new System.IO.MemoryStream())
                {
                    // The copy starts at the stream's current position and reads to its end. The
                    // stream is neither rewound nor disposed here.
                    inputStream.CopyTo(ms);
                    data = ms.ToArray();
                }
                return SplitCore(data, null);
            }
        }

        /// <summary>
        /// Splits a multi-page PDF into individual single-page PDFs.
        /// </summary>
        public static List<byte[]> Split(byte[] inputData)
        {
            LicenseGuard.EnsureInitialized();
            if (inputData == null)
                throw new ArgumentNullException(nameof(inputData));
            return SplitCore(inputData, null);
        }

        /// <summary>
        /// Extracts specific pages from a PDF into a single new PDF.
        /// </summary>
        /// <param name="inputPath">Path to the input PDF file.</param>
        /// <param name="pageNumbers">1-based page numbers to extract, in order.</param>
        /// <returns>PDF containing only the specified pages.</returns>
        public static byte[] ExtractPages(string inputPath, int[] pageNumbers)
        {
            LicenseGuard.EnsureInitialized();
            if (string.IsNullOrEmpty(inputPath))
                throw new ArgumentNullException(nameof(inputPath));
            // An empty array is rejected here instead of producing a PDF with no pages.
            if (pageNumbers == null || pageNumbers.Length == 0)
                throw new ArgumentException("At least one page number is required.", nameof(pageNumbers));
            {
                var data = System.IO.File.ReadAllBytes(inputPath);
                return ExtractPagesCore(data, pageNumbers);
            }
        }

        /// <summary>
        /// Extracts specific pages from a PDF into a single new PDF.
        /// </summary>
        public static byte[] ExtractPages(System.IO.Stream inputStream, int[] pageNumbers)
        {
            LicenseGuard.EnsureInitialized();
            if (inputStream == null)
                throw new ArgumentNullException(nameof(inputStream));
            if (pageNumbers == null || pageNumbers.Length == 0)
                throw new ArgumentException("At least one page number is required.", nameof(pageNumbers));
            byte[] data;
            using (var ms = new System.IO.MemoryStream())
            {
                inputStream.CopyTo(ms);
                data = ms.ToArray();
            }
            return ExtractPagesCore(data, pageNumbers);
        }

        /// <summary>
        /// Extracts specific pages from a PDF into a single new PDF.
        /// </summary>
        public static byte[] ExtractPages(byte[] inputData, int[] pageNumbers)
        {
            LicenseGuard.EnsureInitialized();
            if (inputData == null)
                throw new ArgumentNullException(nameof(inputData));
            if (pageNumbers == null || pageNumbers.Length == 0)
                throw new ArgumentException("At least one page number is required.", nameof(pageNumbers));
            return ExtractPagesCore(inputData, pageNumbers);
        }

        #region Async

        /// <summary>
        /// Splits a multi-page PDF asynchronously.
        /// </summary>
        public static Task<List<byte[]>> SplitAsync(string inputPath, System.Threading.CancellationToken cancellationToken = default)
        {
            // The token is only observed before the work starts. Once running, the split is not
            // cancelled.
            return Task.Run(() => Split(inputPath), cancellationToken);
        }


        /// <summary>
        /// Splits a multi-page PDF asynchronously.
        /// </summary>
        public static Task<List<byte[]>> SplitAsync(byte[] inputData, System.Threading.CancellationToken cancellationToken = default)
        {
            return Task.Run(() => Split(inputData), cancellationToken);
        }

        /// <summary>
        /// Extracts specific pages asynchronously.
        /// </summary>
        public static Task<byte[]> ExtractPagesAsync(string inputPath, int[] pageNumbers, System.Threading.CancellationToken cancellationToken = default)
        {
            return Task.Run(() => ExtractPages(inputPath, pageNumbers), cancellationToken);
        }

        /// <summary>
        /// Extracts specific pages asynchronously.
        /// </summary>
        public static Task<byte[]> ExtractPagesAsync(byte[] inputData, int[] pageNumbers, System.Threading.CancellationToken cancellationToken = default)
        {
            return Task.Run(() => ExtractPages(inputData, pageNumbers), cancellationToken);
        }

        /// <summary>
        /// Splits a PDF and writes each page to a separate file asynchronously.
        /// </summary>
        public static Task SplitToFilesAsync(string inputPath, string outputPattern, System.Threading.CancellationToken cancellationToken = default)
        {
            return Task.Run(() => SplitToFiles(inputPath, outputPattern), cancellationToken);
        }

        /// <summary>
        /// Splits a PDF and writes each page to a separate file.
        /// </summary>
        /// <param name="inputPath">Path to the input PDF file.</param>
        /// <param name="outputPattern">Output file pattern. Use {0} as placeholder for page number. Example: "page_{0}.pdf"</param>
        public static void SplitToFiles(string inputPath, string outputPattern)
        {
            // Checked before Split, so a missing pattern fails without reading the input.
            if (string.IsNullOrEmpty(outputPattern))
                throw new ArgumentNullException(nameof(outputPattern));

            // All pages are built in memory before the first file is written.
            var pages = Split(inputPath);
            for (int i = 0; i < pages.Count; i++)
            {
                // Numbering is 1-based, so "page_{0}.pdf" gives page_1.pdf for the first page. A
                // pattern like "{1}" makes string.Format throw FormatException. A pattern without
                // {0} yields the same path every time, leaving only the last page on disk.
                var outputPath = string.Format(outputPattern, i + 1);
                // An existing file at the same path is overwritten.
                System.IO.File.WriteAllBytes(outputPath, pages[i]);
            }
        }

        #endregion

        #region Bookmark-driven splitting

        /// <summary>
        /// Reads the document outline (bookmarks / table of contents) of a PDF. The entries are returned in
        /// document order with their nesting depth and the 1-based page each bookmark points to.
        /// </summary>
        public static List<PdfBookmark> GetBookmarks(string inputPath)
        {
            LicenseGuard.EnsureInitialized();
            if (string.IsNullOrEmpty(inputPath))
                throw new ArgumentNullException(nameof(inputPath));
            return GetBookmarksCore(System.IO.File.ReadAllBytes(inputPath));
        }


        /// <summary>
        /// Reads the document outline (bookmarks / table of contents) of a PDF. The entries are returned in
        /// document order with their nesting depth and the 1-based page each bookmark points to.
        /// </summary>
        public static List<PdfBookmark> GetBookmarks(byte[] inputData)
        {
            LicenseGuard.EnsureInitialized();
            if (inputData == null)
                throw new ArgumentNullException(nameof(inputData));
            return GetBookmarksCore(inputData);
        }

        /// <summary>
        /// Reads the document outline (bookmarks / table of contents) of a PDF. The entries are returned in
        /// document order with their nesting depth and the 1-based page each bookmark points to.
        /// </summary>
        public static List<PdfBookmark> GetBookmarks(System.IO.Stream inputStream)
        {
            LicenseGuard.EnsureInitialized();
            if (inputStream == null)
                throw new ArgumentNullException(nameof(inputStream));
            // Reads from the stream's current position and leaves the stream open.
            return GetBookmarksCore(ReadAll(inputStream));
        }

        /// <summary>
        /// Splits a PDF on its bookmark (table-of-contents) entries: every bookmark whose nesting level is within
        /// <see cref="PdfSplitByBookmarksOptions.MaxDepth"/> starts a new output document that runs until the page
        /// just before the next qualifying bookmark (or to the end of the document for the last one). This is the
        /// "split by TOC" behaviour — bookmark <c>A</c> on page 6 followed by <c>B</c> on page 9 yields
        /// <c>A.pdf</c> = pages 6–8 and <c>B.pdf</c> = pages 9–…  The original bookmark tree is not copied into the
        /// individual parts (their outlines are left empty). Throws <see cref="System.InvalidOperationException"/>
        /// when the document has no usable bookmarks to split on.
        /// </summary>
        public static List<PdfBookmarkSegment> SplitByBookmarks(string inputPath, PdfSplitByBookmarksOptions options = null)
        {
            LicenseGuard.EnsureInitialized();
            if (string.IsNullOrEmpty(inputPath))
                throw new ArgumentNullException(nameof(inputPath));
            // Null options means the defaults: MaxDepth 1, no prefix or suffix, titles included.
            return SplitByBookmarksCore(System.IO.File.ReadAllBytes(inputPath), options ?? new PdfSplitByBookmarksOptions());
        }

        /// <summary>
        /// Splits a PDF on its bookmark (table-of-contents) entries: every bookmark whose nesting level is within
        /// <see cref="PdfSplitByBookmarksOptions.MaxDepth"/> starts a new output document that runs until the page
        /// just before the next qualifying bookmark (or to the end of the document for the last one). This is the
        /// "split by TOC" behaviour — bookmark <c>A</c> on page 6 followed by <c>B</c> on page 9 yields
        /// <c>A.pdf</c> = pages 6–8 and <c>B.pdf</c> = pages 9–…  The original bookmark tree is not copied into the
        /// individual parts (their outlines are left empty). Throws <see cref="System.InvalidOperationException"/>
        /// when the document has no usable bookmarks to split on.
        /// </summary>
        public static List<PdfBookmarkSegment> SplitByBookmarks(byte[] inputData, PdfSplitByBookmarksOptions options = null)
        {
            LicenseGuard.EnsureInitialized();
            if (inputData == null)
                throw new ArgumentNullException(nameof(inputData));
            return SplitByBookmarksCore(inputData, options ?? new PdfSplitByBookmarksOptions());
        }

        /// <summary>
        /// Splits a PDF on its bookmark (table-of-contents) entries: every bookmark whose nesting level is within
        /// <see cref="PdfSplitByBookmarksOptions.MaxDepth"/> starts a new output document that runs until the page
        /// just before the next qualifying bookmark (or to the end of the document for the last one). This is the
        /// "split by TOC" behaviour — bookmark <c>A</c> on page 6 followed by <c>B</c> on page 9 yields
        /// <c>A.pdf</c> = pages 6–8 and <c>B.pdf</c> = pages 9–…  The original bookmark tree is not copied into the
        /// individual parts (their outlines are left empty). Throws <see cref="System.InvalidOperationException"/>
        /// when the document has no usable bookmarks to split on.
        /// </summary>
        public static List<PdfBookmarkSegment> SplitByBookmarks(System.IO.Stream inputStream, PdfSplitByBookmarksOptions options = null)
        {
            LicenseGuard.EnsureInitialized();
            if (inputStream == null)
                throw new ArgumentNullException(nameof(inputStream));
            return SplitByBookmarksCore(ReadAll(inputStream), options ?? new PdfSplitByBookmarksOptions());
        }

        /// <summary>
        /// Splits a PDF on its bookmarks as <see cref="SplitByBookmarks(string, PdfSplitByBookmarksOptions)"/>
        /// does and writes each resulting document to a file (named from <see cref="PdfBookmarkSegment.FileName"/>)
        /// inside <paramref name="outputDir"/>. Creates the directory if it doesn't exist and returns the written
        /// file paths.
        /// </summary>
        public static List<string> SplitByBookmarksToFiles(string inputPath, string outputDir, PdfSplitByBookmarksOptions options = null)
        {
            if (string.IsNullOrEmpty(outputDir))
                throw new ArgumentNullException(nameof(outputDir));
            var segments = SplitByBookmarks(inputPath, options);
            // The directory is created only after the split succeeds. De-duplication covers only
            // the names from this call, so existing files with a matching name are overwritten.
            System.IO.Directory.CreateDirectory(outputDir);
            var paths = new List<string>(segments.Count);
            foreach (var seg in segments)
            {
                var path = System.IO.Path.Combine(outputDir, seg.FileName);
                System.IO.File.WriteAllBytes(path, seg.Data);
                paths.Add(path);
            }
            return paths;
        }

        /// <summary>
        /// <see cref="GetBookmarks(string)"/> asynchronously.
        /// </summary>
        public static Task<List<PdfBookmark>> GetBookmarksAsync(string inputPath, System.Threading.CancellationToken cancellationToken = default)
        {
            return Task.Run(() => GetBookmarks(inputPath), cancellationToken);
        }

        /// <summary>
        /// <see cref="SplitByBookmarks(string, PdfSplitByBookmarksOptions)"/> asynchronously.
        /// </summary>
        public static Task<List<PdfBookmarkSegment>> SplitByBookmarksAsync(string inputPath, PdfSplitByBookmarksOptions options = null, System.Threading.CancellationToken cancellationToken = default)
        {
            return Task.Run(() => SplitByBookmarks(inputPath, options), cancellationToken);
        }

        /// <summary>
        /// <see cref="SplitByBookmarksToFiles(string, string, PdfSplitByBookmarksOptions)"/> asynchronously.
        /// </summary>
        public static Task<List<string>> SplitByBookmarksToFilesAsync(string inputPath, string outputDir, PdfSplitByBookmarksOptions options = null, System.Threading.CancellationToken cancellationToken = default)
        {
            return Task.Run(() => SplitByBookmarksToFiles(inputPath, outputDir, options), cancellationToken);
        }

        /// <summary>
        /// Copies from the current position to the end. The caller keeps ownership of the stream.
        /// </summary>
        private static byte[] ReadAll(System.IO.Stream stream)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        private static List<PdfBookmark> GetBookmarksCore(byte[] data)
        {
            var doc = PdfDocument.Load(data);
            if (doc.IsEncrypted)
                throw new NotSupportedException(
                    "Cannot read bookmarks from encrypted PDF files. Remove password protection first.");
            var entries = OutlineReader.Read(doc);
            var result = new List<PdfBookmark>(entries.Count);
            foreach (var e in entries)
                result.Add(new PdfBookmark(e.Title, e.Level, e.StartPageIndex >= 0 ? e.StartPageIndex + 1 : 0));
            return result;
        }

        private static List<PdfBookmarkSegment> SplitByBookmarksCore(byte[] data, PdfSplitByBookmarksOptions options)
        {
            // Checked before the input is parsed, so an invalid MaxDepth fails without loading the
            // document.
            if (options.MaxDepth < 1)
                throw new ArgumentException("MaxDepth must be at least 1.", nameof(options));

            var doc = PdfDocument.Load(data);
            if (doc.IsEncrypted)
                throw new NotSupportedException("Cannot split encrypted PDF files. Remove password protection first.");
            // The limit is checked against the whole source page count, even though each part
            // holds fewer pages. It runs only after the encryption check.
            LicenseGuard.EnforcePageLimit(doc.PageCount);

            var outline = OutlineReader.Read(doc);
            var entries = new List<OutlineEntry>();
            // Entries deeper than MaxDepth, or whose destination did not resolve (negative index),
            // never become split points. Their pages are covered by whichever kept bookmark
            // precedes them by page.
            foreach (var e in outline)
                if (e.Level <= options.MaxDepth && e.StartPageIndex >= 0)
                    entries.Add(e);
            // This also throws when an outline exists but every entry is filtered out, for example
            // an outline of only level-2 entries with MaxDepth 1.
            if (entries.Count == 0)
                throw new InvalidOperationException(
                    "The PDF has no usable bookmarks (table of contents) to split on. " +
                    "Either it contains no outline, or no bookmark destinations could be resolved to pages.");

            // Keep document order for entries that share a page (e.g. a parent and a child beginning on the same page):
            // the stable sort preserves the outline's depth-first ordering among ties, so the parent comes first.
            StableSortByStartPage(entries);

            var segments = new List<PdfBookmarkSegment>(entries.Count);
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // For a 12-page file with kept bookmarks on pages 1, 6 and 9 (indices 0, 5, 8), the
            // parts cover indices 0–4, 5–7 and 8–11, reported as pages 1–5, 6–8 and 9–12. If the
            // first bookmark were on page 3, pages 1–2 would still land in the first part.
            for (int i = 0; i < entries.Count; i++)
            {
                // The first segment absorbs any leading pages before the first bookmark so that page 1 (or whatever
                // unbookmarked content precedes the TOC) isn't dropped on the floor.
                int startIdx = i == 0 ? 0 : entries[i].StartPageIndex;
                // Each bookmark owns pages up to (but not including) the next bookmark's page.
                int endIdx = i + 1 < entries.Count ? entries[i + 1].StartPageIndex - 1 : doc.PageCount - 1;
                // When two kept bookmarks share a page, such as a parent and its child both on
                // page 6 (index 5), the subtraction gives index 4. The clamp makes the parent's
                // part page 6 alone, and the child's part also starts on page 6, so that page
                // appears in both outputs.
                if (endIdx < startIdx) endIdx = startIdx; // keep at least the starting page when the next bookmark starts on the same page

                var indices = new List<int>(endIdx - startIdx + 1);
                for (int p = startIdx; p <= endIdx; p++) indices.Add(p);

                // Each part gets its own writer and copier, so objects shared between pages, such
                // as fonts, are written again into every part that uses them.
                var pdfBytes = BuildPdfFromPageIndices(doc, indices);
                // The index is the position after sorting, so section_NN fallbacks follow page
                // order rather than outline order. usedNames spans the whole call, so names are
                // unique across all parts of one split.
                var fileName = BuildFileName(entries[i].Title, i, options, usedNames);
                // Indices are converted to 1-based page numbers here: index 5 is reported as page
                // 6.
                segments.Add(new PdfBookmarkSegment(entries[i].Title, startIdx + 1, endIdx + 1, fileName, pdfBytes));
            }
            return segments;
        }

        /// <summary>Stable (insertion-order tie-breaking) ascending sort by first page.</summary>
        private static void StableSortByStartPage(List<OutlineEntry> items)
        {
            // tuple list (entry, originalIndex) so the comparer can break ties deterministically.
            var indexed = new List<(OutlineEntry Entry, int OriginalIndex)>(items.Count);
            // List<T>.Sort is not stable, so the original position breaks ties. Without it, two
            // bookmarks on the same page could swap, which changes which of them becomes the
            // one-page part and how the files are named.
            for (int i = 0; i < items.Count; i++) indexed.Add((items[i], i));
            indexed.Sort((a, b) =>
            {
                int cmp = a.Entry.StartPageIndex.CompareTo(b.Entry.StartPageIndex);
                return cmp != 0 ? cmp : a.OriginalIndex.CompareTo(b.OriginalIndex);
            });
            items.Clear();
            foreach (var (entry, _) in indexed) items.Add(entry);
        }

        /// <summary>Builds a filesystem-safe output file name: optional prefix + sanitised title + optional suffix + ".pdf", de-duplicated against <paramref name="usedNames"/>.</summary>
        private static string BuildFileName(string title, int index, PdfSplitByBookmarksOptions options, HashSet<string> usedNames)
        {
            // With titles off, or with a title that sanitises to nothing, the name becomes
            // "section_" plus the 1-based position with at least two digits. Index 0 gives
            // section_01 and index 99 gives section_100, which sorts before section_11 as plain
            // text.
            string safeTitle = options.IncludeTitleInFileName ? SanitizeFileName(title) : string.Empty;
            if (string.IsNullOrWhiteSpace(safeTitle))
                safeTitle = "section_" + (index + 1).ToString("D2"); // 1-based so the files sort in document order
            string baseName = (options.FileNamePrefix ?? string.Empty) + safeTitle + (options.FileNameSuffix ?? string.Empty);
            if (string.IsNullOrWhiteSpace(baseName))
                baseName = "section_" + (index + 1).ToString("D2");

            var name = baseName;
            int counter = 2;
            // The set ignores case, so a second "Intro" after "INTRO" becomes "Intro_2" and a
            // third becomes "Intro_3". A later real title "Intro_2" finds that name taken and
            // becomes "Intro_2_2".
            while (!usedNames.Add(name))
            {
                name = baseName + "_" + counter;
                counter++;
            }
            // The extension is appended after de-duplication, so the set holds names without
            // ".pdf".
            return name + ".pdf";
        }

        private static string SanitizeFileName(string title)
        {
            // An empty result makes BuildFileName fall back to the section_NN name.
            if (string.IsNullOrEmpty(title)) return string.Empty;
            // Replace control and invalid filesystem characters with underscores.
            var invalid = System.IO.Path.GetInvalidFileNameChars();
            var sb = new System.Text.StringBuilder(title.Length);
            foreach (var c in title)
            {
                // Characters below 32 are replaced on every platform, but GetInvalidFileNameChars
                // differs by OS. A colon or asterisk, for example, is kept on Linux and replaced
                // on Windows.
                bool bad = c < 32 || System.Array.IndexOf(invalid, c) >= 0; // anything non-printable or filesystem-reserved
                sb.Append(bad ? '_' : c);
            }
            // Replacement runs before Trim, so a leading tab has already become "_" and is kept.
            var sanitized = sb.ToString().Trim();
            // strip trailing dots and spaces (Windows rejects them)
            while (sanitized.Length > 0 && (sanitized[sanitized.Length - 1] == '.' || sanitized[sanitized.Length - 1] == ' '))
                sanitized = sanitized.Substring(0, sanitized.Length - 1);
            // clip long names to 120 characters.
            if (sanitized.Length > 120) sanitized = sanitized.Substring(0, 120).TrimEnd();
            // The 120-character clip applies to the title alone. Prefix, suffix, any "_N" counter
            // and ".pdf" are added later, so the final name can be longer. Two titles that share
            // their first 120 characters get the same base and are told apart only by the counter.
            return sanitized;
        }

        /// <summary>
        /// Builds a standalone PDF whose page tree contains the given 0-based page indices (a self-contained,
        /// renumbered subset of <paramref name="doc"/> — every referenced object is deep-copied like on merge).
        /// </summary>
        private static byte[] BuildPdfFromPageIndices(PdfDocument doc, List<int> zeroBasedIndices)
        {
            var writer = new PdfDocumentWriter(doc.Version);
            // Both numbers are reserved before any page is copied, because CopyPageDict receives
            // pagesNum. The page tree itself is written only after copying, once the Kids list is
            // known.
            int catalogNum = writer.AllocateObjectNumber();
            int pagesNum = writer.AllocateObjectNumber();
            var copier = new PdfObjectCopier(doc, writer);

            var newPageRefs = new List<PdfRef>(zeroBasedIndices.Count);
            foreach (int idx in zeroBasedIndices)
            {
                var page = doc.Pages[idx];
                newPageRefs.Add(PdfMerger.CopyPageDict(doc, page, copier, writer, pagesNum));
            }

            // The catalog holds only Type and Pages, so the source outline and every other catalog
            // entry are left out of each part.
            var catalog = new PdfDict();
            catalog.Set("Type", new PdfName("Catalog"));
            catalog.Set("Pages", new PdfRef(pagesNum, 0));
            writer.WriteObject(catalogNum, catalog);

            var kids = new PdfArray();
            foreach (var r in newPageRefs) kids.Items.Add(r);
            var pagesDict = new PdfDict();
            pagesDict.Set("Type", new PdfName("Pages"));
            pagesDict.Set("Kids", kids);
            // Count must equal the number of Kids, since this flat tree has no intermediate Pages
            // nodes.
            pagesDict.Set("Count", new PdfInt(newPageRefs.Count));
            writer.WriteObject(pagesNum, pagesDict);

            int infoNum = -1;
            var srcInfo = doc.GetInfoDict();
            if (srcInfo != null)
            {
                infoNum = writer.AllocateObjectNumber();
                var infoDict = new PdfDict();
                foreach (var kv in srcInfo.Entries)
                    infoDict.Set(kv.Key, kv.Value);
                // Every source Info entry is carried over as is except Producer, which is always
                // replaced. When the source has no Info dictionary, neither the output nor its
                // trailer gets one.
                infoDict.Set("Producer", new PdfStr("Seltevan.PdfEditor", false));
                writer.WriteObject(infoNum, infoDict);
            }

            var trailer = new PdfDict();
            trailer.Set("Root", new PdfRef(catalogNum, 0));
            if (infoNum >= 0) trailer.Set("Info", new PdfRef(infoNum, 0));
            return writer.Finalize(trailer);
        }
        #endregion

        #region Internal core


        private static List<byte[]> SplitCore(byte[] data, int[] pageFilter)
        {
            var doc = PdfDocument.Load(data);
            if (doc.IsEncrypted)
                throw new NotSupportedException("Cannot split encrypted PDF files. Remove password protection first.");
            LicenseGuard.EnforcePageLimit(doc.PageCount);

            var results = new List<byte[]>();

            // A document with no pages yields an empty list, not an error.
            for (int i = 0; i < doc.PageCount; i++)
            {
                if (pageFilter != null && !Contains(pageFilter, i + 1))
                    continue;

                // A new writer and copier per page means resources shared between pages are
                // duplicated into every single-page file.
                var singlePdf = BuildSinglePagePdf(doc, doc.Pages[i]);
                results.Add(singlePdf);
            }

            return results;
        }

        private static byte[] ExtractPagesCore(byte[] data, int[] pageNumbers)
        {
            var doc = PdfDocument.Load(data);
            if (doc.IsEncrypted)
                throw new NotSupportedException("Cannot extract pages from encrypted PDF files. Remove password protection first.");
            // The limit is checked against the source page count, not the number of pages
            // requested.
            LicenseGuard.EnforcePageLimit(doc.PageCount);

            // Every number is checked before anything is written, so an out-of-range entry fails
            // with nothing built. The message names the first bad number in array order.
            foreach (int num in pageNumbers)
            {
                if (num < 1 || num > doc.PageCount)
                    throw new ArgumentOutOfRangeException(nameof(pageNumbers), $"Page number {num} is out of range. Document has {doc.PageCount} pages.");
            }

            var writer = new PdfDocumentWriter(doc.Version);
            int catalogNum = writer.AllocateObjectNumber();
            int pagesNum = writer.AllocateObjectNumber();

            var copier = new PdfObjectCopier(doc, writer);

            var newPageRefs = new List<PdfRef>();
            // Output order follows the array and repeats are kept: {3, 1, 3} gives three Kids
            // entries, namely page 3, page 1, then page 3 again.
            foreach (int num in pageNumbers)
            {
                var srcPage = doc.Pages[num - 1];
                var newPageRef = PdfMerger.CopyPageDict(doc, srcPage, copier, writer, pagesNum);
                newPageRefs.Add(newPageRef);
            }

            var catalog = new PdfDict();
            catalog.Set("Type", new PdfName("Catalog"));
            catalog.Set("Pages", new PdfRef(pagesNum, 0));
            writer.WriteObject(catalogNum, catalog);

            var kids = new PdfArray();
            foreach (var r in newPageRefs) kids.Items.Add(r);
            var pagesDict = new PdfDict();
            pagesDict.Set("Type", new PdfName("Pages"));
            pagesDict.Set("Kids", kids);
            pagesDict.Set("Count", new PdfInt(newPageRefs.Count));
            writer.WriteObject(pagesNum, pagesDict);

            int infoNum = -1;
            var srcInfo = doc.GetInfoDict();
            if (srcInfo != null)
            {
                infoNum = writer.AllocateObjectNumber();
                var infoDict = new PdfDict();
                foreach (var kv in srcInfo.Entries)
                    infoDict.Set(kv.Key, kv.Value);
                infoDict.Set("Producer", new PdfStr("Seltevan.PdfEditor", false));
                writer.WriteObject(infoNum, infoDict);
            }

            var trailer = new PdfDict();
            trailer.Set("Root", new PdfRef(catalogNum, 0));
            if (infoNum >= 0) trailer.Set("Info", new PdfRef(infoNum, 0));

            return writer.Finalize(trailer);
        }

        #endregion

        #region PDF builders

        /// <summary>
        /// Unlike the other builders, this one writes no Info dictionary, so single-page outputs
        /// carry none of the source's document information.
        /// </summary>
        private static byte[] BuildSinglePagePdf(PdfDocument sourceDoc, PdfPage sourcePage)
        {
            var writer = new PdfDocumentWriter(sourceDoc.Version);

            int catalogNum = writer.AllocateObjectNumber();
            int pagesNum = writer.AllocateObjectNumber();

            var copier = new PdfObjectCopier(sourceDoc, writer);
            var newPageRef = PdfMerger.CopyPageDict(sourceDoc, sourcePage, copier, writer, pagesNum);

            var catalog = new PdfDict();
            catalog.Set("Type", new PdfName("Catalog"));
            catalog.Set("Pages", new PdfRef(pagesNum, 0));
            writer.WriteObject(catalogNum, catalog);

            var pagesDict = new PdfDict();
            pagesDict.Set("Type", new PdfName("Pages"));
            pagesDict.Set("Kids", new PdfArray(new List<PdfObj> { newPageRef }));
            pagesDict.Set("Count", new PdfInt(1));
            writer.WriteObject(pagesNum, pagesDict);

            var trailer = new PdfDict();
            trailer.Set("Root", new PdfRef(catalogNum, 0));

            return writer.Finalize(trailer);
        }

        #endregion

        #region Helpers

        private static bool Contains(int[] array, int value)
        {
            for (int i = 0; i < array.Length; i++)
                if (array[i] == value) return true;
            return false;
        }

        #endregion
    }

    /// <summary>
    /// One bookmark (document outline entry) of a PDF: its title, its nesting depth and the 1-based
    /// number of the page it points to.
    /// </summary>
    public sealed class PdfBookmark
    {
        /// <summary>Bookmark text as stored in the PDF.</summary>
        public string Title { get; }

        /// <summary>Nesting depth of the bookmark in the outline.</summary>
        public int Level { get; }

        /// <summary>The 1-based page number this bookmark starts at (0 if it could not be resolved).</summary>
        public int StartPage { get; }

        /// <summary>Creates a bookmark with the given title, level and 1-based start page.</summary>
        public PdfBookmark(string title, int level, int startPage)
        {
            // A null title is stored as empty, so Title is never null.
            Title = title ?? string.Empty;
            Level = level;
            StartPage = startPage;
        }

        /// <summary>Debug-friendly representation like <c>[L1 p3] Chapter 1</c>.</summary>
        public override string ToString() => $"[L{Level} p{StartPage}] {Title}";
    }

    /// <summary>
    /// Options for <see cref="PdfSplitter.SplitByBookmarks(byte[], PdfSplitByBookmarksOptions)"/> /
    /// <see cref="PdfSplitter.SplitByBookmarksToFiles(string, string, PdfSplitByBookmarksOptions)"/>.
    /// </summary>
    public sealed class PdfSplitByBookmarksOptions
    {
        /// <summary>
        /// Maximum bookmark nesting level that becomes a split point. Default <c>1</c>; values below <c>1</c> are invalid.
        /// </summary>
        public int MaxDepth { get; set; } = 1;

        /// <summary>Text inserted before each generated file name (e.g. <c>"ch_"</c> → <c>ch_Introduction.pdf</c>). Empty by default.</summary>
        public string FileNamePrefix { get; set; } = string.Empty;

        /// <summary>Text inserted after each generated file name's title (e.g. <c>"_draft"</c> → <c>Intro_draft.pdf</c>). Empty by default.</summary>
        public string FileNameSuffix { get; set; } = string.Empty;

        /// <summary>
        /// Include the (sanitised) bookmark title in the generated file name. Default <c>true</c>; if false or if
        /// the sanitised title is empty, falls back to order numbers (<c>section_01.pdf</c>, <c>section_02.pdf</c>…).
        /// </summary>
        public bool IncludeTitleInFileName { get; set; } = true;
    }

    /// <summary>
    /// One segment of a document split by bookmarks — i.e. one of the new per-bookmark PDFs produced by
    /// <see cref="PdfSplitter.SplitByBookmarks(byte[], PdfSplitByBookmarksOptions)"/>.
    /// </summary>
    public sealed class PdfBookmarkSegment
    {
        /// <summary>The (unsanitised) bookmark title that started this segment.</summary>
        public string Title { get; }

        /// <summary>1-based inclusive number of the first page included in this segment (the first segment absorbs any leading pages before the first bookmark).</summary>
        public int StartPage { get; }

        /// <summary>1-based inclusive number of the last page included in this segment (equals <see cref="StartPage"/> when the next bookmark points to the same page).</summary>
        public int EndPage { get; }

        /// <summary>File name (no directory) suitable for <c>File.WriteAllBytes(Path.Combine(dir, FileName), Data)</c> — sanitised, de-duplicated, ends with <c>.pdf</c> (and the configured prefix/suffix).</summary>
        public string FileName { get; }

        /// <summary>The new PDF file's bytes — a standalone document containing pages <see cref="StartPage"/>..<see cref="EndPage"/> (1-based inclusive) of the source.</summary>
        public byte[] Data { get; }

        /// <summary>Creates a segment record for the given title/page range/file name/payload.</summary>
        public PdfBookmarkSegment(string title, int startPage, int endPage, string fileName, byte[] data)
        {
            // Only the title is normalised; the file name and data are stored as given.
            Title = title ?? string.Empty;
            StartPage = startPage;
            EndPage = endPage;
            FileName = fileName;
            Data = data;
        }
    }
}
