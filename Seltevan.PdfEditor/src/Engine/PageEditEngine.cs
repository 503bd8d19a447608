using System;
using System.Collections.Generic;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// Page-editing primitives that operate on a <see cref="PdfDocument"/> via raw
/// object-level manipulation, returning <see cref="ObjectModification"/> records
/// that can be fed to <see cref="PdfRewriter.WriteIncrementalWithObjectMods"/> for incremental saves,
/// or used to rebuild the document from scratch.
/// </summary>
internal static class PageEditEngine
{
    /// <summary>
    /// Rotate pages by the given number of degrees (must be a multiple of 90).
    /// If pageRange is null, applies to all pages.
    /// </summary>
    public static List<ObjectModification> Rotate(PdfDocument doc, int degrees, int[]? pageRange)
    {
        // Only quarter turns are accepted; any other angle is rejected before anything is built,
        // so no page is touched on bad input.
        if (degrees % 90 != 0)
            throw new ArgumentException("Rotation must be a multiple of 90 degrees.", nameof(degrees));

        // Normalize to 0, 90, 180, 270
        degrees = ((degrees % 360) + 360) % 360;

        var mods = new List<ObjectModification>();

        foreach (var page in doc.Pages)
        {
            // A null range means every page. Page numbers in the range that match no page are
            // ignored silently, and duplicates have no extra effect.
            if (pageRange != null && Array.IndexOf(pageRange, page.PageNumber) < 0)
                continue;

            int existingRotation = 0;
            // A Rotate value that is not a direct PdfInt, such as an indirect reference or a real,
            // is treated as 0 here.
            if (page.PageDict.Get("Rotate") is PdfInt ri)
                existingRotation = (int)ri.Value;

            // The double modulo keeps the sum in 0..359 even when the existing value is negative,
            // e.g. existing -90 plus 270 gives 180.
            int newRotation = ((existingRotation + degrees) % 360 + 360) % 360;

            // The page dictionary is cloned, not edited in place, so the loaded document stays
            // unchanged until the modifications are applied.
            var newDict = CloneDict(page.PageDict);
            // Only the page's own Rotate is set; a value the page would inherit from its parent is
            // not read when computing the new angle.
            newDict.Set("Rotate", new PdfInt(newRotation));

            mods.Add(new ObjectModification
            {
                ObjNum = page.PageRef.ObjNum,
                GenNum = page.PageRef.GenNum,
                NewObject = newDict
            });
        }

        return mods;
    }

    /// <summary>
    /// Set the CropBox on selected pages.
    /// <paramref name="x"/>, <paramref name="y"/>, <paramref name="width"/>, <paramref name="height"/>
    /// define the visible region in user space.
    /// </summary>
    public static List<ObjectModification> Crop(PdfDocument doc,
        double x, double y, double width, double height, int[]? pageRange)
    {
        var mods = new List<ObjectModification>();

        // One shared array is placed on every selected page. The box runs from (x, y) to (x +
        // width, y + height), e.g. 10, 20, 100, 50 gives [10 20 110 70]. Corners are rounded to
        // two decimals.
        var cropBoxArr = new PdfArray
        {
            Items =
            {
                new PdfReal(Math.Round(x, 2)),
                new PdfReal(Math.Round(y, 2)),
                new PdfReal(Math.Round(x + width, 2)),
                new PdfReal(Math.Round(y + height, 2))
            }
        };

        foreach (var page in doc.Pages)
        {
            if (pageRange != null && Array.IndexOf(pageRange, page.PageNumber) < 0)
                continue;

            var newDict = CloneDict(page.PageDict);
            // Setting CropBox replaces any earlier crop on the page rather than intersecting with
            // it.
            newDict.Set("CropBox", cropBoxArr);

            mods.Add(new ObjectModification
            {
                ObjNum = page.PageRef.ObjNum,
                GenNum = page.PageRef.GenNum,
                NewObject = newDict
            });
        }

        return mods;
    }

    /// <summary>
    /// Reorder pages to the specified sequence. The array contains 1-based page numbers
    /// in the desired new order. The result replaces the entire page tree, so this
    /// produces a full rewrite (not incremental).
    /// </summary>
    public static byte[] Reorder(PdfDocument doc, int[] newOrder)
    {
        var seen = new HashSet<int>();
        // All numbers are checked before anything is written, so a bad order fails without partial
        // output. Pages left out of the order are dropped from the result, which DeletePages
        // relies on.
        foreach (int pn in newOrder)
        {
            if (pn < 1 || pn > doc.Pages.Count)
                throw new ArgumentException($"Page number {pn} is out of range (1-{doc.Pages.Count}).");
            if (!seen.Add(pn))
                throw new ArgumentException($"Duplicate page number {pn} in order.");
        }

        var writer = new PdfDocumentWriter(doc.Version);

        // Catalog and Pages numbers are reserved first because each copied page must point to the
        // Pages object as its Parent before that object is written.
        var catalogNum = writer.AllocateObjectNumber();
        var pagesNum = writer.AllocateObjectNumber();

        var copier = new PdfObjectCopier(doc, writer);
        var newKids = new List<PdfRef>();

        foreach (int pn in newOrder)
        {
            var page = doc.Pages[pn - 1];
            // Kids are added in the order given, so the position in newOrder becomes the new page
            // position.
            var copiedPage = PdfMerger.CopyPageDict(doc, page, copier, writer, pagesNum);
            newKids.Add(copiedPage);
        }

        // Write Catalog and Pages objects
        var catalog = new PdfDict();
        catalog.Set("Type", new PdfName("Catalog"));
        catalog.Set("Pages", new PdfRef(pagesNum, 0));
        writer.WriteObject(catalogNum, catalog);

        var kidsArr = new PdfArray();
        foreach (var kid in newKids)
            kidsArr.Items.Add(kid);

        var pages = new PdfDict();
        pages.Set("Type", new PdfName("Pages"));
        pages.Set("Kids", kidsArr);
        // Count equals the number of kids because the tree is written flat, with one level under
        // the root Pages node.
        pages.Set("Count", new PdfInt(newKids.Count));
        writer.WriteObject(pagesNum, pages);

        // Copy document metadata from original
        var infoRef = CopyMetadata(doc, writer);

        var trailerDict = new PdfDict();
        trailerDict.Set("Root", new PdfRef(catalogNum, 0));
        if (infoRef != null) trailerDict.Set("Info", infoRef);

        return writer.Finalize(trailerDict);
    }

    /// <summary>
    /// Delete selected pages and produce a clean new PDF without them.
    /// </summary>
    public static byte[] DeletePages(PdfDocument doc, int[] pageNumbers)
    {
        // Numbers outside 1..Count are never matched by the loop below, so they are silently
        // ignored rather than rejected.
        var toDelete = new HashSet<int>(pageNumbers);
        var keep = new List<int>();
        for (int i = 1; i <= doc.Pages.Count; i++)
        {
            if (!toDelete.Contains(i))
                keep.Add(i);
        }

        // A PDF page tree with no pages is refused, so at least one page must remain.
        if (keep.Count == 0)
            throw new ArgumentException("Cannot delete all pages.");

        // Deletion reuses Reorder with the kept pages in their original order, so it is always a
        // full rewrite.
        return Reorder(doc, keep.ToArray());
    }

    /// <summary>
    /// Insert blank pages at specified positions. Positions are 0-based insertion indices
    /// (0 = before first page, N = after last page). Returns the full new PDF bytes.
    /// </summary>
    public static byte[] InsertBlankPages(PdfDocument doc, IEnumerable<(int InsertBefore, double Width, double Height)> insertions)
    {
        var writer = new PdfDocumentWriter(doc.Version);

        var catalogNum = writer.AllocateObjectNumber();
        var pagesNum = writer.AllocateObjectNumber();

        var copier = new PdfObjectCopier(doc, writer);
        var newKids = new List<PdfRef>();

        var insertList = new List<(int InsertBefore, double Width, double Height)>(insertions);
        // Several blanks at the same position keep their input order. Positions that are negative
        // or beyond the page count match no slot and produce no page.
        var insertMap = new Dictionary<int, List<(double Width, double Height)>>();
        foreach (var (pos, w, h) in insertList)
        {
            if (!insertMap.ContainsKey(pos))
                insertMap[pos] = new List<(double, double)>();
            insertMap[pos].Add((w, h));
        }

        // Position 0 is handled apart from the loop because the loop only inserts after a copied
        // page.
        if (insertMap.TryGetValue(0, out var atStart))
        {
            foreach (var (w, h) in atStart)
                newKids.Add(CreateBlankPage(writer, pagesNum, w, h));
        }

        for (int i = 0; i < doc.Pages.Count; i++)
        {
            var page = doc.Pages[i];
            var copiedPage = PdfMerger.CopyPageDict(doc, page, copier, writer, pagesNum);
            newKids.Add(copiedPage);

            // Position k means after page k, i.e. before page k+1, which matches the 0-based
            // insertion index in the summary when page numbers are 1-based.
            if (insertMap.TryGetValue(page.PageNumber, out var blanks))
            {
                foreach (var (w, h) in blanks)
                    newKids.Add(CreateBlankPage(writer, pagesNum, w, h));
            }
        }

        var catalog = new PdfDict();
        catalog.Set("Type", new PdfName("Catalog"));
        catalog.Set("Pages", new PdfRef(pagesNum, 0));
        writer.WriteObject(catalogNum, catalog);

        var kidsArr = new PdfArray();
        foreach (var kid in newKids)
            kidsArr.Items.Add(kid);

        var pages = new PdfDict();
        pages.Set("Type", new PdfName("Pages"));
        pages.Set("Kids", kidsArr);
        pages.Set("Count", new PdfInt(newKids.Count));
        writer.WriteObject(pagesNum, pages);

        var infoRef = CopyMetadata(doc, writer);

        var trailerDict = new PdfDict();
        trailerDict.Set("Root", new PdfRef(catalogNum, 0));
        if (infoRef != null) trailerDict.Set("Info", infoRef);

        return writer.Finalize(trailerDict);
    }

    private static PdfRef CreateBlankPage(PdfDocumentWriter writer, int pagesObjNum, double width, double height)
    {
        var pageObjNum = writer.AllocateObjectNumber();

        // The MediaBox starts at the origin, so width and height become the upper-right corner,
        // rounded to two decimals like the crop box.
        var mediaBox = new PdfArray();
        mediaBox.Items.Add(new PdfInt(0));
        mediaBox.Items.Add(new PdfInt(0));
        mediaBox.Items.Add(new PdfReal(Math.Round(width, 2)));
        mediaBox.Items.Add(new PdfReal(Math.Round(height, 2)));

        var page = new PdfDict();
        page.Set("Type", new PdfName("Page"));
        page.Set("Parent", new PdfRef(pagesObjNum, 0));
        page.Set("MediaBox", mediaBox);

        writer.WriteObject(pageObjNum, page);
        return new PdfRef(pageObjNum, 0);
    }

    private static PdfRef? CopyMetadata(PdfDocument doc, PdfDocumentWriter writer)
    {
        // Info is optional; without it, or when it does not resolve to a dictionary, no metadata
        // object is written and null is returned.
        var infoRaw = doc.Trailer.Get("Info");
        if (infoRaw != null)
        {
            var infoObj = doc.ResolveIfRef(infoRaw);
            if (infoObj is PdfDict infoDict)
            {
                var infoNum = writer.AllocateObjectNumber();
                var info = new PdfDict();
                foreach (var kvp in infoDict.Entries)
                {
                    // Every entry is copied as is except Producer, which is always replaced.
                    if (kvp.Key != "Producer")
                        info.Set(kvp.Key, kvp.Value);
                }
                info.Set("Producer", new PdfStr("Seltevan.PdfEditor", isHex: false));
                writer.WriteObject(infoNum, info);
                return new PdfRef(infoNum, 0);
            }
        }
        return null;
    }

    private static PdfDict CloneDict(PdfDict source)
    {
        var clone = new PdfDict();
        // This is a shallow copy: nested arrays and dictionaries are shared with the source.
        foreach (var kvp in source.Entries)
            clone.Set(kvp.Key, kvp.Value);
        return clone;
    }
}
