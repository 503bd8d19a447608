using System.Collections.Generic;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// A reconstructed bookmark entry. <see cref="Level"/> is the nesting depth (1 = top level);
/// <see cref="StartPageIndex"/> is the 0-based index of the target page, or -1 when the
/// destination could not be resolved.
/// </summary>
internal class OutlineEntry
{
    public int Level;
    public string Title = "";
    public int StartPageIndex = -1;
}

/// <summary>
/// Extracts the document outline tree (bookmark titles, hierarchy, and target pages) in
/// document order. Outline reading is best-effort: a document without an Outlines dictionary,
/// or whose outline items cannot be resolved, simply yields an empty (or shorter) list.
/// </summary>
internal static class OutlineReader
{
    public static List<OutlineEntry> Read(PdfDocument doc)
    {
        var result = new List<OutlineEntry>();
        var catalog = doc.GetCatalogDict();
        if (catalog == null) return result;

        PdfRef outlinesRef = catalog.GetRef("Outlines");
        // Outlines may be indirect or inline, so the indirect reference is tried first and the
        // inline dictionary is the fallback.
        PdfDict outlines = outlinesRef != null ? doc.ResolveObject(outlinesRef) as PdfDict : catalog.GetDict("Outlines");
        if (outlines == null) return result;

        var pageIndex = new Dictionary<int, int>(); // page object number -> 0-based page position
        for (int q = 0; q < doc.Pages.Count; q++)
        {
            var pr = doc.Pages[q].PageRef;
            // Only the first position of a page object is recorded, so a page object listed twice
            // resolves to its earliest index.
            if (pr != null && pr.ObjNum > 0 && !pageIndex.ContainsKey(pr.ObjNum)) pageIndex[pr.ObjNum] = q;
        }
        var named = BuildNamedDestMap(doc, catalog);

        // A single visited set is shared by the whole tree, so an item reachable twice is listed
        // once and a Next/First cycle ends the walk.
        Walk(doc, outlines.GetRef("First"), 1, result, pageIndex, named, new HashSet<int>());
        return result;
    }

    private static void Walk(PdfDocument doc, PdfRef itemRef, int level, List<OutlineEntry> result, Dictionary<int, int> pageIndex, Dictionary<string, PdfObj> named, HashSet<int> visited)
    {
        // Items below depth 50 are dropped together with their whole subtree, not only the deepest
        // ones.
        if (level > 50) return; // guard against pathologically deep hierarchies
        // The loop ends on a missing Next, an object number already seen, or a reference that does
        // not resolve to a dictionary; all later siblings are lost in the last two cases.
        while (itemRef != null && visited.Add(itemRef.ObjNum) && doc.ResolveObject(itemRef) is PdfDict item)
        {
            var entry = new OutlineEntry { Level = level };
            if (item.Get("Title") is PdfStr title) entry.Title = title.DecodeText();
            entry.StartPageIndex = ResolvePage(doc, item, pageIndex, named);
            result.Add(entry);

            var first = item.GetRef("First");
            // Children are added right after their parent, so the result is in depth-first
            // document order with Level giving the nesting.
            if (first != null) Walk(doc, first, level + 1, result, pageIndex, named, visited);

            // Siblings are iterated off the loop head (not by recursing into them), so a long
            // Next chain never grows the stack. Only actual nesting (First) recurses, and that
            // depth is bounded by the guard above.
            itemRef = item.GetRef("Next");
        }
    }

    private static int ResolvePage(PdfDocument doc, PdfDict item, Dictionary<int, int> pageIndex, Dictionary<string, PdfObj> named)
    {
        PdfObj dest = item.Get("Dest");
        if (dest == null)
        {
            var action = doc.ResolveIfRef(item.Get("A")) as PdfDict;
            // Only GoTo actions are followed. Other action types leave dest null and the entry
            // gets -1.
            if (action != null && action.GetName("S") == "GoTo") dest = action.Get("D");
        }
        return ResolveDestToPageIndex(doc, dest, pageIndex, named, 0);
    }

    private static int ResolveDestToPageIndex(PdfDocument doc, PdfObj dest, Dictionary<int, int> pageIndex, Dictionary<string, PdfObj> named, int depth)
    {
        // The depth limit stops loops between named destinations that point at each other.
        if (dest == null || depth > 10) return -1;
        dest = doc.ResolveIfRef(dest);
        if (dest is PdfArray arr && arr.Count > 0)
        {
            var target = arr[0];
            if (target is PdfRef pr) return pageIndex.TryGetValue(pr.ObjNum, out var pi) ? pi : -1; // unknown page object
            // A bare integer is taken as a 0-based page number and is range-checked against the
            // page count.
            if (target is PdfInt n) return n.Value >= 0 && n.Value < doc.Pages.Count ? (int)n.Value : -1; // page number outside the document
            return -1;
        }
        if (dest is PdfDict indirectDest) return ResolveDestToPageIndex(doc, indirectDest.Get("D"), pageIndex, named, depth + 1); // /D-wrapped destination
        if (dest is PdfName dn && named.TryGetValue(dn.Value, out var p)) return ResolveDestToPageIndex(doc, p, pageIndex, named, depth + 1);
        if (dest is PdfStr ds && named.TryGetValue(ds.Value, out var p2)) return ResolveDestToPageIndex(doc, p2, pageIndex, named, depth + 1);
        return -1;
    }

    /// <summary>Legacy /Dests dictionary plus the /Names/Dests name tree, flattened into one name→destination map.</summary>
    private static Dictionary<string, PdfObj> BuildNamedDestMap(PdfDocument doc, PdfDict catalog)
    {
        var map = new Dictionary<string, PdfObj>();
        if (doc.ResolveIfRef(catalog.Get("Dests")) is PdfDict legacy)
            foreach (var kv in legacy.Entries) if (!map.ContainsKey(kv.Key)) map[kv.Key] = kv.Value;
        if (doc.ResolveIfRef(catalog.Get("Names")) is PdfDict names)
            WalkNameTree(doc, names.Get("Dests"), map, 0, new HashSet<int>());
        return map;
    }

    private static void WalkNameTree(PdfDocument doc, PdfObj nodeObj, Dictionary<string, PdfObj> map, int depth, HashSet<int> visitedRefs)
    {
        if (depth > 50) return;
        // Only indirect nodes are tracked. Inline kids are bounded by the depth limit instead.
        if (nodeObj is PdfRef nr && !visitedRefs.Add(nr.ObjNum)) return; // cyclic Kids
        if (doc.ResolveIfRef(nodeObj) is not PdfDict node) return;
        if (doc.ResolveIfRef(node.Get("Names")) is PdfArray names)
            for (int i = 0; i + 1 < names.Count; i += 2)
            {
                string key = names[i] is PdfStr s ? s.Value : names[i] is PdfName nm ? nm.Value : null;
                if (key != null && !map.ContainsKey(key)) map[key] = names[i + 1];
            }
        if (doc.ResolveIfRef(node.Get("Kids")) is PdfArray kids)
            foreach (var kid in kids.Items) WalkNameTree(doc, kid, map, depth + 1, visitedRefs);
    }
}
