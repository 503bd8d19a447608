/*
 * Combines several PDF inputs (file paths, streams, byte arrays, or inputs that each carry a page
 * selection) into one new PDF, returned as bytes or written to a file. Every public overload
 * validates its arguments, turns the inputs into byte arrays and hands them to one of two core
 * routines; MergeWithPageRangesCore is MergeCore plus a per-input page filter. Each core loads all
 * documents, rejects encrypted ones, passes the page total to LicenseGuard, then builds a fresh
 * object graph through one PdfDocumentWriter: copied pages, a flattened bookmark tree, a catalog,
 * a single flat Pages root, an optional Info dictionary and the trailer. Page and bookmark objects
 * are remapped through one PdfObjectCopier per source document, and the object numbers for the
 * catalog and Pages root are taken before any page is copied so that every page can point at its
 * parent.
 */
using System.Globalization;
using Seltevan.PdfEditor.Engine;
using Seltevan.PdfEditor.Licensing;

namespace Seltevan.PdfEditor;

/// <summary>
/// Provides methods for merging multiple PDF documents into a single PDF file.
/// </summary>
public static class PdfMerger
{
    /// <summary>
    /// Merges multiple PDF files from disk into a single PDF.
    /// </summary>
    /// <param name="inputPaths">Paths to the PDF files to merge. Must contain at least one file.</param>
    /// <returns>A byte array containing the merged PDF.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="inputPaths"/> is null.</exception>
    /// <exception cref="ArgumentException">Thrown when <paramref name="inputPaths"/> is empty.</exception>
    /// <exception cref="FileNotFoundException">Thrown when a specified file does not exist.</exception>
    public static byte[] Merge(string[] inputPaths)
    {
        // Runs before the argument checks, so it is reached even when the call then fails with an
        // argument exception.
        LicenseGuard.EnsureInitialized();

        if (inputPaths == null)
            throw new ArgumentNullException(nameof(inputPaths));
        if (inputPaths.Length == 0)
            throw new ArgumentException("At least one input file is required.", nameof(inputPaths));

        // Every file is read fully into memory before any parsing starts, so an unreadable path
        // late in the list throws before any document is loaded.
        var inputData = new List<byte[]>(inputPaths.Length);
        foreach (var path in inputPaths)
        {
            // A null or empty entry throws without a parameter name. Missing or locked files
            // surface from File.ReadAllBytes instead.
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException($"Input path cannot be null or empty.");
            inputData.Add(File.ReadAllBytes(path));
        }

        return MergeCore(inputData);
    }

    /// <summary>
    /// Merges multiple PDF input streams into a single PDF.
    /// </summary>
    /// <param name="inputStreams">The PDF streams to merge. Must contain at least one stream.</param>
    /// <returns>A byte array containing the merged PDF.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="inputStreams"/> is null.</exception>
    /// <exception cref="ArgumentException">Thrown when <paramref name="inputStreams"/> is empty.</exception>
    public static byte[] Merge(Stream[] inputStreams)
    {
        LicenseGuard.EnsureInitialized();

        if (inputStreams == null)
            throw new ArgumentNullException(nameof(inputStreams));
        if (inputStreams.Length == 0)
            throw new ArgumentException("At least one input stream is required.", nameof(inputStreams));

        // Each stream is copied from its current position to its end. The streams are neither
        // rewound nor disposed here, so the caller keeps ownership of them.
        var inputData = new List<byte[]>(inputStreams.Length);
        foreach (var stream in inputStreams)
        {
            if (stream == null)
                throw new ArgumentException("Input stream cannot be null.");
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            inputData.Add(ms.ToArray());
        }

        return MergeCore(inputData);
    }

    /// <summary>
    /// Merges multiple in-memory PDF byte arrays into a single PDF.
    /// </summary>
    /// <param name="inputData">The PDF byte arrays to merge. Must contain at least one element.</param>
    /// <returns>A byte array containing the merged PDF.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="inputData"/> is null.</exception>
    /// <exception cref="ArgumentException">Thrown when <paramref name="inputData"/> is empty.</exception>
    public static byte[] Merge(byte[][] inputData)
    {
        LicenseGuard.EnsureInitialized();

        if (inputData == null)
            throw new ArgumentNullException(nameof(inputData));
        if (inputData.Length == 0)
            throw new ArgumentException("At least one input is required.", nameof(inputData));

        // The outer array is copied into a new list, but the inner byte arrays are shared with the
        // caller, not cloned.
        return MergeCore(new List<byte[]>(inputData));
    }

    /// <summary>
    /// Merges PDF documents with optional page selection from an enumerable sequence.
    /// </summary>
    /// <param name="inputs">Enumerable sequence of inputs. Each entry may include specific page numbers to include.</param>
    /// <returns>A byte array containing the merged PDF.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="inputs"/> is null.</exception>
    /// <exception cref="ArgumentException">Thrown when <paramref name="inputs"/> is empty or contains null entries.</exception>
    public static byte[] Merge(IEnumerable<PdfMergeInput> inputs)
    {
        LicenseGuard.EnsureInitialized();

        if (inputs == null)
            throw new ArgumentNullException(nameof(inputs));

        // Materialises the sequence once, so a lazy enumerable is enumerated exactly one time and
        // can be counted and then iterated again.
        var inputList = inputs.ToList();
        if (inputList.Count == 0)
            throw new ArgumentException("At least one input is required.", nameof(inputs));

        // All entries are validated before any document is loaded, so a null entry near the end
        // fails fast without any parsing work being done.
        foreach (var input in inputList)
        {
            if (input == null)
                throw new ArgumentException("Input cannot be null.");
            if (input.Data == null)
                throw new ArgumentException("Input data cannot be null.");
        }

        return MergeWithPageRangesCore(inputList);
    }

    /// <summary>
    /// Merges multiple PDF files from disk into a single PDF asynchronously.
    /// </summary>
    /// <param name="inputPaths">Paths to the PDF files to merge.</param>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the merged PDF byte array.</returns>
    public static Task<byte[]> MergeAsync(string[] inputPaths, CancellationToken cancellationToken = default)
    {
        // The token is passed to Task.Run, so it only stops the work from starting; once Merge is
        // running it completes without checking the token.
        return Task.Run(() => Merge(inputPaths), cancellationToken);
    }

    /// <summary>
    /// Merges multiple in-memory PDF byte arrays into a single PDF asynchronously.
    /// </summary>
    /// <param name="inputData">The PDF byte arrays to merge.</param>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the merged PDF byte array.</returns>
    public static Task<byte[]> MergeAsync(byte[][] inputData, CancellationToken cancellationToken = default)
    {
        return Task.Run(() => Merge(inputData), cancellationToken);
    }

    /// <summary>
    /// Merges PDF documents with optional page selection from an enumerable sequence asynchronously.
    /// </summary>
    /// <param name="inputs">Enumerable sequence of inputs; entries may include specific page numbers to include.</param>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the merged PDF byte array.</returns>
    public static Task<byte[]> MergeAsync(IEnumerable<PdfMergeInput> inputs, CancellationToken cancellationToken = default)
    {
        return Task.Run(() => Merge(inputs), cancellationToken);
    }

    /// <summary>
    /// Merges PDF files and writes the result directly to an output file asynchronously.
    /// </summary>
    /// <param name="inputPaths">Paths to the PDF files to merge.</param>
    /// <param name="outputPath">Path to write the merged PDF file.</param>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static Task MergeToFileAsync(string[] inputPaths, string outputPath, CancellationToken cancellationToken = default)
    {
        return Task.Run(() => MergeToFile(inputPaths, outputPath), cancellationToken);
    }

    /// <summary>
    /// Merges PDF files and writes the result directly to an output file (synchronous).
    /// </summary>
    /// <param name="inputPaths">Paths to the PDF files to merge.</param>
    /// <param name="outputPath">Path to write the merged PDF file.</param>
    public static void MergeToFile(string[] inputPaths, string outputPath)
    {
        // The output path is checked before merging so no merge work is done for an unusable
        // target. An empty string also throws ArgumentNullException.
        if (string.IsNullOrEmpty(outputPath))
            throw new ArgumentNullException(nameof(outputPath));

        var result = Merge(inputPaths);
        // Writing happens only after the whole merge succeeds, so a failed merge leaves any
        // existing file untouched. A successful one overwrites it.
        File.WriteAllBytes(outputPath, result);
    }

    // ------------------------------------------------------------------
    // Core merge — with optional per-input page range selection
    // ------------------------------------------------------------------

    private static byte[] MergeWithPageRangesCore(List<PdfMergeInput> inputs)
    {
        // Phase 1: Load all input documents
        var docs = new List<(PdfDocument Doc, HashSet<int>? PageFilter)>(inputs.Count);
        // Counts only the pages that will be written, because the license page check and the
        // empty-result check both depend on this total.
        int totalPages = 0;

        foreach (var input in inputs)
        {
            // Each document is loaded and checked in turn. An encrypted input stops the whole
            // merge, and documents loaded before it are simply dropped.
            var doc = PdfDocument.Load(input.Data);
            if (doc.IsEncrypted)
                throw new NotSupportedException("Cannot merge encrypted PDF files. Remove password protection first.");

            HashSet<int>? filter = null;
            // A null or empty PageNumbers array means the whole document is included. Any
            // non-empty array becomes a filter.
            if (input.PageNumbers != null && input.PageNumbers.Length > 0)
            {
                // The HashSet removes duplicates and ignores order. PageNumbers [3, 1, 3] still
                // yields pages 1 then 3, once each, in document order.
                filter = new HashSet<int>(input.PageNumbers);
                // Count only pages that match the filter
                int matched = 0;
                // Requested numbers with no matching page are ignored. For the filter {1, 3, 9} on
                // a five-page document this loop counts 2.
                foreach (var page in doc.Pages)
                    if (filter.Contains(page.PageNumber))
                        matched++;
                totalPages += matched;
            }
            else
            {
                totalPages += doc.PageCount;
            }

            docs.Add((doc, filter));
        }

        // Fires when every input is empty or every filter matches no pages. For example, [7] on a
        // three-page document, if it is the only input.
        if (totalPages == 0)
            throw new InvalidOperationException("No pages found in input documents (after applying page filters).");

        // Enforce trial page limit
        LicenseGuard.EnforcePageLimit(totalPages);

        // Determine highest PDF version across all inputs
        string version = "1.4";
        // Ordinal string comparison picks the highest version, and the "1.4" start means the
        // output is never labelled lower. Inputs "1.3", "1.7" and "1.5" give "1.7"; inputs that
        // are all "1.3" give "1.4".
        foreach (var (doc, _) in docs)
            if (string.Compare(doc.Version, version, StringComparison.Ordinal) > 0)
                version = doc.Version;

        var writer = new PdfDocumentWriter(version);

        // These two numbers are reserved before any page is copied, because each copied page needs
        // the Pages root number for its Parent entry even though the root dictionary is written
        // last.
        int catalogNum = writer.AllocateObjectNumber();
        int pagesRootNum = writer.AllocateObjectNumber();

        // Collect all page refs
        var allPageRefs = new List<PdfRef>();
        var allCopiers = new List<(PdfDocument Doc, PdfObjectCopier Copier)>();

        // Each source document gets its own copier, and the copier is kept for the outline pass so
        // that bookmark destinations are remapped with the same mappings the pages used.
        foreach (var (doc, filter) in docs)
        {
            var copier = new PdfObjectCopier(doc, writer);
            allCopiers.Add((doc, copier));

            foreach (var page in doc.Pages)
            {
                // Pages not in the filter are skipped. Their source object numbers are never
                // registered with the copier.
                if (filter != null && !filter.Contains(page.PageNumber))
                    continue;

                var newPageRef = CopyPageDict(doc, page, copier, writer, pagesRootNum);
                allPageRefs.Add(newPageRef);
            }
        }

        // Collect outlines
        var allOutlines = new List<(PdfDocument Doc, PdfObjectCopier Copier, List<OutlineItem> Items)>();

        // Outlines are gathered only after all pages are copied, so the page mappings registered
        // by CopyPageDict already exist when destinations are remapped later in
        // WriteOutlineChildren.
        foreach (var (doc, copier) in allCopiers)
        {
            var catalogDict = doc.GetCatalogDict();
            if (catalogDict == null) continue;

            var outlinesRef = catalogDict.GetRef("Outlines");
            if (outlinesRef == null) continue;

            var outlinesDict = doc.ResolveObject(outlinesRef) as PdfDict;
            if (outlinesDict == null) continue;

            var items = CollectOutlineItems(doc, outlinesDict);
            // The filter is found again by reference equality on the document. Each loaded
            // document appears once in docs, so First always finds it.
            var pageFilter = docs.First(d => d.Doc == doc).PageFilter;
            if (pageFilter != null)
            {
                // Excluded pages are identified by their source object numbers, since outline
                // destinations refer to pages by object reference, not by page number.
                var excludedPages = new HashSet<int>(doc.Pages
                    .Where(p => !pageFilter.Contains(p.PageNumber))
                    .Select(p => p.PageRef.ObjNum));
                // Bookmarks whose target is an excluded page lose their Dest or Action but are
                // still written, titled and without a target, so the tree shape is preserved.
                ClearExcludedDests(doc, items, excludedPages);
            }
            if (items.Count > 0)
                allOutlines.Add((doc, copier, items));
        }

        // Returns null when no input has bookmarks, in which case the catalog gets no Outlines
        // entry.
        var outlinesTreeRef = WriteOutlineTree(allOutlines, writer);

        // Write catalog
        var catalogDictObj = new PdfDict();
        catalogDictObj.Set("Type", new PdfName("Catalog"));
        catalogDictObj.Set("Pages", new PdfRef(pagesRootNum, 0));
        if (outlinesTreeRef != null)
            catalogDictObj.Set("Outlines", outlinesTreeRef);
        // Written after the outline tree so that the optional Outlines reference is known. The
        // catalog number itself was reserved at the start.
        writer.WriteObject(catalogNum, catalogDictObj);

        // Write pages root
        var kidsArray = new PdfArray();
        // All copied pages become direct kids of one Pages node, so the source page-tree nesting
        // is flattened and Count equals the number of kids.
        foreach (var pref in allPageRefs)
            kidsArray.Items.Add(pref);

        var pagesDict = new PdfDict();
        pagesDict.Set("Type", new PdfName("Pages"));
        pagesDict.Set("Kids", kidsArray);
        pagesDict.Set("Count", new PdfInt(allPageRefs.Count));
        writer.WriteObject(pagesRootNum, pagesDict);

        // Write Info dict
        int infoNum = -1;
        // Only the first input's Info dictionary is kept. If it has none, the output has no Info
        // object and the trailer omits the key.
        var firstInfoDict = docs[0].Doc.GetInfoDict();
        if (firstInfoDict != null)
        {
            infoNum = writer.AllocateObjectNumber();
            var infoDict = new PdfDict();
            foreach (var (key, value) in firstInfoDict.Entries)
            {
                // Source dates are dropped. The loop never writes a CreationDate, and ModDate is
                // replaced with the current time below.
                if (key == "CreationDate" || key == "ModDate" || key == "ModificationDate")
                    continue;
                infoDict.Set(key, value);
            }
            infoDict.Set("Producer", new PdfStr("Seltevan.PdfEditor", false));
            // Produces a PDF date string: "D:", then fourteen digits for year through seconds in
            // UTC, then "Z". Invariant culture keeps the digits unaffected by the machine locale.
            infoDict.Set("ModDate", new PdfStr(string.Format(CultureInfo.InvariantCulture, "D:{0:yyyyMMddHHmmss}Z", DateTime.UtcNow), false));
            writer.WriteObject(infoNum, infoDict);
        }

        var trailerDict = new PdfDict();
        trailerDict.Set("Root", new PdfRef(catalogNum, 0));
        // infoNum stays -1 when no Info object was written, and that sentinel keeps the key out of
        // the trailer.
        if (infoNum >= 0)
            trailerDict.Set("Info", new PdfRef(infoNum, 0));

        // Every reserved object number must have been written by this point, since this is the
        // final call on the writer.
        return writer.Finalize(trailerDict);
    }

    /// <summary>
    /// Same pipeline as MergeWithPageRangesCore without page filtering: every page of every input
    /// is copied in input order, and every bookmark is kept with its original target.
    /// </summary>
    private static byte[] MergeCore(List<byte[]> documents)
    {
        // Phase 1: Load all documents
        var docs = new List<PdfDocument>(documents.Count);
        int totalPages = 0;

        foreach (var data in documents)
        {
            var doc = PdfDocument.Load(data);
            if (doc.IsEncrypted)
                throw new NotSupportedException("Cannot merge encrypted PDF files. Remove password protection first.");
            docs.Add(doc);
            // With no filter, PageCount is added directly. A zero-page input is allowed as long as
            // some other input has pages.
            totalPages += doc.PageCount;
        }

        if (totalPages == 0)
            throw new InvalidOperationException("No pages found in input documents.");

        // Enforce trial page limit
        LicenseGuard.EnforcePageLimit(totalPages);

        // Determine highest PDF version
        string version = "1.4";
        // Ordinal comparison, starting from "1.4": the highest input version wins, and the output
        // is never labelled below 1.4.
        foreach (var doc in docs)
            if (string.Compare(doc.Version, version, StringComparison.Ordinal) > 0)
                version = doc.Version;

        var writer = new PdfDocumentWriter(version);

        // Allocate object numbers for catalog and Pages root
        int catalogNum = writer.AllocateObjectNumber();
        int pagesRootNum = writer.AllocateObjectNumber();

        // Copy pages from all documents
        var allPageRefs = new List<PdfRef>();
        var allCopiers = new List<(PdfDocument Doc, PdfObjectCopier Copier)>();

        // One copier per source document, kept alongside the document so that outline destinations
        // are remapped through the same copier as that document's pages.
        foreach (var doc in docs)
        {
            var copier = new PdfObjectCopier(doc, writer);
            allCopiers.Add((doc, copier));

            foreach (var page in doc.Pages)
            {
                var newPageRef = CopyPageDict(doc, page, copier, writer, pagesRootNum);
                allPageRefs.Add(newPageRef);
            }
        }

        // Collect outlines (bookmarks) from all documents
        var allOutlines = new List<(PdfDocument Doc, PdfObjectCopier Copier, List<OutlineItem> Items)>();

        // Documents with no catalog, no Outlines reference, or an Outlines object that is not a
        // dictionary are skipped silently rather than failing the merge.
        foreach (var (doc, copier) in allCopiers)
        {
            var catalogDict = doc.GetCatalogDict();
            if (catalogDict == null) continue;

            var outlinesRef = catalogDict.GetRef("Outlines");
            if (outlinesRef == null) continue;

            var outlinesDict = doc.ResolveObject(outlinesRef) as PdfDict;
            if (outlinesDict == null) continue;

            var items = CollectOutlineItems(doc, outlinesDict);
            if (items.Count > 0)
                allOutlines.Add((doc, copier, items));
        }

        // Write outline tree
        var outlinesTreeRef = WriteOutlineTree(allOutlines, writer);

        // Build catalog dict
        var catalogDictObj = new PdfDict();
        catalogDictObj.Set("Type", new PdfName("Catalog"));
        catalogDictObj.Set("Pages", new PdfRef(pagesRootNum, 0));
        if (outlinesTreeRef != null)
            catalogDictObj.Set("Outlines", outlinesTreeRef);
        writer.WriteObject(catalogNum, catalogDictObj);

        // Build pages root dict
        var kidsArray = new PdfArray();
        foreach (var pref in allPageRefs)
            kidsArray.Items.Add(pref);

        var pagesDict = new PdfDict();
        pagesDict.Set("Type", new PdfName("Pages"));
        pagesDict.Set("Kids", kidsArray);
        pagesDict.Set("Count", new PdfInt(allPageRefs.Count));
        writer.WriteObject(pagesRootNum, pagesDict);

        // Write Info dict (from first document if available)
        int infoNum = -1;
        // Metadata comes only from the first input. Later inputs' Info dictionaries are ignored.
        var firstInfoDict = docs[0].GetInfoDict();
        if (firstInfoDict != null)
        {
            infoNum = writer.AllocateObjectNumber();
            var infoDict = new PdfDict();
            foreach (var (key, value) in firstInfoDict.Entries)
            {
                if (key == "CreationDate" || key == "ModDate" || key == "ModificationDate")
                    continue; // Skip date entries
                infoDict.Set(key, value);
            }
            infoDict.Set("Producer", new PdfStr("Seltevan.PdfEditor", false));
            infoDict.Set("ModDate", new PdfStr(string.Format(CultureInfo.InvariantCulture, "D:{0:yyyyMMddHHmmss}Z", DateTime.UtcNow), false));
            writer.WriteObject(infoNum, infoDict);
        }

        // Build trailer
        var trailerDict = new PdfDict();
        trailerDict.Set("Root", new PdfRef(catalogNum, 0));
        if (infoNum >= 0)
            trailerDict.Set("Info", new PdfRef(infoNum, 0));

        return writer.Finalize(trailerDict);
    }

    // ------------------------------------------------------------------
    // Page dict copying with inheritance resolution
    // ------------------------------------------------------------------

    internal static PdfRef CopyPageDict(
        PdfDocument sourceDoc,
        PdfPage sourcePage,
        PdfObjectCopier copier,
        PdfDocumentWriter writer,
        int targetPagesObjNum)
    {
        // The new number is reserved before the dictionary is built so that it can be registered
        // with the copier first.
        int newPageNum = writer.AllocateObjectNumber();

        // Register mapping before cloning to handle circular references
        if (sourcePage.PageRef.ObjNum > 0)
            copier.RegisterMapping(sourcePage.PageRef.ObjNum, newPageNum);

        var sourcePageDict = sourcePage.PageDict;
        var newPageDict = new PdfDict();

        // Copy all entries except "Parent" (we set it ourselves)
        foreach (var (key, value) in sourcePageDict.Entries)
        {
            // The source Parent points into the source document's page tree. It is skipped here
            // and replaced with the merged Pages root below.
            if (key == "Parent")
                continue;
            // Every value goes through RemapValue, so references inside nested dictionaries and
            // arrays, such as Resources or Annots, are rewritten to objects in the output.
            newPageDict.Set(key, RemapValue(value, copier));
        }

        // Resolve inherited attributes that may be missing from this page dict
        // but inherited from parent Pages nodes
        var inheritableKeys = new[] { "MediaBox", "CropBox", "Resources", "Rotate" };
        // These keys may live on an ancestor Pages node rather than on the page. The merged tree
        // has a single flat root that does not carry them, so they must be copied onto the page
        // itself.
        foreach (var key in inheritableKeys)
        {
            // A key already present on the page was copied by the loop above and takes precedence.
            // Only missing keys are looked up on ancestors.
            if (sourcePageDict.Get(key) == null)
            {
                // Try to pull from the source Pages ancestors
                var inherited = sourceDoc.GetInheritedAttribute(sourcePageDict, key);
                if (inherited != null)
                    newPageDict.Set(key, RemapValue(inherited, copier));
            }
        }

        // Set new Parent pointing to target Pages root
        newPageDict.Set("Parent", new PdfRef(targetPagesObjNum, 0));

        // The page is written immediately, and callers collect the returned reference as a kid of
        // the new Pages root.
        writer.WriteObject(newPageNum, newPageDict);
        return new PdfRef(newPageNum, 0);
    }

    // ------------------------------------------------------------------
    // Outline (bookmark) merging
    // ------------------------------------------------------------------

    private class OutlineItem
    {
        /// <summary>
        /// Holds a bookmark as read from the source: the decoded title, the raw Dest and A values,
        /// which are still in source-document terms until WriteOutlineChildren remaps them, and the
        /// nested child bookmarks.
        /// </summary>
        public string Title = "";
        public PdfObj? Dest;
        public PdfObj? Action;
        public List<OutlineItem> Children = new List<OutlineItem>();
    }

    /// <summary>
    /// Reads the whole bookmark tree into memory starting from the root's First entry. A root with
    /// no First yields an empty list, and the caller then skips that document.
    /// </summary>
    private static List<OutlineItem> CollectOutlineItems(PdfDocument doc, PdfDict outlineRoot)
    {
        var items = new List<OutlineItem>();

        var firstRef = outlineRoot.GetRef("First");
        if (firstRef == null)
            return items;

        CollectSiblings(doc, firstRef, items, 0);
        return items;
    }

    /// <summary>
    /// Walks one sibling chain through Next, recursing into each item's First chain for children.
    /// Items are added to the list in chain order.
    /// </summary>
    private static void CollectSiblings(PdfDocument doc, PdfRef? itemRef, List<OutlineItem> list, int depth)
    {
        // Guard against infinite loops (deeply nested outline items or circular refs)
        if (depth > 50)
            return;

        // The visited set is local to one call, so it only stops a Next chain from looping back on
        // itself within one level.
        var visited = new HashSet<int>();

        while (itemRef != null)
        {
            if (!visited.Add(itemRef.ObjNum))
                break; // Circular reference protection

            var itemDict = doc.ResolveObject(itemRef) as PdfDict;
            // A reference that does not resolve to a dictionary ends this sibling chain. The items
            // collected before it are kept.
            if (itemDict == null)
                break;

            var outlineItem = new OutlineItem();

            // Get title
            var titleObj = itemDict.Get("Title") as PdfStr;
            if (titleObj != null)
                outlineItem.Title = titleObj.DecodeText();

            // Copy Dest or Action raw object (will be remapped later in WriteOutlineChildren)
            outlineItem.Dest = itemDict.Get("Dest");
            // Both Dest and A are kept here. When both exist, WriteOutlineChildren writes only
            // Dest.
            outlineItem.Action = itemDict.Get("A");

            // Collect child items recursively
            var firstChildRef = itemDict.GetRef("First");
            if (firstChildRef != null)
                CollectSiblings(doc, firstChildRef, outlineItem.Children, depth + 1);

            // An item is added after its children have been collected, but it still keeps its
            // position among its siblings.
            list.Add(outlineItem);

            itemRef = itemDict.GetRef("Next");
        }
    }

    /// <summary>
    /// Recursively clears targets that point at excluded pages, children included. The item itself
    /// stays in the tree.
    /// </summary>
    private static void ClearExcludedDests(PdfDocument doc, List<OutlineItem> items, HashSet<int> excludedPages)
    {
        foreach (var item in items)
        {
            if (TargetsExcludedPage(doc, item.Dest, excludedPages))
                item.Dest = null;
            // An action given as a reference is resolved so that its D entry can be inspected.
            // Only the item's reference is cleared; the action object is left as it is.
            PdfObj? action = item.Action is PdfRef actionRef ? doc.ResolveObject(actionRef) : item.Action;
            if (action is PdfDict actionDict && TargetsExcludedPage(doc, actionDict.Get("D"), excludedPages))
                item.Action = null;
            ClearExcludedDests(doc, item.Children, excludedPages);
        }
    }

    /// <summary>
    /// A destination counts as excluded only when it resolves to an array whose first element is a
    /// page reference in the set. Named destinations and other forms are never cleared.
    /// </summary>
    private static bool TargetsExcludedPage(PdfDocument doc, PdfObj? dest, HashSet<int> excludedPages)
    {
        if (dest is PdfRef destRef)
            dest = doc.ResolveObject(destRef);
        // For example, [12 0 R /Fit] with 12 in excludedPages returns true, while [12 0 R /Fit]
        // with 12 absent, or an empty array, returns false.
        return dest is PdfArray arr && arr.Items.Count > 0
            && arr.Items[0] is PdfRef pageRef && excludedPages.Contains(pageRef.ObjNum);
    }

    /// <summary>
    /// Makes the top-level bookmarks of every input siblings under one new Outlines root, ordered
    /// by input and then by the original order within each input.
    /// </summary>
    private static PdfRef? WriteOutlineTree(
        List<(PdfDocument Doc, PdfObjectCopier Copier, List<OutlineItem> Items)> allOutlines,
        PdfDocumentWriter writer)
    {
        // Flatten all outline items with their associated copiers into a single list,
        // then write them in document order as siblings under a root Outlines dict.

        var rootItems = new List<(OutlineItem Item, PdfObjectCopier Copier)>();

        foreach (var (_, copier, items) in allOutlines)
        {
            foreach (var item in items)
                rootItems.Add((item, copier));
        }

        // With no bookmarks in any input, nothing is allocated and the catalog gets no Outlines
        // entry.
        if (rootItems.Count == 0)
            return null;

        // Allocate outlines root object first (need ref before writing children)
        int outlinesRootNum = writer.AllocateObjectNumber();
        var outlinesRoot = new PdfRef(outlinesRootNum, 0);

        // Write the outline items (recursively handles children)
        var writtenRefs = WriteOutlineChildren(rootItems, writer, outlinesRoot);
        if (writtenRefs.Count == 0)
            return null;

        // Write outlines root dict
        var outlinesDict = new PdfDict();
        outlinesDict.Set("Type", new PdfName("Outlines"));

        // Prev/Next are set by WriteOutlineChildren;
        // we need to set First, Last and Count on the root
        outlinesDict.Set("First", writtenRefs[0]);
        outlinesDict.Set("Last", writtenRefs[writtenRefs.Count - 1]);
        // Count is the number of top-level items only, and it is always positive here.
        outlinesDict.Set("Count", new PdfInt(writtenRefs.Count));

        writer.WriteObject(outlinesRootNum, outlinesDict);
        return outlinesRoot;
    }

    /// <summary>
    /// Writes one sibling level under parentRef and returns the references in order. Each item's
    /// children are written through a recursive call, with that item as their parent.
    /// </summary>
    private static List<PdfRef> WriteOutlineChildren(
        List<(OutlineItem Item, PdfObjectCopier Copier)> items,
        PdfDocumentWriter writer,
        PdfRef parentRef)
    {
        var refs = new List<PdfRef>();

        // Pre-allocate object numbers for siblings (needed for Prev/Next chain)
        var objNums = new List<int>();
        // All sibling numbers are reserved up front, because item i needs the number of item i+1
        // for its Next entry before that item is written.
        foreach (var _ in items)
            objNums.Add(writer.AllocateObjectNumber());

        for (int i = 0; i < items.Count; i++)
        {
            var (item, copier) = items[i];
            var objNum = objNums[i];
            var itemRef = new PdfRef(objNum, 0);

            // Write children first so we can set First/Last/Count
            var childItems = item.Children
                .Select(c => (c, copier))
                .ToList();

            // Children are written before their parent so that their references are known for
            // First, Last and Count. They reuse the parent's copier, since they come from the same
            // source document.
            List<PdfRef> childRefs = childItems.Count > 0
                ? WriteOutlineChildren(childItems, writer, itemRef)
                : new List<PdfRef>();

            var itemDict = new PdfDict();
            itemDict.Set("Title", PdfStr.CreateText(item.Title));
            itemDict.Set("Parent", parentRef);

            // The first sibling has no Prev and the last has no Next. With three siblings numbered
            // 20, 21 and 22, item 21 gets Prev 20 and Next 22.
            if (i > 0)
                itemDict.Set("Prev", new PdfRef(objNums[i - 1], 0));
            if (i < items.Count - 1)
                itemDict.Set("Next", new PdfRef(objNums[i + 1], 0));

            if (childRefs.Count > 0)
            {
                itemDict.Set("First", childRefs[0]);
                itemDict.Set("Last", childRefs[childRefs.Count - 1]);
                // Count is the number of direct children and is positive, so every bookmark with
                // children is written open.
                itemDict.Set("Count", new PdfInt(childRefs.Count));
            }

            // Dest or Action
            if (item.Dest != null)
                itemDict.Set("Dest", RemapValue(item.Dest, copier));
            else if (item.Action != null)
                itemDict.Set("A", RemapValue(item.Action, copier));

            // Dest is preferred when both a Dest and an Action exist. An item whose targets were
            // cleared by ClearExcludedDests gets neither.
            writer.WriteObject(objNum, itemDict);
            refs.Add(itemRef);
        }

        return refs;
    }

    // ------------------------------------------------------------------
    // Value remapping helpers
    // ------------------------------------------------------------------

    internal static PdfObj RemapValue(PdfObj obj, PdfObjectCopier copier)
    {
        // References are handed to the copier, which returns the reference to use in the output
        // document.
        if (obj is PdfRef r)
            return copier.CopyObject(r);
        // Dictionaries and arrays are rebuilt rather than returned, so that references at any
        // depth are remapped and the source containers are never modified.
        if (obj is PdfDict d)
        {
            var newDict = new PdfDict();
            foreach (var (key, value) in d.Entries)
                newDict.Set(key, RemapValue(value, copier));
            return newDict;
        }
        if (obj is PdfArray arr)
        {
            var newItems = new List<PdfObj>(arr.Count);
            foreach (var item in arr.Items)
                newItems.Add(RemapValue(item, copier));
            return new PdfArray(newItems);
        }
        // Names, numbers, strings and other direct values are returned as the same instance, not
        // copied.
        return obj;
    }
}
