using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Seltevan.PdfEditor.Engine;

/// <summary>Applies one page of a stamp document to the pages of a target document</summary>
internal static class StampEngine
{
    /// <summary>Applies a stamp to a document, returning the changes as stream and object modifications</summary>
    public static StampEngineResult Apply(PdfDocument targetDoc, PdfDocument stampDoc, int stampPageNumber,
        bool overlay, double opacity, int[] pageRange)
    {
        StampEngineResult result = new();
        // Stamp pages are 1-based; 0 or a number past the last page is rejected before anything is
        // read or allocated.
        if (stampPageNumber < 1 || stampPageNumber > stampDoc.Pages.Count)
            throw new ArgumentException($"Stamp page {stampPageNumber} is out of range (1-{stampDoc.Pages.Count}).");

        PdfPage stampPage = stampDoc.Pages[stampPageNumber - 1];

        // Load the stamp page's content stream
        byte[] stampContent;
        // An unreadable or empty stamp content stream returns an empty result, so nothing is
        // stamped and no objects are written.
        try { stampContent = stampDoc.GetPageContentStreamData(stampPage); }
        catch { return result; }
        if (stampContent.Length == 0) return result;

        // Get stamp page resources
        PdfDict? stampResources = stampDoc.ResolveIfRef(stampPage.PageDict.Get("Resources")) as PdfDict;

        // Find max object number in target for allocating new objects
        int nextObjNum = 1;
        // New objects start one past the highest object number in the target's xref table, e.g.
        // keys 1..40 give 41, so copied stamp objects never reuse a target number.
        foreach (KeyValuePair<int, PdfCrossRefEntry> kv in targetDoc.XrefTable)
            if (kv.Key >= nextObjNum) nextObjNum = kv.Key + 1;

        ObjectModificationSink sink = new(nextObjNum);
        PdfObjectCopier copier = new(stampDoc, sink);

        // Build the prefixed copy of stamp resources - every entry is copied under a unique name that
        // is guaranteed not to collide with anything in the target, so no target resource is overwritten
        // and the stamp's own resources (which it references itself) still resolve
        string prefix = UnusedPrefix(targetDoc, stampResources, stampDoc, pageRange);
        (Dictionary<string, Dictionary<string, PdfObj>> stampResourceDict, byte[] stampContentFinal) =
            PrepareStampContent(stampResources, stampContent, opacity, copier, prefix);

        // The copier has finished writing into the sink once PrepareStampContent returns, so every
        // copied stamp object is known here and is added once, not once per page.
        result.ObjectModifications.AddRange(sink.Modifications);

        // Box geometry: the stamp is positioned by its visible rectangle
        double[] stampBox = VisibleBox(stampDoc, stampPage);

        // Stamp each target page
        foreach (PdfPage target in targetDoc.Pages)
        {
            // A null page range stamps every page; otherwise only pages whose 1-based number is
            // listed are stamped.
            if (pageRange != null && Array.IndexOf(pageRange, target.PageNumber) < 0) continue;

            byte[] currentTargetContent;
            // A target page whose content cannot be read is skipped and is not counted in
            // PagesStamped.
            try { currentTargetContent = targetDoc.GetPageContentStreamData(target); }
            catch { continue; }

            // Shift the stamp so its visible origin lands on the target's visible origin
            double[] targetBox = VisibleBox(targetDoc, target);
            // The offset maps the stamp's visible lower-left onto the target's, e.g. stamp box
            // starting at (0,0) and target crop at (36,36) shifts by (36,36).
            byte[] shifted = Translated(stampContentFinal,
                targetBox[0] - stampBox[0], targetBox[1] - stampBox[1]);

            byte[] newContentData;
            // Overlay isolates the existing target content so its leftover state cannot move or
            // clip the stamp drawn after it; underlay draws the stamp first and relies on the
            // stamp already being isolated.
            if (overlay)
                newContentData = ConcatWithNewline(Isolated(currentTargetContent), shifted);
            else
                newContentData = ConcatWithNewline(shifted, currentTargetContent);

            // Merge resources
            PdfDict newPageDict = MergePageResources(targetDoc, target, stampResourceDict);

            // Write modified target content stream back
            PdfRef? contentRef = targetDoc.GetPageContentStreamRef(target);
            // With a single referenced content stream that stream is rewritten in place, and the
            // page dict keeps its original /Contents value because MergePageResources leaves it
            // out.
            if (contentRef != null)
            {
                result.StreamModifications.Add(new StreamModification
                {
                    PageNumber = target.PageNumber, ContentStreamRef = contentRef,
                    NewStreamData = newContentData, ReplacementCount = 0,
                });
                newPageDict.Set("Contents", target.PageDict.Get("Contents"));
                result.ObjectModifications.Add(new ObjectModification
                {
                    ObjNum = target.PageRef.ObjNum, GenNum = target.PageRef.GenNum, NewObject = newPageDict,
                });
            }
            else
            {
                // Without a content stream reference, the new content and the merged page dict
                // travel together in the stream modification instead of as a separate object
                // modification.
                result.StreamModifications.Add(new StreamModification
                {
                    PageNumber = target.PageNumber, PageDictRef = target.PageRef,
                    OriginalPageDict = newPageDict, NewStreamData = newContentData, ReplacementCount = 0,
                });
            }
            result.PagesStamped++;
        }

        return result;
    }

    /// <summary>
    /// Copies every stamp resource into the target under prefixed names (both the page /Resources
    /// sub-dicts and the content-stream name operands are rewritten consistently), applies opacity by
    /// adding a copied ExtGState, and produces the dictionary and content to merge into each page.
    /// Prefixing all resources means nothing in the target can collide with the stamp's resources.
    /// </summary>
    private static (Dictionary<string, Dictionary<string, PdfObj>>, byte[]) PrepareStampContent(
        PdfDict? stampResources, byte[] stampContent, double opacity, PdfObjectCopier copier, string prefix)
    {
        Dictionary<string, Dictionary<string, PdfObj>> dict = new(); // category -> prefixedName -> copied object
        Dictionary<string, string> nameMap = new(); // originalName -> prefixedName (applies across categories)

        if (stampResources != null)
        {
            foreach (KeyValuePair<string, PdfObj> catKv in stampResources.Entries)
            {
                PdfDict? catDict = copier.Source.ResolveIfRef(catKv.Value) as PdfDict;
                if (catDict == null) continue;

                Dictionary<string, PdfObj> merged = new();
                foreach (KeyValuePair<string, PdfObj> entry in catDict.Entries)
                {
                    string prefixed = prefix + entry.Key;
                    // The map is keyed by name alone, so a name used in two categories maps to one
                    // prefixed name; this works because one prefix is applied to every name.
                    nameMap[entry.Key] = prefixed;
                    merged[prefixed] = copier.CopyValue(entry.Value);
                }

                if (merged.Count > 0) dict[catKv.Key] = merged;
            }
        }

        // Opacity of 1 or more adds no ExtGState; below 1 the fill (ca) and stroke (CA) alpha are
        // set to the value rounded to 4 places, e.g. 0.33333 becomes 0.3333.
        if (opacity < 1)
        {
            if (!dict.ContainsKey("ExtGState")) dict["ExtGState"] = new Dictionary<string, PdfObj>();
            PdfDict gs = new();
            gs.Set("Type", new PdfName("ExtGState"));
            gs.Set("ca", new PdfReal(Math.Round(opacity, 4)));
            gs.Set("CA", new PdfReal(Math.Round(opacity, 4)));
            dict["ExtGState"][prefix + "OpGS"] = gs;
        }

        // Rewrite name operands with a lookahead so /F1 never matches inside /F12
        string contentStr = Encoding.GetEncoding("iso-8859-1").GetString(stampContent);
        // The lookahead needs a delimiter after the name, so "/F1 " is rewritten but "/F12" is
        // left for its own entry.
        foreach (KeyValuePair<string, string> kv in nameMap)
            contentStr = Regex.Replace(contentStr,
                "/" + Regex.Escape(kv.Key) + @"(?=[\s/\[\]<>(])", "/" + kv.Value);

        StringBuilder sb = new();
        // The gs operator comes before the stamp content so the opacity covers everything the
        // stamp draws, and the Isolated wrapper keeps it from reaching the target.
        if (opacity < 1) sb.Append("/" + prefix + "OpGS gs\n");
        sb.Append(contentStr);

        // The stamp content is always isolated so its graphics state cannot leak into the target
        byte[] isolatedContent = Isolated(Encoding.GetEncoding("iso-8859-1").GetBytes(sb.ToString()));

        return (dict, isolatedContent);
    }

    /// <summary>Concatenates two content streams separated by a newline</summary>
    private static byte[] ConcatWithNewline(byte[] first, byte[] second)
    {
        // Four spare bytes are allocated but only one separator is written, so the buffer is
        // trimmed to the bytes actually used.
        byte[] merged = new byte[first.Length + second.Length + 4];
        int pos = 0;
        Array.Copy(first, 0, merged, pos, first.Length);
        pos += first.Length;
        merged[pos++] = 0x0A;
        Array.Copy(second, 0, merged, pos, second.Length);
        pos += second.Length;
        return TrimToLength(merged, pos);
    }

    /// <summary>
    /// Wraps content in q ... Q, with an extra leading q for every point where the content's own Q
    /// operators dip below balance and an extra trailing Q for every q it leaves open, so the
    /// content's graphics state (e.g. a scaled CTM or a clip path) cannot leak into what follows.
    /// </summary>
    private static byte[] Isolated(byte[] content)
    {
        int depth = 0;
        int minDepth = 0;
        try
        {
            List<ContentOperator> ops = ContentStreamParser.Parse(content);
            for (int i = 0; i < ops.Count; i++)
            {
                if (ops[i].Operator == "q")
                {
                    depth++;
                }
                else if (ops[i].Operator == "Q")
                {
                    depth--;
                    // minDepth records how far unmatched Q operators fall below the starting
                    // level, e.g. "Q Q q" gives minDepth -2 and depth -1.
                    if (depth < minDepth) minDepth = depth;
                }
            }
        }
        catch { depth = 0; minDepth = 0; } // unparseable: fall back to a bare q ... Q

        // One wrapping q plus one for each unmatched Q; trailing Q count closes all of them plus
        // any q left open. For "Q Q q": 3 leading, 2 trailing, with the content's net -1 bringing
        // the level back to zero.
        int leadingQ = 1 - minDepth;
        int trailingQ = leadingQ + depth;
        StringBuilder sb = new();
        for (int i = 0; i < leadingQ; i++) sb.Append("q\n");
        byte[] head = Encoding.ASCII.GetBytes(sb.ToString());
        sb.Clear();
        sb.Append('\n');
        for (int i = 0; i < trailingQ; i++) sb.Append("Q\n");
        byte[] tail = Encoding.ASCII.GetBytes(sb.ToString());

        byte[] wrapped = new byte[head.Length + content.Length + tail.Length];
        Array.Copy(head, 0, wrapped, 0, head.Length);
        Array.Copy(content, 0, wrapped, head.Length, content.Length);
        Array.Copy(tail, 0, wrapped, head.Length + content.Length, tail.Length);
        return wrapped;
    }

    /// <summary>Prepends a translation so content drawn at stamp coordinates lands shifted by (dx,dy)</summary>
    private static byte[] Translated(byte[] stamp, double dx, double dy)
    {
        // Shifts below 0.001 in both directions are treated as none, and the content is returned
        // unchanged with no extra q/cm/Q.
        if (Math.Abs(dx) < 0.001 && Math.Abs(dy) < 0.001) return stamp;
        byte[] head = Encoding.ASCII.GetBytes("q\n1 0 0 1 " + Fmt(dx) + " " + Fmt(dy) + " cm\n");
        byte[] tail = Encoding.ASCII.GetBytes("Q\n");
        byte[] result = new byte[head.Length + stamp.Length + tail.Length];
        Array.Copy(head, 0, result, 0, head.Length);
        Array.Copy(stamp, 0, result, head.Length, stamp.Length);
        Array.Copy(tail, 0, result, head.Length + stamp.Length, tail.Length);
        return result;
    }

    private static string Fmt(double v)
    {
        // Invariant culture keeps the decimal separator a period; "0.####" allows at most four
        // decimals and no trailing zeros, e.g. 36.5 becomes "36.5".
        return Math.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>A page's visible area: the page box clipped to /CropBox, or the page box alone when the crop box is missing or unreadable</summary>
    private static double[] VisibleBox(PdfDocument doc, PdfPage page)
    {
        double[] media = ContentGeometry.GetPageBox(doc, page);
        PdfArray? crop = doc.GetInheritedAttribute(page.PageDict, "CropBox") as PdfArray;
        if (crop == null || crop.Count < 4) return media;

        double[] c = new double[4];
        for (int i = 0; i < 4; i++)
        {
            PdfObj obj = doc.ResolveIfRef(crop[i]);
            // Any non-numeric crop entry makes the whole crop box ignored, not just that
            // coordinate.
            if (obj is PdfInt v) c[i] = v.Value;
            else if (obj is PdfReal r) c[i] = r.Value;
            else return media;
        }
        // The crop corners are normalised with Min/Max and then clipped to the page box, e.g. crop
        // [600 0 0 800] on media [0 0 612 792] gives [0 0 600 792].
        double llx = Math.Max(Math.Min(c[0], c[2]), media[0]);
        double lly = Math.Max(Math.Min(c[1], c[3]), media[1]);
        double urx = Math.Min(Math.Max(c[0], c[2]), media[2]);
        double ury = Math.Min(Math.Max(c[1], c[3]), media[3]);
        // A crop box with no overlap of positive area with the page box falls back to the page
        // box.
        return urx > llx && ury > lly ? new[] { llx, lly, urx, ury } : media;
    }

    /// <summary>First "_S_"/"_S2_" style prefix whose copies of stamp resource names cannot collide with the target</summary>
    private static string UnusedPrefix(PdfDocument targetDoc, PdfDict? stampResources,
        PdfDocument stampDoc, int[] pageRange)
    {
        HashSet<string> targetNames = new(StringComparer.Ordinal);
        foreach (PdfPage page in targetDoc.Pages)
        {
            // Only the pages that will be stamped are checked for name collisions, matching the
            // filter in Apply.
            if (pageRange != null && Array.IndexOf(pageRange, page.PageNumber) < 0) continue;
            PdfDict? res = targetDoc.GetInheritedAttribute(page.PageDict, "Resources") as PdfDict;
            if (res == null) continue;
            foreach (KeyValuePair<string, PdfObj> cat in res.Entries)
            {
                PdfDict? catDict = targetDoc.ResolveIfRef(cat.Value) as PdfDict;
                if (catDict == null) continue;
                foreach (KeyValuePair<string, PdfObj> kv in catDict.Entries) targetNames.Add(kv.Key);
            }
        }

        // "OpGS" is always checked, even when opacity is 1, so the opacity ExtGState name cannot
        // collide whenever it is added.
        List<string> stampNames = new() { "OpGS" };
        if (stampResources != null)
        {
            foreach (KeyValuePair<string, PdfObj> cat in stampResources.Entries)
            {
                PdfDict? catDict = stampDoc.ResolveIfRef(cat.Value) as PdfDict;
                if (catDict == null) continue;
                foreach (KeyValuePair<string, PdfObj> kv in catDict.Entries) stampNames.Add(kv.Key);
            }
        }

        for (int i = 1; ; i++)
        {
            // Prefixes are tried in order _S_, _S2_, _S3_ and so on; the loop ends at the first
            // with no collision, and since target names are finite it always ends.
            string prefix = i == 1 ? "_S_" : "_S" + i + "_";
            bool collision = false;
            foreach (string name in stampNames)
                if (targetNames.Contains(prefix + name)) { collision = true; break; }
            if (!collision) return prefix;
        }
    }

    private static byte[] TrimToLength(byte[] data, int length)
    {
        if (data.Length == length) return data;
        byte[] result = new byte[length];
        Array.Copy(data, result, length);
        return result;
    }

    private static PdfDict MergePageResources(PdfDocument targetDoc, PdfPage page,
        Dictionary<string, Dictionary<string, PdfObj>> stampResources)
    {
        // Entries are copied by reference into a new dict, so the original page dict is left as it
        // was.
        PdfDict newPageDict = new();

        // Copy page dict entries except /Resources and /Contents
        foreach (KeyValuePair<string, PdfObj> kv in page.PageDict.Entries)
            if (kv.Key != "Resources" && kv.Key != "Contents")
                newPageDict.Set(kv.Key, kv.Value);

        // Resources inherited from a parent node are read here and written onto the page itself,
        // so the new page dict carries the full resource set.
        PdfDict? existingRes = targetDoc.GetInheritedAttribute(page.PageDict, "Resources") as PdfDict;
        PdfDict newRes = new();

        // Copy existing resources
        if (existingRes != null)
            foreach (KeyValuePair<string, PdfObj> kv in existingRes.Entries)
                newRes.Set(kv.Key, kv.Value);

        // Merge stamp resources - the copies are uniquely prefixed, so merging never replaces anything
        foreach (KeyValuePair<string, Dictionary<string, PdfObj>> catKv in stampResources)
        {
            // Categories in the stamp are rebuilt as direct dicts holding the target's entries
            // plus the prefixed copies; categories the stamp lacks keep their original values,
            // which may be indirect references.
            PdfDict? existing = existingRes != null
                ? targetDoc.ResolveIfRef(existingRes.Get(catKv.Key)) as PdfDict : null;
            PdfDict merged = new();

            if (existing != null)
                foreach (KeyValuePair<string, PdfObj> kv in existing.Entries)
                    merged.Set(kv.Key, kv.Value);

            foreach (KeyValuePair<string, PdfObj> kv in catKv.Value)
                merged.Set(kv.Key, kv.Value);

            newRes.Set(catKv.Key, merged);
        }

        newPageDict.Set("Resources", newRes);
        return newPageDict;
    }
}
