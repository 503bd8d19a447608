/*
 * Erases the content that falls inside page rectangles and can draw a background, an image and
 * text into those rectangles. It can also move or stretch chosen paths, text blocks and images. It
 * does not write the document: it produces stream and object modifications. All work is kept in a
 * Session found through the stream-modification list, with one PageState per page and one
 * FormState per Form XObject. Operators are parsed once, then marked Deleted or Modified in place,
 * and added operators wait in prefix and suffix maps. Flush turns a page's state into
 * modifications: its forms first (rewritten in place or cloned), then the content stream with any
 * appended tail, then the page dictionary with merged resources. Apply groups edits by page,
 * erases, places replacements and flushes once at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace Seltevan.PdfEditor.Engine
{
    internal static class RegionEditEngine
    {
        /// <summary>
        /// Joined with the image's object number in CreateImageResource to form the XObject
        /// resource name, so two images placed in one run get distinct names.
        /// </summary>
        private const string ImageResourcePrefix = "_R_Im";
        /// <summary>
        /// Joined with the font dictionary's object number to form the /Font resource name used by
        /// the text Tf operator.
        /// </summary>
        private const string FontResourcePrefix = "_R_F";
        private const double LineHeightFactor = 1.2;
        /// <summary>
        /// Distance from a line's top to its baseline as a fraction of the font size: at size 20
        /// the baseline sits 15 units below the line top.
        /// </summary>
        private const double AscentEm = 0.75;
        /// <summary>
        /// CountDrawsIn gives up once depth exceeds this, so nesting levels 0 through 8 are scanned
        /// and deeper Form XObjects are not counted.
        /// </summary>
        private const int FormNestingWalkDepth = 8;

        /// <summary>
        /// Name under which AppendToPageContent registers OpaqueState in the page's /ExtGState
        /// dictionary. Each call writes it again, so a page entry of the same name is overwritten.
        /// </summary>
        internal const string OpaqueStateName = "__RE_GS";
        /// <summary>
        /// Turns generated operator text into bytes at one byte per character. EncodeWinAnsi emits
        /// only characters 0 to 255, so each maps to exactly one byte.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");

        // Per-document working state: several calls on the same modification list merge into
        // the same stream modification for a page instead of producing one per call.
        private sealed class Session
        {
            /// <summary>
            /// Keyed by one-based page number. GetPageState fills it on first touch, and later
            /// calls get the same PageState back.
            /// </summary>
            public readonly Dictionary<int, PageState> Pages = new Dictionary<int, PageState>();
            /// <summary>
            /// Pages in the order they were first touched. FlushPending flushes them in this order,
            /// so modifications appear in that order too.
            /// </summary>
            public readonly List<PageState> Order = new List<PageState>();
            /// <summary>
            /// Base font name to the object number of the font dictionary already written to the
            /// sink. Later text replacements with the same face reuse that object on every page of
            /// the session.
            /// </summary>
            public readonly Dictionary<string, int> Fonts = new Dictionary<string, int>();
            /// <summary>
            /// Under EditInPlace a shared form reached from several pages must edit one operator
            /// list. This maps the form's object number to that single FormState.
            /// </summary>
            public readonly Dictionary<int, FormState> InPlaceForms = new Dictionary<int, FormState>();
            // True while an operation applies many edits: pages and forms are materialized
            // once, by FlushPending, instead of after every call.
            public bool Defer;
        }

        /// <summary>
        /// The key is the List&lt;StreamModification&gt; instance. Callers passing the same list
        /// share pages, forms and fonts. A new list starts from an empty Session, and the entry
        /// goes away once the list is unreachable.
        /// </summary>
        private static readonly ConditionalWeakTable<object, Session> Sessions =
            new ConditionalWeakTable<object, Session>();

        /// <summary>
        /// Everything pending for one page: the parsed operators and their edits, bytes to append,
        /// resource entries to merge, the forms reached from the page, and the modifications
        /// already registered for it.
        /// </summary>
        private sealed class PageState
        {
            public Session Owner;
            /// <summary>
            /// Bytes appended after the page content. Each AppendToPageContent call adds one chunk
            /// wrapped in q ... Q, and Flush writes the tail after the possibly rebuilt body.
            /// </summary>
            public readonly List<byte> Tail = new List<byte>();
            /// <summary>
            /// Pending resource entries keyed by resource name. BuildPageDictWithResources merges
            /// them over the page's existing ones, so a later entry of the same name wins.
            /// </summary>
            public readonly Dictionary<string, PdfObj> XObjects = new Dictionary<string, PdfObj>();
            public readonly Dictionary<string, PdfObj> Fonts = new Dictionary<string, PdfObj>();
            public readonly Dictionary<string, PdfObj> ExtGStates = new Dictionary<string, PdfObj>();
            /// <summary>
            /// Forms reached from this page, keyed by object number. Under EditInPlace a shared
            /// form's entry is the same object as in Session.InPlaceForms.
            /// </summary>
            public readonly Dictionary<int, FormState> Forms = new Dictionary<int, FormState>();
            /// <summary>
            /// Original form object number to its clone's number. It is filled by FlushForms under
            /// the Clone policy and kept, so later flushes reuse the same numbers instead of
            /// allocating new ones.
            /// </summary>
            public readonly Dictionary<int, int> CloneNums = new Dictionary<int, int>();
            public PdfPage Page;
            /// <summary>
            /// Decoded page content as read on first touch. Every rebuild and every CTM scan starts
            /// from these bytes, never from an earlier rebuild.
            /// </summary>
            public byte[] BaseContent = new byte[0];
            /// <summary>
            /// Set when the content could not be read. Flush then drops content changes with a
            /// warning, but resource changes are still written.
            /// </summary>
            public bool BaseUnreadable;
            /// <summary>
            /// Parsed lazily by whichever operation needs it first. Edits flag operators here, so
            /// deletions and moves made by several calls accumulate in one list.
            /// </summary>
            public List<ContentOperator> Ops;
            /// <summary>
            /// Operator index to operators inserted before it by Materialize (for example q and cm
            /// ahead of a moved text block). SuffixOps go after the indexed operator.
            /// </summary>
            public Dictionary<int, List<ContentOperator>> PrefixOps;
            public Dictionary<int, List<ContentOperator>> SuffixOps;
            public bool ContentEdited;
            /// <summary>
            /// The single stream modification registered for this page. Later flushes replace its
            /// data instead of adding a second one.
            /// </summary>
            public StreamModification ContentMod;
            public ObjectModification PageDictMod;
            /// <summary>
            /// Cached inverse of the CTM left at the end of BaseContent, computed once by
            /// AppendToPageContent. It is null when there is nothing to undo.
            /// </summary>
            public Matrix3x2? Inverse;
            public bool InverseComputed;
            public bool ResourcesChanged;
            /// <summary>
            /// Set by DeleteItems. The move and stretch methods read it to decide whether shared
            /// forms may be edited.
            /// </summary>
            public SharedFormPolicy Policy;
        }

        /// <summary>
        /// One Form XObject being edited: its decoded data, its parsed and flagged operators, and
        /// the stream modification registered for it when it is rewritten in place.
        /// </summary>
        private sealed class FormState
        {
            public byte[] BaseData = new byte[0];
            public int ObjNum;
            public PdfStream Stream;
            public List<ContentOperator> Ops;
            public Dictionary<int, List<ContentOperator>> PrefixOps;
            public Dictionary<int, List<ContentOperator>> SuffixOps;
            /// <summary>
            /// Copied from the first item found in the form (ContentItem.FormIsShared). Under the
            /// Clone policy, an edited shared form is cloned instead of being rewritten.
            /// </summary>
            public bool Shared;
            /// <summary>
            /// Chain of form object numbers leading to this form. Under Clone, FlushForms clones
            /// every entry of it together with the form itself.
            /// </summary>
            public int[] FormPath = ContentItem.EmptyFormPath;
            public bool Edited;
            public StreamModification Mod;
        }

        /// <summary>
        /// One path operator range [Start, End] and the subpaths selected in it. Total is the
        /// largest SubpathCount reported, and ItemCount is how many items were merged into the
        /// range.
        /// </summary>
        private sealed class PathRange
        {
            public int Start;
            public int End;
            public int Total;
            public int ItemCount;
            public readonly HashSet<int> Subpaths = new HashSet<int>();
        }

        /// <summary>
        /// Like PathRange, for moving. All is set when a clip item is in the group, so every
        /// subpath moves. Ctm comes from the first item of the range.
        /// </summary>
        private sealed class ShiftRange
        {
            public int Start;
            public int End;
            public int ItemCount;
            public bool All;
            public Matrix3x2 Ctm = Matrix3x2.Identity;
            public readonly HashSet<int> Subpaths = new HashSet<int>();
        }

        internal sealed class PlacedImage
        {
            public PdfRef Reference;
            public int PixelWidth;
            public int PixelHeight;
            public string ResourceName = string.Empty;
        }

        /// <summary>
        /// Returns the Session for this modification list, creating an empty one on first use.
        /// </summary>
        private static Session GetSession(List<StreamModification> streamMods)
        {
            return Sessions.GetValue(streamMods, _ => new Session());
        }

        // Defer the end-of-delete flush until the caller says so (FlushPending).
        internal static void BeginDeferredFlush(List<StreamModification> streamMods)
        {
            GetSession(streamMods).Defer = true;
        }

        // Materialize every page the operation touched, once.  A no-op when nothing
        // was deferred.
        internal static void FlushPending(PdfDocument doc, List<StreamModification> streamMods,
            List<ObjectModification> objectMods, ObjectModificationSink sink, List<string> warnings)
        {
            // Under Defer, each call only marks operators. Here every touched page is written
            // exactly once.
            Session session = GetSession(streamMods);
            if (!session.Defer) return;
            // Cleared before flushing, so any later call on the same list flushes its page
            // straight away again.
            session.Defer = false;
            // Order holds every page of the session, including pages flushed earlier. Flushing
            // such a page again only replaces the data of its existing ContentMod and PageDictMod.
            for (int i = 0; i < session.Order.Count; i++)
                Flush(doc, session.Order[i], streamMods, objectMods, sink, warnings);
        }

        private static PageState GetPageState(Session session, PdfDocument doc, PdfPage page)
        {
            PageState ps;
            // The null check lets a slot that holds null be replaced by a fresh state.
            if (session.Pages.TryGetValue(page.PageNumber, out ps) && ps != null)
                return ps;

            ps = new PageState { Owner = session, Page = page };
            // If reading fails the page still gets a state with empty content. Resource changes
            // can proceed, and Flush refuses content changes for it.
            try { ps.BaseContent = doc.GetPageContentStreamData(page); }
            catch { ps.BaseContent = new byte[0]; ps.BaseUnreadable = true; }
            session.Pages[page.PageNumber] = ps;
            session.Order.Add(ps);
            return ps;
        }

        public static RegionEditEngineResult Apply(PdfDocument doc, IList<PdfRegionEdit> edits, PdfRegionEditOptions options)
        {
            var result = new RegionEditEngineResult();
            // A null document, no edits or an empty list give an empty result with no
            // modifications.
            if (doc == null || edits == null || edits.Count == 0) return result;
            if (options == null) options = new PdfRegionEditOptions();

            // One sink for the whole call, so images, fonts and clones all draw object numbers
            // from the same counter.
            ObjectModificationSink sink = CreateObjectSink(doc);

            // One pass per page: every region edit on the page is matched against one shared
            // extraction, so repeated edits register as a single page-dictionary modification
            // (keyed by object number) and a single content-stream modification.
            BeginDeferredFlush(result.StreamModifications);
            // Pages are processed in the order their first edit appears, and each page's edits
            // keep their input order.
            var pageOrder = new List<int>();
            var editsByPage = new Dictionary<int, List<PdfRegionEdit>>();
            for (int i = 0; i < edits.Count; i++)
            {
                PdfRegionEdit edit = edits[i];
                List<PdfRegionEdit> list;
                if (!editsByPage.TryGetValue(edit.PageNumber, out list))
                {
                    list = new List<PdfRegionEdit>();
                    editsByPage[edit.PageNumber] = list;
                    pageOrder.Add(edit.PageNumber);
                }
                list.Add(edit);
            }

            // SplitSubpaths reports each subpath as its own item, so one part of a compound path
            // can be erased alone. DetectSharedForms fills FormIsShared, which the shared-form
            // policy depends on.
            var opts = new ContentGeometryOptions
            {
                IncludeText = options.EraseText,
                IncludeImages = options.EraseImages,
                IncludePaths = options.ErasePaths,
                IncludeContours = false,
                SplitSubpaths = true,
                DetectSharedForms = true
            };
            for (int pi = 0; pi < pageOrder.Count; pi++)
            {
                int pageNumber = pageOrder[pi];
                PdfPage page = doc.Pages[pageNumber - 1];
                List<PdfRegionEdit> pageEdits = editsByPage[pageNumber];

                List<ContentItem> all;
                try
                {
                    // A single extraction per page serves every region, so item identities stay
                    // comparable across regions.
                    all = ContentGeometry.Extract(doc, page, opts);
                }
                catch (Exception ex)
                {
                    // The page is kept with no items, so its replacements are still drawn.
                    result.Warnings.Add("Page " + pageNumber + ": content could not be analysed (" + ex.Message + "); nothing erased.");
                    all = new List<ContentItem>();
                }

                // The floor keeps the area-fraction test defined for a zero-sized page. With 1e-9,
                // any item with real area is then too large to be selected by overlap.
                double pageArea = Math.Max(1e-9, page.Width * page.Height);
                var selected = new List<ContentItem>();
                // An item matched by several regions is selected and counted once. An item
                // rejected by one region can still be taken by a later one.
                var consumed = new HashSet<ContentItem>();
                for (int ri = 0; ri < pageEdits.Count; ri++)
                {
                    // Regions given with negative width or height are normalized first.
                    double[] region = ToBounds(pageEdits[ri].Region);
                    for (int i = 0; i < all.Count; i++)
                    {
                        ContentItem it = all[i];
                        if (consumed.Contains(it)) continue;
                        if (!IsSelected(it, region, options, pageArea)) continue;
                        consumed.Add(it);
                        selected.Add(it);
                    }
                }

                if (selected.Count > 0)
                {
                    // With the session deferred, this only flags operators and records form
                    // states; nothing is written yet.
                    RegionDeleteStats stats = DeleteItems(doc, page, selected,
                        options.SharedForms, result.StreamModifications,
                        result.ObjectModifications, sink, result.Warnings);
                    result.PathsErased += stats.Paths;
                    result.TextItemsErased += stats.TextRuns;
                    result.ImagesErased += stats.Images;
                    result.ItemsErased += stats.Total;
                }

                // Replacements are appended after the page's deletions, in input order.
                for (int ri = 0; ri < pageEdits.Count; ri++)
                {
                    // A replacement is placed whether or not anything was erased in its region.
                    PdfRegionReplacement replacement = pageEdits[ri].Replacement;
                    if (replacement != null)
                        PlaceReplacement(doc, page, pageEdits[ri].Region, replacement, sink, result);
                }
            }
            // Writes every touched page: forms, content stream, then page dictionary.
            FlushPending(doc, result.StreamModifications, result.ObjectModifications, sink, result.Warnings);
            // Sink objects (images, soft masks, fonts, clones) are appended after the page
            // modifications that refer to them.
            CollectNewObjects(sink, result.ObjectModifications);
            return result;
        }

        // Fresh object numbers continue whatever the document already contains, so new
        // objects never collide with existing ones.
        internal static ObjectModificationSink CreateObjectSink(PdfDocument doc)
        {
            // For example, xref keys 1 to 40 and 57 give 58. An empty table gives 1.
            int next = 1;
            foreach (KeyValuePair<int, PdfCrossRefEntry> e in doc.XrefTable)
                if (e.Key >= next) next = e.Key + 1;
            return new ObjectModificationSink(next);
        }

        // Fold every object the sink has written into the document's object modifications.
        internal static void CollectNewObjects(ObjectModificationSink sink, List<ObjectModification> objectMods)
        {
            // Either list may be null, in which case nothing is copied.
            if (sink == null || objectMods == null) return;
            foreach (ObjectModification mod in sink.Modifications)
                objectMods.Add(mod);
        }

        // X1,Y1,X2,Y2 with edges normalized.
        private static double[] ToBounds(PdfRect r)
        {
            // For X=100 and Width=-20, the corners come out as x1=80 and x2=100.
            double x1 = r.X, y1 = r.Y, x2 = r.X + r.Width, y2 = r.Y + r.Height;
            if (x2 < x1) { double t = x1; x1 = x2; x2 = t; }
            if (y2 < y1) { double t = y1; y1 = y2; y2 = t; }
            return new double[] { x1, y1, x2, y2 };
        }

        // ---- Selection -----------------------------------------------------

        private static bool IsSelected(ContentItem it, double[] region, PdfRegionEditOptions o, double pageArea)
        {
            if (it.IsClip)
                return false; // clips are never erased, even inside the rectangle

            // Items whose Marks flag is false are never selected, whatever the options.
            if (!it.Marks)
                return false;

            switch (it.Kind)
            {
                case ContentItemKind.Path:
                case ContentItemKind.Shading:
                    if (!o.ErasePaths) return false;
                    break;
                case ContentItemKind.Text:
                    if (!o.EraseText) return false;
                    // Render modes 3 (invisible) and 7 (clip only) paint no glyphs, so there is
                    // nothing visible to erase.
                    if (it.TextRenderMode == 3 || it.TextRenderMode == 7) return false;
                    // Empty show operators are already inert; touching them would only
                    // create spurious stream modifications.
                    if (string.IsNullOrEmpty(it.Text) && it.Width <= 0) return false;
                    break;
                case ContentItemKind.Image:
                case ContentItemKind.InlineImage:
                    if (!o.EraseImages) return false;
                    break;
                default:
                    return false;
            }

            // An item confined to a smaller clip is mostly invisible, so matching against
            // its full path box over-erases.
            if (it.ClipBounds != null && !ContentGeometry.RectsIntersect(it.ClipBounds, region))
                return false;

            // A negative tolerance counts as zero.
            double tol = o.Tolerance > 0 ? o.Tolerance : 0;
            // The region grows by tol on every side: 100..200 with tol 2 becomes 98..202.
            double x1 = region[0] - tol, y1 = region[1] - tol;
            double x2 = region[2] + tol, y2 = region[3] + tol;

            // Inside skips the area-fraction guard. An item that lies entirely inside the
            // region is taken whatever its size.
            if (o.Match == RegionMatchMode.Inside)
                return it.Bounds[0] >= x1 && it.Bounds[1] >= y1 && it.Bounds[2] <= x2 && it.Bounds[3] <= y2;

            // A fraction of 0.5 on a 612 by 792 page (area 484,704) rejects items larger than
            // 242,352 square units. A fraction of 0 or below turns the guard off.
            if (o.MaxItemAreaFraction > 0 && it.Area > o.MaxItemAreaFraction * pageArea)
                return false; // background/page artwork is never mass-deleted by tolerance

            // Any overlap with the widened region, as judged by RectsIntersect, is enough in the
            // default match mode.
            return ContentGeometry.RectsIntersect(it.Bounds, new double[] { x1, y1, x2, y2 });
        }

        // ---- Deletion ------------------------------------------------------

        internal static RegionDeleteStats DeleteItems(PdfDocument doc, PdfPage page, IList<ContentItem> items,
            SharedFormPolicy policy, List<StreamModification> streamMods,
            List<ObjectModification> objectMods, ObjectModificationSink sink, List<string> warnings)
        {
            // Counts are per item: paths by path item or shading, text by show operator, images by
            // drawing operator.
            var stats = new RegionDeleteStats();
            if (doc == null || page == null || items == null || items.Count == 0)
                return stats;

            Session session = GetSession(streamMods);
            PageState ps = GetPageState(session, doc, page);
            // Stored on the page state, so later move and stretch calls on this page follow the
            // same policy.
            ps.Policy = policy;

            var pageItems = new List<ContentItem>();
            var formItems = new Dictionary<int, List<ContentItem>>();
            for (int i = 0; i < items.Count; i++)
            {
                ContentItem it = items[i];
                if (it == null || it.IsClip) continue; // a clip is never deleted
                // Items outside any form belong to the page's own content stream.
                if (it.FormPath == null || it.FormPath.Length == 0) { pageItems.Add(it); continue; }

                int objNum = it.StreamObjNum;
                // An item in a form without a usable stream object number is dropped with no
                // warning.
                if (objNum < 0) continue;
                // Skip leaves shared forms untouched. AddWarningOnce keeps the message to one copy
                // per form per page.
                if (it.FormIsShared && policy == SharedFormPolicy.Skip)
                {
                    AddWarningOnce(warnings, "Page " + page.PageNumber + ": Form XObject " + objNum
                        + " is shared with other pages and SharedForms=Skip; its content was left intact.");
                    continue;
                }
                List<ContentItem> list;
                // Items are grouped per form object number, so each form is parsed and marked
                // once.
                if (!formItems.TryGetValue(objNum, out list)) { list = new List<ContentItem>(); formItems[objNum] = list; }
                list.Add(it);
            }

            if (pageItems.Count > 0)
            {
                if (ps.Ops == null)
                {
                    // On a parse failure the list is empty, so every item fails MarkStream's range
                    // check and nothing is marked.
                    try { ps.Ops = ContentStreamParser.Parse(ps.BaseContent); }
                    catch { ps.Ops = new List<ContentOperator>(); }
                }
                List<ContentOperator> pageOps = ps.Ops;

                // Font resources are loaded only when text must be measured. A null form means the
                // page's own resources.
                StreamFonts pageFonts = HasText(pageItems) ? LoadStreamFonts(doc, page, null) : null;
                // PrefixOps goes by ref because MarkTextOps may create the dictionary to hold
                // line-move operators.
                RegionDeleteStats pageStats = MarkStream(doc, pageOps, ref ps.PrefixOps, pageItems, pageFonts,
                    warnings, page.PageNumber, "page content");
                if (pageStats.Total > 0) ps.ContentEdited = true;
                stats.Add(pageStats);
            }

            foreach (KeyValuePair<int, List<ContentItem>> kv in formItems)
            {
                // The first item supplies the shared flag and form path for the whole group.
                FormState fs = GetFormState(doc, ps, kv.Key, kv.Value[0], warnings);
                if (fs == null) continue;

                StreamFonts fonts = HasText(kv.Value) ? LoadStreamFonts(doc, page, fs.Stream) : null;
                RegionDeleteStats st = MarkStream(doc, fs.Ops, ref fs.PrefixOps, kv.Value, fonts,
                    warnings, page.PageNumber, "Form XObject " + fs.ObjNum);
                if (st.Total > 0) fs.Edited = true;
                stats.Add(st);

                // EditInPlace changes the one stream every page draws, so the warning spells out
                // that other pages change too.
                if (fs.Edited && fs.Shared && policy == SharedFormPolicy.EditInPlace)
                    AddWarningOnce(warnings, "Page " + page.PageNumber + ": Form XObject " + fs.ObjNum
                        + " is drawn by more than one page and SharedForms=EditInPlace; the erase affects every page that uses it.");
            }

            // Without deferral the page is written now. A later call on the same page replaces
            // what this one registered.
            if (!session.Defer)
                Flush(doc, ps, streamMods, objectMods, sink, warnings);
            return stats;
        }

        private static bool HasText(List<ContentItem> items)
        {
            for (int i = 0; i < items.Count; i++)
                if (items[i].Kind == ContentItemKind.Text) return true;
            return false;
        }

        /// <summary>
        /// Returns the parsed, editable state of a form for this page, or null when the form cannot
        /// be resolved, decoded or parsed. In each of those cases its items are dropped.
        /// </summary>
        private static FormState GetFormState(PdfDocument doc, PageState ps, int objNum, ContentItem sample,
            List<string> warnings)
        {
            FormState existing;
            // Forms are looked up per page first, so a page never parses one form twice.
            if (ps.Forms.TryGetValue(objNum, out existing) && existing != null)
                return existing;

            // EditInPlace promises that one erase affects every page drawing the form, so a
            // form reached on several pages must resolve to one work slot, recorded once.
            bool inPlace = sample.FormIsShared && ps.Policy == SharedFormPolicy.EditInPlace;
            if (inPlace && ps.Owner.InPlaceForms.TryGetValue(objNum, out existing) && existing != null)
            {
                ps.Forms[objNum] = existing;
                return existing;
            }

            // The form is looked up with generation 0.
            var streamRef = new PdfRef(objNum, 0);
            PdfStream stream = doc.ResolveObject(streamRef) as PdfStream;
            if (stream == null) return null;

            byte[] data;
            try { data = stream.GetDecodedData(); }
            catch (Exception ex)
            {
                // A decode failure is reported. A parse failure below returns null with no
                // warning.
                warnings.Add("Form XObject " + objNum + " uses an unsupported filter (" + ex.Message + ") and could not be edited.");
                return null;
            }

            List<ContentOperator> ops;
            try { ops = ContentStreamParser.Parse(data); }
            catch { return null; }

            var fs = new FormState
            {
                ObjNum = objNum,
                Stream = stream,
                BaseData = data,
                Ops = ops,
                FormPath = sample.FormPath ?? ContentItem.EmptyFormPath,
                Shared = sample.FormIsShared
            };
            ps.Forms[objNum] = fs;
            // The first page to reach an in-place shared form registers it, and later pages pick
            // up this same object.
            if (inPlace) ps.Owner.InPlaceForms[objNum] = fs;

            // The count covers this page only. Forms drawn more than once here are flagged because
            // their edits show at every placement.
            int drawCount = CountFormDraws(doc, ps, objNum);
            if (drawCount > 1)
                warnings.Add("Page " + ps.Page.PageNumber + ": Form XObject " + objNum + " is drawn " + drawCount
                    + " times on this page; erasing inside it affects every placement.");
            return fs;
        }

        // Counts `Do` operators that draw the target form while walking the page's content
        // stream, recursing into every nested Form XObject with cycle protection.
        private static int CountFormDraws(PdfDocument doc, PageState ps, int targetObjNum)
        {
            // The page's own /Resources is used, or the inherited one when the page has none.
            PdfDict resources = doc.ResolveIfRef(ps.Page.PageDict.Get("Resources")) as PdfDict
                                ?? doc.GetInheritedAttribute(ps.Page.PageDict, "Resources") as PdfDict;
            if (resources == null) return 0;

            var visiting = new HashSet<int>();
            // Shares the page's operator list with the edits, and the Deleted flag is not
            // consulted while counting.
            if (ps.Ops == null)
            {
                try { ps.Ops = ContentStreamParser.Parse(ps.BaseContent); }
                catch { ps.Ops = new List<ContentOperator>(); }
            }
            // The walk starts at depth 0 with no forms on the recursion path.
            return CountDrawsIn(doc, ps.Ops, resources, targetObjNum, visiting, 0);
        }

        private static int CountDrawsIn(PdfDocument doc, byte[] content, PdfDict resources, int targetObjNum,
            HashSet<int> visiting, int depth)
        {
            // Byte overload: parses a nested form's data and counts in it. Unparsable data counts
            // as zero draws.
            if (depth > FormNestingWalkDepth || content == null || content.Length == 0) return 0;
            List<ContentOperator> ops;
            try { ops = ContentStreamParser.Parse(content); }
            catch { return 0; }
            return CountDrawsIn(doc, ops, resources, targetObjNum, visiting, depth);
        }

        private static int CountDrawsIn(PdfDocument doc, List<ContentOperator> ops, PdfDict resources,
            int targetObjNum, HashSet<int> visiting, int depth)
        {
            // The depth check here and in the byte overload bounds the recursion even without
            // cycles.
            if (depth > FormNestingWalkDepth || ops == null || ops.Count == 0) return 0;
            // Resources without an /XObject dictionary contribute no draws, so no nested form is
            // followed from them.
            PdfDict xobjects = doc.ResolveIfRef(resources.Get("XObject")) as PdfDict;
            if (xobjects == null) return 0;

            int draws = 0;
            for (int i = 0; i < ops.Count; i++)
            {
                if (ops[i].Operator != "Do") continue;
                List<PdfObj> operands = ops[i].Operands;
                // The XObject name is the last operand of Do.
                PdfName name = operands.Count >= 1 ? operands[operands.Count - 1] as PdfName : null;
                if (name == null) continue;
                PdfRef xref = xobjects.Get(name.Value) as PdfRef;
                if (xref == null) continue;

                // A direct draw of the target is counted and not descended into.
                if (xref.ObjNum == targetObjNum) { draws++; continue; }

                PdfStream child = doc.ResolveIfRef(xref) as PdfStream;
                // Images and anything else not of subtype Form are skipped.
                if (child == null || child.Dict.GetName("Subtype") != "Form") continue;
                int objNum = xref.ObjNum;
                // visiting holds the forms on the current recursion path, so a form that draws
                // itself, directly or through others, is not entered again.
                if (!visiting.Add(objNum)) continue;
                try
                {
                    byte[] decoded;
                    try { decoded = child.GetDecodedData(); }
                    catch { continue; }
                    // A child form without its own /Resources is resolved against the parent's.
                    PdfDict childRes = doc.ResolveIfRef(child.Dict.Get("Resources")) as PdfDict ?? resources;
                    draws += CountDrawsIn(doc, decoded, childRes, targetObjNum, visiting, depth + 1);
                }
                finally { visiting.Remove(objNum); }
            }
            return draws;
        }

        // Marks the operators of the selected items as deleted: images and shadings by
        // their own operator, paths per operator range, text through MarkTextOps.
        private static RegionDeleteStats MarkStream(PdfDocument doc, List<ContentOperator> ops,
            ref Dictionary<int, List<ContentOperator>> prefixOps, List<ContentItem> items,
            StreamFonts fonts, List<string> warnings, int pageNumber, string where)
        {
            var stats = new RegionDeleteStats();

            // Vector ops are grouped by their enclosing operator range so a multi-subpath
            // path and its construction operators are handled together.
            var pathRanges = new Dictionary<long, PathRange>();
            var textItems = new List<ContentItem>();

            for (int i = 0; i < items.Count; i++)
            {
                ContentItem it = items[i];
                // Items whose operator range does not fit the current list (including an empty
                // list after a parse failure) are skipped.
                if (it.OpStart < 0 || it.OpEnd >= ops.Count || it.OpEnd < it.OpStart) continue;

                switch (it.Kind)
                {
                    case ContentItemKind.Path:
                    {
                        // Start goes in the high 32 bits and End in the low 32 bits: start 3, end
                        // 7 gives 0x0000000300000007. Items of the same path share a key.
                        long key = ((long)it.OpStart << 32) ^ (uint)it.OpEnd;
                        PathRange pr;
                        if (!pathRanges.TryGetValue(key, out pr))
                        {
                            pr = new PathRange { Start = it.OpStart, End = it.OpEnd, Total = it.SubpathCount };
                            pathRanges[key] = pr;
                        }
                        // The largest SubpathCount among the merged items decides whether every
                        // subpath was chosen.
                        if (it.SubpathCount > pr.Total) pr.Total = it.SubpathCount;
                        if (it.SubpathIndices != null && it.SubpathIndices.Length > 0)
                        {
                            for (int j = 0; j < it.SubpathIndices.Length; j++) pr.Subpaths.Add(it.SubpathIndices[j]);
                        }
                        else pr.Subpaths.Add(it.SubpathIndex);
                        pr.ItemCount++;
                        break;
                    }
                    case ContentItemKind.Shading:
                        // An operator already deleted by an earlier call is not counted a second
                        // time.
                        if (ops[it.OpStart].Deleted) break;
                        ops[it.OpStart].Deleted = true;
                        stats.Paths++;
                        break;
                    case ContentItemKind.Image:
                    case ContentItemKind.InlineImage:
                        if (ops[it.OpStart].Deleted) break;
                        ops[it.OpStart].Deleted = true;
                        stats.Images++;
                        break;
                    case ContentItemKind.Text:
                        textItems.Add(it);
                        break;
                }
            }

            foreach (KeyValuePair<long, PathRange> kv in pathRanges)
            {
                PathRange pr = kv.Value;
                // A non-positive Total means the count is unknown and the whole path is taken.
                // With Total 3 and subpaths {0, 1, 2} the path is complete.
                bool allSelected = pr.Total <= 0 || pr.Subpaths.Count >= pr.Total;
                int removed = MarkPathRange(ops, pr, allSelected);
                // Paths counts items, not operators, because MarkPathRange returns the range's
                // item count.
                stats.Paths += removed;
            }

            // Text runs are handled last, after the text state walk in MarkTextOps.
            if (textItems.Count > 0)
                stats.TextRuns += MarkTextOps(doc, ops, ref prefixOps, textItems, fonts, warnings, pageNumber, where);

            return stats;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsConstructionOp(string op)
        {
            // m, l, c, v, y, re and h, the operators that build path geometry. Painting, clipping
            // and state operators are not in the set.
            switch (op)
            {
                case "re": case "c": case "h": case "l": case "m": case "v": case "y":
                    return true;
                default:
                    return false;
            }
        }

        // Marks the construction operators of the selected subpaths.  When the whole path
        // is selected, its painting operator (the range's last op) goes too.  Returns the
        // number of items the range held.
        private static int MarkPathRange(List<ContentOperator> ops, PathRange pr, bool allSelected)
        {
            // At least 1 is returned, even for a range with no counted items.
            int dropped = pr.ItemCount > 0 ? pr.ItemCount : 1;
            if (allSelected)
            {
                for (int i = pr.Start; i <= pr.End && i < ops.Count; i++)
                {
                    ContentOperator op = ops[i];
                    // Only construction operators and the final operator go. Color, line-width and
                    // other state operators inside the range stay, so later content keeps the same
                    // graphics state.
                    if (i != pr.End && !IsConstructionOp(op.Operator)) continue;
                    if (!op.Deleted) op.Deleted = true;
                }
                return dropped;
            }

            // In a partial erase the painting operator stays, so the subpaths that were not chosen
            // are still painted.
            int[] subOf = SubpathOpRanges(ops, pr.Start, pr.End);
            for (int i = pr.Start; i <= pr.End && i < ops.Count; i++)
            {
                int sp = subOf[i - pr.Start];
                // Operators outside any subpath (index -1), or belonging to an unchosen subpath,
                // are kept.
                if (sp < 0 || !pr.Subpaths.Contains(sp)) continue;
                ContentOperator op = ops[i];
                if (op.Deleted) continue;
                op.Deleted = true;
            }
            return dropped;
        }

        // Per-op subpath index for ops[start..end]; -1 marks an op that takes no part in
        // any subpath's geometry.
        internal static int[] SubpathOpRanges(List<ContentOperator> ops, int start, int end)
        {
            // A null list, a start out of range or end before start gives an empty array. An end
            // past the list is clamped to the last operator.
            if (ops == null || start < 0 || start >= ops.Count || end < start) return new int[0];
            if (end >= ops.Count) end = ops.Count - 1;
            var result = new int[end - start + 1];
            int current = -1;
            for (int i = start; i <= end; i++)
            {
                ContentOperator op = ops[i];
                string o = op.Operator;
                // Each m with two operands and each re with four starts a new subpath. For m l l h
                // m l f the result is 0 0 0 0 1 1 -1; an l before any m gets -1.
                if (o == "m" && op.Operands.Count >= 2) current++;
                else if (o == "re" && op.Operands.Count >= 4) current++;
                result[i - start] = IsConstructionOp(o) ? current : -1;
            }
            return result;
        }

        // ---- Translation / stretch -----------------------------------------

        // Translates the matched vector paths by a displacement expressed in page space;
        // each item's CTM maps it into its own stream's user space.  Text and images are
        // moved by TranslateTextBlocks and TranslateImages.
        internal static int TranslateSubpaths(PdfDocument doc, PdfPage page, IList<ContentItem> items,
            double dxPage, double dyPage,
            List<StreamModification> streamMods, List<ObjectModification> objectMods,
            ObjectModificationSink sink, List<string> warnings, bool includeClips = false)
        {
            if (doc == null || page == null || items == null || items.Count == 0) return 0;
            // A displacement under 1e-9 in both directions is treated as no move.
            if (Math.Abs(dxPage) < 1e-9 && Math.Abs(dyPage) < 1e-9) return 0;

            Session session = GetSession(streamMods);
            PageState ps = GetPageState(session, doc, page);

            var pageItems = new List<ContentItem>();
            var formItems = new Dictionary<int, List<ContentItem>>();
            for (int i = 0; i < items.Count; i++)
            {
                ContentItem it = items[i];
                // A clip path moves only when asked to.
                if (it == null || it.Kind != ContentItemKind.Path) continue;
                // Only path items are moved here; clips join only with includeClips.
                if (it.IsClip && !includeClips) continue;
                if (it.FormPath == null || it.FormPath.Length == 0) { pageItems.Add(it); continue; }

                int objNum = it.StreamObjNum;
                if (objNum < 0) continue;
                // Reads the policy stored by an earlier DeleteItems on this page.
                if (it.FormIsShared && ps.Policy == SharedFormPolicy.Skip)
                {
                    AddWarningOnce(warnings, "Page " + page.PageNumber + ": Form XObject " + objNum
                        + " is shared with other pages and SharedForms=Skip; its content was not moved.");
                    continue;
                }
                List<ContentItem> list;
                if (!formItems.TryGetValue(objNum, out list)) { list = new List<ContentItem>(); formItems[objNum] = list; }
                list.Add(it);
            }

            int moved = 0;
            if (pageItems.Count > 0)
            {
                if (ps.Ops == null)
                {
                    try { ps.Ops = ContentStreamParser.Parse(ps.BaseContent); }
                    catch { ps.Ops = new List<ContentOperator>(); }
                }
                // Returns items moved. The flag is set only if some operand actually changed.
                int m = TranslateInStream(ps.Ops, pageItems, dxPage, dyPage, warnings, page.PageNumber, "page content");
                if (m > 0) ps.ContentEdited = true;
                moved += m;
            }
            foreach (KeyValuePair<int, List<ContentItem>> kv in formItems)
            {
                FormState fs = GetFormState(doc, ps, kv.Key, kv.Value[0], warnings);
                if (fs == null) continue;
                // Forms that fail to resolve are skipped silently here, apart from GetFormState's
                // own warnings.
                int m = TranslateInStream(fs.Ops, kv.Value, dxPage, dyPage, warnings, page.PageNumber, "Form XObject " + fs.ObjNum);
                if (m > 0) fs.Edited = true;
                moved += m;
            }
            if (!session.Defer)
                Flush(doc, ps, streamMods, objectMods, sink, warnings);
            return moved;
        }

        // `dx/dy` are in page space; each operator range maps them into its stream's
        // user space through the inverse of its CTM.
        private static int TranslateInStream(List<ContentOperator> ops, List<ContentItem> items,
            double dx, double dy, List<string> warnings, int pageNumber, string where)
        {
            // Items sharing an operator range are grouped so the CTM is resolved once and
            // the range keeps one subpath set.
            var groups = new Dictionary<long, ShiftRange>();
            // Items with an operator range outside the list are skipped.
            for (int i = 0; i < items.Count; i++)
            {
                ContentItem it = items[i];
                if (it.OpStart < 0 || it.OpEnd >= ops.Count || it.OpEnd < it.OpStart) continue;
                long key = ((long)it.OpStart << 32) ^ (uint)it.OpEnd;
                ShiftRange sr;
                if (!groups.TryGetValue(key, out sr))
                {
                    // The CTM of the first item in the range is used for the whole group.
                    sr = new ShiftRange { Start = it.OpStart, End = it.OpEnd, Ctm = it.Ctm };
                    groups[key] = sr;
                }
                // A clip item moves every subpath of its range, not just the listed ones.
                if (it.IsClip) sr.All = true;
                else if (it.SubpathIndices != null && it.SubpathIndices.Length > 0)
                    for (int j = 0; j < it.SubpathIndices.Length; j++) sr.Subpaths.Add(it.SubpathIndices[j]);
                else sr.Subpaths.Add(it.SubpathIndex);
                sr.ItemCount++;
            }

            int moved = 0;
            foreach (KeyValuePair<long, ShiftRange> kv in groups)
            {
                ShiftRange sr = kv.Value;
                Matrix3x2 inv;
                // A singular CTM has no inverse, so no stream displacement can be derived and the
                // group is skipped with a warning.
                if (!sr.Ctm.Invert(out inv))
                {
                    AddWarningOnce(warnings, "Page " + pageNumber + " (" + where + "): a path is drawn under a degenerate transform and could not be moved.");
                    continue;
                }
                double sdx, sdy;
                // Maps the page displacement into stream units. Under a CTM that scales by 2 with
                // no rotation, a 10-unit page move becomes 5 stream units.
                inv.ApplyVector(dx, dy, out sdx, out sdy);
                // Displacements that round away to nothing leave the group unchanged and
                // uncounted.
                if (Math.Abs(sdx) < 1e-12 && Math.Abs(sdy) < 1e-12) continue;

                int[] subOf = SubpathOpRanges(ops, sr.Start, sr.End);
                bool did = false;
                for (int i = sr.Start; i <= sr.End && i < ops.Count; i++)
                {
                    int sp = subOf[i - sr.Start];
                    if (sp < 0 || (!sr.All && !sr.Subpaths.Contains(sp))) continue;
                    ContentOperator op = ops[i];
                    // Operators already erased are not shifted.
                    if (op.Deleted) continue;
                    if (TranslateOperands(op, sdx, sdy)) did = true;
                }
                // Counts the group's items, not its operators, once anything in it moved.
                if (did) moved += sr.ItemCount;
            }
            return moved;
        }

        // Shifts the point operands of a path construction operator.  Returns false for
        // any other operator, for `h`, and for too few operands.
        private static bool TranslateOperands(ContentOperator op, double dx, double dy)
        {
            List<PdfObj> o = op.Operands;
            int n = o.Count;
            switch (op.Operator)
            {
                case "m": case "l":
                    if (n < 2) return false;
                    Offset(o, n - 2, dx, dy);
                    break;
                case "c":
                    if (n < 6) return false;
                    Offset(o, n - 6, dx, dy);
                    Offset(o, n - 4, dx, dy);
                    Offset(o, n - 2, dx, dy);
                    break;
                case "v": case "y":
                    if (n < 4) return false;
                    Offset(o, n - 4, dx, dy);
                    Offset(o, n - 2, dx, dy);
                    break;
                case "re":
                    if (n < 4) return false;
                    Offset(o, n - 4, dx, dy);
                    break;
                default:
                    return false;
            }
            // Modified makes the rebuild serialize this operator from its new operands.
            op.Modified = true;
            return true;
        }

        private static void Offset(List<PdfObj> operands, int i, double dx, double dy)
        {
            // Sums are rounded to 4 decimals and always stored as PdfReal. A non-numeric operand
            // is read as 0 by Num.
            operands[i] = new PdfReal(Math.Round(Num(operands[i]) + dx, 4));
            operands[i + 1] = new PdfReal(Math.Round(Num(operands[i + 1]) + dy, 4));
        }

        // Moves whole text blocks (`BT`..`ET`) by wrapping each one in `q <cm> ... Q`, so
        // every line of the block moves together.  Returns the number of blocks moved (or
        // that would move, when `probeOnly`).  Returns -1 with `straddler` set when an item
        // lies in no block, or when a block to be moved also holds a text item the caller
        // keeps.
        internal static int TranslateTextBlocks(PdfDocument doc, PdfPage page, IList<ContentItem> move,
            IList<ContentItem> keep, double dxPage, double dyPage, bool probeOnly,
            List<StreamModification> streamMods, List<ObjectModification> objectMods,
            ObjectModificationSink sink, List<string> warnings, out ContentItem straddler)
        {
            // straddler is cleared on entry, so it is non-null only alongside a -1 result.
            straddler = null;
            if (doc == null || page == null || move == null || move.Count == 0) return 0;
            if (Math.Abs(dxPage) < 1e-9 && Math.Abs(dyPage) < 1e-9) return 0;

            Session session = GetSession(streamMods);
            PageState ps = GetPageState(session, doc, page);

            // GroupByStream drops items in forms shared under Skip and warns about them, so they
            // neither move nor block.
            var byStream = GroupByStream(ps, move, ContentItemKind.Text, warnings, page.PageNumber, "moved");
            int movedBlocks = 0;
            foreach (KeyValuePair<int, List<ContentItem>> kv in byStream)
            {
                List<ContentOperator> ops;
                FormState fs;
                // A form that cannot be resolved is skipped; the other streams still move.
                if (!ResolveStream(doc, ps, kv.Key, kv.Value[0], warnings, out ops, out fs)) continue;
                // Local copies, because the dictionaries may be created in this loop. They are
                // written back to the form or page state after it.
                var prefixOps = fs != null ? fs.PrefixOps : ps.PrefixOps;
                var suffixOps = fs != null ? fs.SuffixOps : ps.SuffixOps;

                // Block bounds are the `BT`..`ET` positions of the op list.
                List<int[]> blocks = TextBlockRanges(ops);
                var selectedBlock = new Dictionary<int, ContentItem>();
                foreach (ContentItem it in kv.Value)
                {
                    int b = BlockOf(blocks, it.OpStart);
                    // Returns at once. Under probeOnly nothing has been inserted yet; otherwise
                    // streams handled earlier in this loop keep their inserted operators.
                    if (b < 0) { straddler = it; return -1; } // not inside a BT/ET pair
                    // The first item found in a block supplies the CTM used to convert the
                    // displacement for that block.
                    if (!selectedBlock.ContainsKey(b)) selectedBlock[b] = it;
                }
                // A kept text item in a block that would move would be dragged along.
                if (keep != null)
                {
                    foreach (ContentItem a in keep)
                    {
                        if (a == null || a.Kind != ContentItemKind.Text || !SameStream(a, kv.Key)) continue;
                        int kb = BlockOf(blocks, a.OpStart);
                        // Only text in the same stream can share a block; kept text elsewhere is
                        // ignored.
                        if (kb >= 0 && selectedBlock.ContainsKey(kb)) { straddler = a; return -1; }
                    }
                }

                // A probe only counts the blocks and leaves every state untouched.
                if (probeOnly) { movedBlocks += selectedBlock.Count; continue; }

                int movedHere = 0;
                foreach (KeyValuePair<int, ContentItem> bl in selectedBlock)
                {
                    int[] rng = blocks[bl.Key];
                    Matrix3x2 inv;
                    // A block whose item CTM cannot be inverted is left where it is.
                    if (!bl.Value.Ctm.Invert(out inv)) continue;
                    double sdx, sdy;
                    inv.ApplyVector(dxPage, dyPage, out sdx, out sdy);
                    if (Math.Abs(sdx) < 1e-12 && Math.Abs(sdy) < 1e-12) continue;

                    if (prefixOps == null) prefixOps = new Dictionary<int, List<ContentOperator>>();
                    if (suffixOps == null) suffixOps = new Dictionary<int, List<ContentOperator>>();
                    // q and the translation cm go before BT and Q after ET, so only this block is
                    // shifted. Moving the same block twice nests the pairs: q cm q cm BT ... ET Q
                    // Q.
                    AddAround(prefixOps, rng[0], MakeOp("q"), TranslationOp(sdx, sdy));
                    AddAround(suffixOps, rng[1], MakeOp("Q"));
                    movedHere++;
                }
                movedBlocks += movedHere;
                // Writes the possibly new dictionaries back to the form or page, and flags the
                // stream for rebuilding only if a block moved.
                if (fs != null) { fs.PrefixOps = prefixOps; fs.SuffixOps = suffixOps; if (movedHere > 0) fs.Edited = true; }
                else { ps.PrefixOps = prefixOps; ps.SuffixOps = suffixOps; if (movedHere > 0) ps.ContentEdited = true; }
            }
            // Probes and no-op moves never flush.
            if (!probeOnly && movedBlocks > 0 && !session.Defer)
                Flush(doc, ps, streamMods, objectMods, sink, warnings);
            return movedBlocks;
        }

        // Moves the marked images by inserting a `cm` right after the `q` that opens each
        // image's group.  A group that draws anything besides the marked images would drag
        // it along: `blocked` receives the item and -1 is returned, as for an image in a
        // form shared under SharedForms=Skip.
        internal static int TranslateImages(PdfDocument doc, PdfPage page, IList<ContentItem> items,
            double dxPage, double dyPage, bool probeOnly,
            List<StreamModification> streamMods, List<ObjectModification> objectMods,
            ObjectModificationSink sink, List<string> warnings, out ContentItem blocked)
        {
            // blocked is cleared on entry, so it is non-null only alongside a -1 result.
            blocked = null;
            if (doc == null || page == null || items == null || items.Count == 0) return 0;
            if (Math.Abs(dxPage) < 1e-9 && Math.Abs(dyPage) < 1e-9) return 0;

            Session session = GetSession(streamMods);
            PageState ps = GetPageState(session, doc, page);

            var byStream = new Dictionary<int, List<ContentItem>>();
            foreach (ContentItem it in items)
            {
                if (it == null || (it.Kind != ContentItemKind.Image && it.Kind != ContentItemKind.InlineImage)) continue;
                // Page-level images are keyed -1 and images in forms by the form's object number.
                int objNum = it.FormPath == null || it.FormPath.Length == 0 ? -1 : it.StreamObjNum;
                // An image in a shared form under Skip blocks the whole move at once, with no
                // warning.
                if (objNum >= 0 && it.FormIsShared && ps.Policy == SharedFormPolicy.Skip)
                { blocked = it; return -1; }
                List<ContentItem> list;
                if (!byStream.TryGetValue(objNum, out list)) { list = new List<ContentItem>(); byStream[objNum] = list; }
                list.Add(it);
            }

            int moved = 0;
            foreach (KeyValuePair<int, List<ContentItem>> kv in byStream)
            {
                List<ContentOperator> ops;
                FormState fs;
                if (!ResolveStream(doc, ps, kv.Key, kv.Value[0], warnings, out ops, out fs)) continue;
                var prefixOps = fs != null ? fs.PrefixOps : ps.PrefixOps;

                var markings = new HashSet<int>();
                // All images moved in this stream count as the caller's own, so a group holding
                // several of them still qualifies.
                foreach (ContentItem it in kv.Value) markings.Add(it.OpStart);

                // Resolve every target group first: if one of them cannot move, nothing moves.
                var groups = new Dictionary<int, ContentItem>();
                foreach (ContentItem it in kv.Value)
                {
                    // The group is the innermost q..Q around the image. An image with no enclosing
                    // q blocks the move.
                    int open = OpeningQ(ops, it.OpStart);
                    if (open < 0 || !GroupMarksOnly(ops, open, it.OpStart, markings)) { blocked = it; return -1; }
                    // Images in the same group share one inserted cm, taken from the first of
                    // them.
                    if (!groups.ContainsKey(open)) groups[open] = it;
                }
                if (probeOnly) { moved += groups.Count; continue; }

                int movedHere = 0;
                foreach (KeyValuePair<int, ContentItem> g in groups)
                {
                    // The matrix in force right after the group's opening q.
                    Matrix3x2 groupCtm = CtmAt(ops, g.Key, g.Value.Ctm);
                    if (!groupCtm.Invert(out Matrix3x2 inverted)) continue;
                    double sdx, sdy;
                    inverted.ApplyVector(dxPage, dyPage, out sdx, out sdy);
                    if (Math.Abs(sdx) < 1e-12 && Math.Abs(sdy) < 1e-12) continue;

                    if (prefixOps == null) prefixOps = new Dictionary<int, List<ContentOperator>>();
                    // Inserted before the operator after q, so the translation comes ahead of the
                    // group's own cm operators and moves everything the group draws.
                    AddAround(prefixOps, g.Key + 1, TranslationOp(sdx, sdy));
                    movedHere++;
                }
                moved += movedHere;
                // Images never add suffix operators, so only the prefix map is written back.
                if (fs != null) { fs.PrefixOps = prefixOps; if (movedHere > 0) fs.Edited = true; }
                else { ps.PrefixOps = prefixOps; if (movedHere > 0) ps.ContentEdited = true; }
            }
            if (!probeOnly && moved > 0 && !session.Defer)
                Flush(doc, ps, streamMods, objectMods, sink, warnings);
            return moved;
        }

        // Stretches a simple shape (a rectangle or a 4/5-point polygon) by moving only its
        // points that lie below `yThresholdPage` (page space).  Returns the number of
        // operators changed, or with `probeOnly` the number that would be examined.
        internal static int TranslatePointsBelow(PdfDocument doc, PdfPage page, ContentItem item,
            double yThresholdPage, double dxPage, double dyPage, bool probeOnly,
            List<StreamModification> streamMods, List<ObjectModification> objectMods,
            ObjectModificationSink sink, List<string> warnings)
        {
            if (doc == null || page == null || item == null) return 0;
            if (item.Kind != ContentItemKind.Path || item.IsClip) return 0;
            if (Math.Abs(dxPage) < 1e-9 && Math.Abs(dyPage) < 1e-9) return 0;

            Session session = GetSession(streamMods);
            PageState ps = GetPageState(session, doc, page);

            int streamKey = item.FormPath == null || item.FormPath.Length == 0 ? -1 : item.StreamObjNum;
            // A shared form under Skip is left alone, with no warning.
            if (streamKey >= 0 && item.FormIsShared && ps.Policy == SharedFormPolicy.Skip) return 0;

            List<ContentOperator> ops;
            FormState fs;
            if (!ResolveStream(doc, ps, streamKey, item, warnings, out ops, out fs)) return 0;
            // The item's operator range must still fit the parsed list.
            if (item.OpStart < 0 || item.OpEnd >= ops.Count || item.OpEnd < item.OpStart) return 0;

            var subpaths = new HashSet<int>();
            // Every subpath the item stands for is part of the shape.
            if (item.SubpathIndices != null && item.SubpathIndices.Length > 0)
            {
                for (int j = 0; j < item.SubpathIndices.Length; j++) subpaths.Add(item.SubpathIndices[j]);
            }
            else subpaths.Add(item.SubpathIndex);

            // The shape's own construction operators; a shape already erased is left alone.
            int[] subOf = SubpathOpRanges(ops, item.OpStart, item.OpEnd);
            var shape = new List<ContentOperator>();
            for (int i = item.OpStart; i <= item.OpEnd && i < ops.Count; i++)
            {
                int sp = subOf[i - item.OpStart];
                if (sp < 0 || !subpaths.Contains(sp)) continue;
                // If any operator of the shape was already erased, nothing is stretched.
                if (ops[i].Deleted) return 0;
                shape.Add(ops[i]);
            }
            // Curves, multiple subpaths and other point counts are refused.
            if (!IsStretchableShape(shape)) return 0;

            Matrix3x2 inv;
            if (!item.Ctm.Invert(out inv)) return 0;
            double sdx, sdy;
            inv.ApplyVector(dxPage, dyPage, out sdx, out sdy);
            // A displacement that rounds to nothing changes nothing.
            if (Math.Abs(sdx) < 1e-12 && Math.Abs(sdy) < 1e-12) return 0;

            // A probe reports the number of shape operators without changing them.
            if (probeOnly) return shape.Count;

            int changed = 0;
            for (int i = 0; i < shape.Count; i++)
                if (StretchOperand(shape[i], item.Ctm, yThresholdPage, sdx, sdy)) changed++;

            if (changed > 0)
            {
                if (fs != null) fs.Edited = true;
                else ps.ContentEdited = true;
                if (!session.Defer)
                    Flush(doc, ps, streamMods, objectMods, sink, warnings);
            }
            return changed;
        }

        // Groups the items of one kind by stream: -1 for the page content, otherwise the
        // form's object number.  Items in forms shared under SharedForms=Skip are dropped.
        private static Dictionary<int, List<ContentItem>> GroupByStream(PageState ps, IList<ContentItem> items,
            ContentItemKind kind, List<string> warnings, int pageNumber, string what)
        {
            var result = new Dictionary<int, List<ContentItem>>();
            foreach (ContentItem it in items)
            {
                if (it == null || it.Kind != kind) continue;
                // -1 stands for the page's own content stream.
                int key = it.FormPath == null || it.FormPath.Length == 0 ? -1 : it.StreamObjNum;
                if (key >= 0 && it.FormIsShared && ps.Policy == SharedFormPolicy.Skip)
                {
                    AddWarningOnce(warnings, "Page " + pageNumber + ": Form XObject " + key
                        + " is shared with other pages and SharedForms=Skip; its content was not " + what + ".");
                    continue;
                }
                List<ContentItem> list;
                if (!result.TryGetValue(key, out list)) { list = new List<ContentItem>(); result[key] = list; }
                list.Add(it);
            }
            return result;
        }

        /// <summary>
        /// Gives the operator list for a stream key: the page's lazily parsed ops for -1, otherwise
        /// the form's. It returns false, with an empty list, when the form cannot be loaded.
        /// </summary>
        private static bool ResolveStream(PdfDocument doc, PageState ps, int streamKey, ContentItem sample,
            List<string> warnings, out List<ContentOperator> ops, out FormState form)
        {
            form = null;
            if (streamKey < 0)
            {
                if (ps.Ops == null)
                {
                    try { ps.Ops = ContentStreamParser.Parse(ps.BaseContent); }
                    catch { ps.Ops = new List<ContentOperator>(); }
                }
                ops = ps.Ops;
                return true;
            }

            form = GetFormState(doc, ps, streamKey, sample, warnings);
            if (form == null)
            {
                ops = new List<ContentOperator>();
                return false;
            }
            ops = form.Ops;
            return true;
        }

        /// <summary>
        /// Keys an item the same way GroupByStream does and compares with the given key.
        /// </summary>
        private static bool SameStream(ContentItem it, int streamKey)
        {
            int key = it.FormPath == null || it.FormPath.Length == 0 ? -1 : it.StreamObjNum;
            return key == streamKey;
        }

        // [BT index, ET index] of every complete text block.
        private static List<int[]> TextBlockRanges(List<ContentOperator> ops)
        {
            // A BT with no ET is ignored, and a second BT before ET restarts the block: BT BT ET
            // gives one block from the second BT to ET.
            var blocks = new List<int[]>();
            int open = -1;
            for (int i = 0; i < ops.Count; i++)
            {
                string op = ops[i].Operator;
                if (op == "BT") open = i;
                else if (op == "ET" && open >= 0)
                {
                    blocks.Add(new int[] { open, i });
                    open = -1;
                }
            }
            return blocks;
        }

        /// <summary>
        /// Index of the block whose range contains the operator, found by a linear search, or -1.
        /// </summary>
        private static int BlockOf(List<int[]> blocks, int opIndex)
        {
            for (int i = 0; i < blocks.Count; i++)
                if (opIndex >= blocks[i][0] && opIndex <= blocks[i][1]) return i;
            return -1;
        }

        // Index of the q that opens the group containing ops[at], or -1; depth counts the
        // q/Q pairs stepped over while walking back.
        private static int OpeningQ(List<ContentOperator> ops, int at)
        {
            // For 0:q 1:cm 2:q 3:re 4:Q 5:Do with at=5, the walk meets Q (depth 1), then q at 2
            // (back to 0), then q at 0, and returns 0.
            int depth = 0;
            for (int i = at - 1; i >= 0; i--)
            {
                string op = ops[i].Operator;
                if (op == "Q") depth++;
                else if (op == "q")
                {
                    if (depth == 0) return i;
                    depth--;
                }
            }
            return -1;
        }

        // Whether the group opened at `open` paints nothing but the caller's own
        // markings (or already deleted ops) and closes at or after `last`.  A
        // glyph-drawing op or an unmarked paint inside would be carried along: such
        // groups stay untouched.
        private static bool GroupMarksOnly(List<ContentOperator> ops, int open, int last, HashSet<int> own)
        {
            int depth = 0;
            for (int i = open + 1; i < ops.Count; i++)
            {
                string op = ops[i].Operator;
                if (op == "q") { depth++; continue; }
                if (op == "Q")
                {
                    // Reaching the group's own closing Q decides: it must lie at or after the last
                    // marked operator, so the image is inside the group.
                    if (depth == 0) return i >= last;
                    depth--;
                    continue;
                }
                // The caller's images and already-erased operators do not count against the group.
                if (own.Contains(i) || ops[i].Deleted) continue;
                // Painting and drawing operators. n is absent, so a path ended without painting
                // (such as a clip) does not block the move.
                switch (op)
                {
                    case "Do": case "BI": case "sh": case "Tj": case "TJ": case "f*": case "B*":
                    case "b*": case "\"": case "'": case "B": case "F": case "S": case "b":
                    case "f": case "s":
                        return false;
                }
            }
            // A group that never closes is not treated as movable.
            return false;
        }

        // The item's CTM with the group's own `cm` ops (tracked through nested q/Q up to
        // the group's closing Q) taken back out: the matrix just inside the opening q.
        private static Matrix3x2 CtmAt(List<ContentOperator> ops, int open, Matrix3x2 inner)
        {
            // Accumulates the group's top-level cm operators. Those inside nested q..Q are dropped
            // again when the stack pops.
            Matrix3x2 outside = Matrix3x2.Identity;
            var stack = new Stack<Matrix3x2>();
            int depth = 0;
            for (int i = open + 1; i < ops.Count; i++)
            {
                string op = ops[i].Operator;
                if (op == "q") { stack.Push(outside); depth++; continue; }
                if (op == "Q")
                {
                    if (depth == 0) break;
                    if (stack.Count > 0) outside = stack.Pop();
                    depth--;
                    continue;
                }
                if (op != "cm" || ops[i].Operands.Count < 6) continue;
                // Each cm premultiplies the accumulated matrix, as in the PDF CTM rule.
                outside = Matrix3x2.FromOperands(ops[i].Operands, ops[i].Operands.Count - 6).Concat(outside);
            }
            // With a group cm of 2 0 0 2 0 0 and an item CTM that is a pure scale by 2 from page
            // space, the result is the identity. If the group's matrix cannot be inverted, the
            // item CTM is returned as is.
            return outside.Invert(out Matrix3x2 inv) ? inv.Concat(inner) : inner;
        }

        /// <summary>
        /// A pure translation cm, "1 0 0 1 dx dy cm", with both offsets rounded to 4 decimals.
        /// </summary>
        private static ContentOperator TranslationOp(double dx, double dy)
        {
            return MakeOp("cm", new PdfInt(1), new PdfInt(0), new PdfInt(0), new PdfInt(1),
                new PdfReal(Math.Round(dx, 4)), new PdfReal(Math.Round(dy, 4)));
        }

        /// <summary>
        /// Appends to any list already at this index, so inserts made at the same place keep their
        /// call order.
        /// </summary>
        private static void AddAround(Dictionary<int, List<ContentOperator>> map, int at,
            params ContentOperator[] added)
        {
            List<ContentOperator> list;
            if (!map.TryGetValue(at, out list) || list == null) { list = new List<ContentOperator>(); map[at] = list; }
            for (int i = 0; i < added.Length; i++) list.Add(added[i]);
        }

        // A single `re`, or one `m` followed by `l` ops (4 or 5 points in all, `h`
        // ignored).
        private static bool IsStretchableShape(List<ContentOperator> shape)
        {
            // A lone re needs at least four operands.
            if (shape.Count == 0) return false;
            if (shape.Count == 1) return shape[0].Operator == "re" && shape[0].Operands.Count >= 4;
            int pointOps = 0;
            for (int i = 0; i < shape.Count; i++)
            {
                string o = shape[i].Operator;
                if (o == "h") continue;
                if (o != "m" && o != "l") return false;
                // A second m would start another subpath, so the shape is refused.
                if (i > 0 && o == "m") return false;
                pointOps++;
            }
            // m l l l h gives four points and m l l l l five, both accepted. m l l, with three, is
            // refused.
            return pointOps == 4 || pointOps == 5;
        }

        // Shifts by (sdx, sdy) (stream units) only the points of one operator that lie
        // below `yThreshold` in page space.
        // - `re`: when both horizontal edges lie below, the whole box moves; otherwise
        //   only the lower edge moves and the height absorbs the shift.
        // - `m/l/c/v/y`: each point pair is tested and moved on its own.
        private static bool StretchOperand(ContentOperator op, Matrix3x2 ctm, double yThreshold,
            double sdx, double sdy)
        {
            List<PdfObj> o = op.Operands;
            int n = o.Count;
            bool did = false;
            switch (op.Operator)
            {
                case "re":
                {
                    if (n < 4) return false;
                    double x, y, w, h;
                    x = Num(o[n - 4]); y = Num(o[n - 3]); w = Num(o[n - 2]); h = Num(o[n - 1]);
                    double ax, ay, bx, by;
                    // Both horizontal edges are mapped to page space. With a negative height or a
                    // flipped CTM, the (x, y) edge can be the upper one.
                    ctm.Apply(x, y, out ax, out ay);
                    ctm.Apply(x, y + h, out bx, out by);
                    bool aNear = ay <= by; // the (x, y) edge is the lower one
                    double nearY = aNear ? ay : by, farY = aNear ? by : ay;
                    if (nearY >= yThreshold - 1e-6) return false; // nothing below the threshold
                    // The 1e-6 slack means an edge lying exactly on the threshold counts as not
                    // below.
                    if (farY < yThreshold - 1e-6)
                    {
                        // both edges below: the box translates as a whole
                        o[n - 4] = new PdfReal(Math.Round(x + sdx, 4));
                        o[n - 3] = new PdfReal(Math.Round(y + sdy, 4));
                    }
                    else if (aNear)
                    {
                        o[n - 3] = new PdfReal(Math.Round(y + sdy, 4));
                        o[n - 1] = new PdfReal(Math.Round(h - sdy, 4));
                    }
                    else
                    {
                        o[n - 1] = new PdfReal(Math.Round(h + sdy, 4));
                    }
                    did = true;
                    break;
                }
                case "m": case "l":
                {
                    if (n < 2) return false;
                    did |= OffsetBelow(o, ctm, yThreshold, n - 2, sdx, sdy);
                    break;
                }
                case "c":
                {
                    if (n < 6) return false;
                    did |= OffsetBelow(o, ctm, yThreshold, n - 6, sdx, sdy);
                    did |= OffsetBelow(o, ctm, yThreshold, n - 4, sdx, sdy);
                    did |= OffsetBelow(o, ctm, yThreshold, n - 2, sdx, sdy);
                    break;
                }
                case "v": case "y":
                {
                    if (n < 4) return false;
                    did |= OffsetBelow(o, ctm, yThreshold, n - 4, sdx, sdy);
                    did |= OffsetBelow(o, ctm, yThreshold, n - 2, sdx, sdy);
                    break;
                }
                default:
                    return false;
            }
            if (did) op.Modified = true;
            return did;
        }

        /// <summary>
        /// Tests one point pair against the threshold in page space and shifts it in stream units
        /// only when it lies below.
        /// </summary>
        private static bool OffsetBelow(List<PdfObj> operands, Matrix3x2 ctm, double yThreshold, int i, double sdx, double sdy)
        {
            double pageX, pageY;
            ctm.Apply(Num(operands[i]), Num(operands[i + 1]), out pageX, out pageY);
            if (pageY >= yThreshold - 1e-6) return false;
            Offset(operands, i, sdx, sdy);
            return true;
        }

        // ---- Text deletion -------------------------------------------------

        // Erases selected show operators.  Each one is replaced by a bare `TJ` adjustment
        // of the same advance, so the text that follows stays where it was; `'` and `"`
        // keep their line move (and `"` its Tw/Tc) as ops placed before it.
        private static int MarkTextOps(PdfDocument doc, List<ContentOperator> ops,
            ref Dictionary<int, List<ContentOperator>> prefixOps, List<ContentItem> textItems,
            StreamFonts fonts, List<string> warnings, int pageNumber, string where)
        {
            var targets = new HashSet<int>();
            // Targets are identified by the index of their show operator.
            foreach (ContentItem it in textItems) targets.Add(it.OpStart);

            // The text state in effect at every targeted operator.
            var stateAt = new Dictionary<int, TextState>();
            var saved = new Stack<TextState>();
            var ts = new TextState();
            for (int i = 0; i < ops.Count; i++)
            {
                ContentOperator op = ops[i];
                List<PdfObj> o = op.Operands;
                switch (op.Operator)
                {
                    case "q":
                        // TextState is a struct, so the push stores a copy and Q restores the
                        // values in force at the matching q.
                        saved.Push(ts);
                        break;
                    case "Q":
                        if (saved.Count > 0) ts = saved.Pop();
                        break;
                    case "Tc":
                        if (o.Count >= 1) ts.CharSpacing = Num(o[o.Count - 1]);
                        break;
                    case "Tw":
                        if (o.Count >= 1) ts.WordSpacing = Num(o[o.Count - 1]);
                        break;
                    case "Tf":
                        if (o.Count >= 2)
                        {
                            PdfName name = o[o.Count - 2] as PdfName;
                            ts.FontName = name != null ? name.Value : null;
                            ts.FontSize = Num(o[o.Count - 1]);
                        }
                        break;
                    // The " operator sets word and character spacing before showing, so the state
                    // at that operator includes them.
                    case "\"":
                        if (o.Count >= 3)
                        {
                            ts.WordSpacing = Num(o[o.Count - 3]);
                            ts.CharSpacing = Num(o[o.Count - 2]);
                        }
                        break;
                }
                // Recorded after the operator itself is processed, so a " target is measured with
                // its own spacing.
                if (targets.Contains(i)) stateAt[i] = ts;
            }

            int erased = 0;
            foreach (ContentItem it in textItems)
            {
                ContentOperator op = ops[it.OpStart];
                // Operators already erased, or showing no bytes, are neither touched nor counted.
                // That includes one already turned into a bare TJ adjustment.
                if (op.Deleted || !ShowsGlyphs(op)) continue;

                TextState state;
                // A target missing from the walk falls back to the state at the end of the stream.
                if (!stateAt.TryGetValue(it.OpStart, out state)) state = ts;
                FontInfo font = fonts != null ? fonts.Font(state.FontName) : null;
                string baseFont = fonts != null ? fonts.BaseFont(state.FontName) : null;
                double advance = MeasureShowOp(op, font, Standard14Widths(baseFont), state, warnings, pageNumber, where);

                var lineOps = new List<ContentOperator>();
                // " keeps its side effects as Tw, Tc and T* placed before the adjustment. ' keeps
                // only T*.
                if (op.Operator == "\"")
                {
                    if (op.Operands.Count >= 3)
                    {
                        lineOps.Add(MakeOp("Tw", op.Operands[op.Operands.Count - 3]));
                        lineOps.Add(MakeOp("Tc", op.Operands[op.Operands.Count - 2]));
                    }
                    lineOps.Add(MakeOp("T*"));
                }
                else if (op.Operator == "'")
                {
                    lineOps.Add(MakeOp("T*"));
                }

                // A zero advance with no line move leaves nothing to preserve, so the operator is
                // dropped outright.
                if (Math.Abs(advance) < 1e-6 && lineOps.Count == 0)
                {
                    op.Deleted = true;
                }
                else
                {
                    // A TJ number moves left by n/1000 of the font size, so -advance moves right
                    // by the erased text's advance. An advance of 2500 at size 12 is 30 units
                    // before horizontal scaling.
                    var adjustment = new PdfArray(new List<PdfObj> { new PdfReal(Math.Round(-advance, 3)) });
                    op.Operator = "TJ";
                    op.Operands = new List<PdfObj> { adjustment };
                    op.Modified = true;
                    // Cleared so that the rewritten operator is still written out.
                    op.Deleted = false;
                    if (lineOps.Count > 0)
                    {
                        if (prefixOps == null) prefixOps = new Dictionary<int, List<ContentOperator>>();
                        List<ContentOperator> existing;
                        // Line operators join any prefix already waiting at this operator, after
                        // it.
                        if (prefixOps.TryGetValue(it.OpStart, out existing) && existing != null) existing.AddRange(lineOps);
                        else prefixOps[it.OpStart] = lineOps;
                    }
                }
                erased++;
            }
            return erased;
        }

        // The operator's advance in thousandths of text space, character and word
        // spacing included.  Fonts without width data fall back to Standard-14 metrics
        // or to 500 per glyph.
        private static double MeasureShowOp(ContentOperator op, FontInfo font, int[] std, TextState ts,
            List<string> warnings, int pageNumber, string where)
        {
            PdfStr str = null;
            PdfArray arr = null;
            List<PdfObj> o = op.Operands;
            if (o.Count >= 1)
            {
                str = o[o.Count - 1] as PdfStr;
                arr = o[o.Count - 1] as PdfArray;
            }

            int glyphs = 0, spaces = 0;
            double width;
            if (arr != null)
            {
                width = -1;
                // A negative result from CalculateTJWidth means the widths are unknown, and the
                // estimate below is used.
                if (font != null) width = FontDecoder.CalculateTJWidth(font, arr);
                bool known = width >= 0;
                double estimate = 0;
                foreach (PdfObj el in arr.Items)
                {
                    var s = el as PdfStr;
                    if (s != null)
                    {
                        CountGlyphs(s, font, ref glyphs, ref spaces);
                        if (!known) estimate += EstimateWidth(s, font, std);
                    }
                    else if (!known)
                    {
                        var n = el as PdfInt;
                        // TJ numbers are subtracted. [(A) 100 (B)] is estimated as width(A) - 100
                        // + width(B).
                        if (n != null) estimate -= n.Value;
                        else
                        {
                            var r = el as PdfReal;
                            if (r != null) estimate -= r.Value;
                        }
                    }
                }
                if (!known)
                {
                    width = estimate;
                    // The warning is given only when there is no Standard-14 table either, that is
                    // when 500 per glyph was used.
                    if (std == null)
                        AddWarningOnce(warnings, "Page " + pageNumber + " (" + where + "): a font has no width data; the erased text's advance is approximated.");
                }
            }
            else if (str != null)
            {
                CountGlyphs(str, font, ref glyphs, ref spaces);
                int measured = font != null ? FontDecoder.CalculateTextWidth(font, str) : -1;
                if (measured >= 0) width = measured;
                else
                {
                    width = EstimateWidth(str, font, std);
                    if (std == null)
                        AddWarningOnce(warnings, "Page " + pageNumber + " (" + where + "): a font has no width data; the erased text's advance is approximated.");
                }
            }
            else return 0;

            // Spacing is converted to thousandths: Tc=1 over 5 glyphs at size 10 adds 1000*5/10 =
            // 500. Word spacing counts only single-byte code 32. A zero font size adds nothing.
            if (ts.FontSize > 1e-9)
                width += 1000.0 * (glyphs * ts.CharSpacing + spaces * ts.WordSpacing) / ts.FontSize;
            return width;
        }

        private static void CountGlyphs(PdfStr s, FontInfo font, ref int glyphs, ref int spaces)
        {
            byte[] bytes = s.GetBytes();
            // Two-byte fonts count one glyph per byte pair and no word spaces.
            if (font != null && font.IsTwoByte)
            {
                glyphs += bytes.Length / 2;
                return;
            }
            glyphs += bytes.Length;
            for (int i = 0; i < bytes.Length; i++)
                if (bytes[i] == 32) spaces++;
        }

        private static double EstimateWidth(PdfStr s, FontInfo font, int[] std)
        {
            byte[] bytes = s.GetBytes();
            bool twoByte = font != null && font.IsTwoByte;
            // Standard-14 tables start at code 32. Codes outside 32 to 126 take the width stored
            // at index 0.
            if (std != null && !twoByte)
            {
                double w = 0;
                for (int i = 0; i < bytes.Length; i++)
                {
                    int code = bytes[i];
                    w += (code >= 32 && code <= 126) ? std[code - 32] : std[0];
                }
                return w;
            }
            // Without a table each glyph counts 500: four bytes of a two-byte font give 2 glyphs,
            // or 1000.
            return (twoByte ? bytes.Length / 2 : bytes.Length) * 500.0;
        }

        /// <summary>
        /// True when the last operand is a non-empty string, or an array with at least one
        /// non-empty string. TJ [-200] gives false.
        /// </summary>
        private static bool ShowsGlyphs(ContentOperator op)
        {
            List<PdfObj> o = op.Operands;
            if (o.Count == 0) return false;
            var str = o[o.Count - 1] as PdfStr;
            if (str != null) return str.GetBytes().Length > 0;
            var arr = o[o.Count - 1] as PdfArray;
            if (arr == null) return false;
            foreach (PdfObj el in arr.Items)
            {
                var s = el as PdfStr;
                if (s != null && s.GetBytes().Length > 0) return true;
            }
            return false;
        }

        private static ContentOperator MakeOp(string op, params PdfObj[] operands)
        {
            // Added operators are marked Modified so the rebuild serializes them. With no operands
            // the Operands list keeps its default.
            var result = new ContentOperator { Operator = op, Modified = true };
            if (operands != null && operands.Length > 0)
                result.Operands = new List<PdfObj>(operands);
            return result;
        }

        // ---- Widths --------------------------------------------------------

        private sealed class StreamFonts
        {
            public Dictionary<string, FontInfo> Fonts;
            public Dictionary<string, string> BaseFonts;

            public FontInfo Font(string resourceName)
            {
                if (Fonts == null || resourceName == null) return null;
                FontInfo fi;
                return Fonts.TryGetValue(resourceName, out fi) ? fi : null;
            }

            public string BaseFont(string resourceName)
            {
                if (BaseFonts == null || resourceName == null) return null;
                string s;
                return BaseFonts.TryGetValue(resourceName, out s) ? s : null;
            }
        }

        /// <summary>
        /// Text state tracked by MarkTextOps, as a value type so that q/Q save and restore by copy.
        /// </summary>
        private struct TextState
        {
            public double FontSize;
            public double CharSpacing;
            public double WordSpacing;
            public string FontName;
        }

        // ---- Page content --------------------------------------------------

        // Appends ops to the end of the page content, isolated in their own graphics
        // state: full opacity, and the CTM the existing content leaves behind undone.
        internal static void AppendToPageContent(PdfDocument doc, PdfPage page, byte[] opsBytes,
            IDictionary<string, PdfObj> xobjectResources, IDictionary<string, PdfObj> fontResources,
            List<StreamModification> streamMods, List<ObjectModification> objectMods,
            ObjectModificationSink sink, List<string> warnings)
        {
            if (doc == null || page == null) return;

            Session session = GetSession(streamMods);
            PageState ps = GetPageState(session, doc, page);

            if (opsBytes != null && opsBytes.Length > 0)
            {
                var prefix = new StringBuilder();
                // The leading newline keeps the new q from running into the bytes before it.
                prefix.Append("\nq\n");
                prefix.Append('/').Append(OpaqueStateName).Append(" gs\n");
                // The state is added on every call under the same name, so repeated calls leave
                // one entry.
                ps.ExtGStates[OpaqueStateName] = OpaqueState();
                ps.ResourcesChanged = true;

                if (!ps.InverseComputed)
                {
                    // Computed once from the original content. Every appended chunk is balanced q
                    // ... Q, so earlier chunks do not change the CTM at the end.
                    ps.Inverse = InverseFinalCtm(ps.BaseContent);
                    ps.InverseComputed = true;
                }
                Matrix3x2? inverse = ps.Inverse;
                if (inverse.HasValue)
                {
                    Matrix3x2 m = inverse.Value;
                    // Undoes the CTM the content leaves in force, so the operators use page
                    // coordinates. Content ending under an unbalanced "1 0 0 -1 0 792 cm" gets
                    // that same matrix here, since that flip is its own inverse.
                    prefix.AppendFormat(CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4} {5} cm\n",
                        Fmt(m.A), Fmt(m.B), Fmt(m.C), Fmt(m.D), Fmt(m.E), Fmt(m.F));
                }

                AddBytes(ps.Tail, Latin1.GetBytes(prefix.ToString()));
                AddBytes(ps.Tail, opsBytes);
                AddBytes(ps.Tail, Latin1.GetBytes("\nQ\n"));
            }

            // Resource entries are recorded even when no operators were given.
            if (xobjectResources != null)
            {
                foreach (KeyValuePair<string, PdfObj> kv in xobjectResources)
                {
                    ps.XObjects[kv.Key] = kv.Value;
                    ps.ResourcesChanged = true;
                }
            }
            if (fontResources != null)
            {
                foreach (KeyValuePair<string, PdfObj> kv in fontResources)
                {
                    ps.Fonts[kv.Key] = kv.Value;
                    ps.ResourcesChanged = true;
                }
            }

            if (!session.Defer)
                Flush(doc, ps, streamMods, objectMods, sink, warnings);
        }

        /// <summary>
        /// Full fill and stroke alpha (ca, CA), the Normal blend mode and no soft mask, so appended
        /// content is not faded by a state the page left active.
        /// </summary>
        private static PdfDict OpaqueState()
        {
            var state = new PdfDict();
            state.Set("Type", new PdfName("ExtGState"));
            state.Set("ca", new PdfReal(1.0));
            state.Set("CA", new PdfReal(1.0));
            state.Set("BM", new PdfName("Normal"));
            state.Set("SMask", new PdfName("None"));
            return state;
        }

        private static void AddBytes(List<byte> into, byte[] data)
        {
            for (int i = 0; i < data.Length; i++) into.Add(data[i]);
        }

        // The inverse of the CTM in force at the end of the content, or null when it is
        // the identity, not invertible, or the content cannot be parsed.
        private static Matrix3x2? InverseFinalCtm(byte[] content)
        {
            if (content == null || content.Length == 0) return null;

            List<ContentOperator> ops;
            try { ops = ContentStreamParser.Parse(content); }
            catch { return null; }

            Matrix3x2 ctm = Matrix3x2.Identity;
            var stack = new Stack<Matrix3x2>();
            for (int i = 0; i < ops.Count; i++)
            {
                ContentOperator op = ops[i];
                // An unbalanced Q with an empty stack is ignored.
                if (op.Operator == "q") stack.Push(ctm);
                else if (op.Operator == "Q") { if (stack.Count > 0) ctm = stack.Pop(); }
                else if (op.Operator == "cm" && op.Operands.Count >= 6)
                    ctm = Matrix3x2.FromOperands(op.Operands, op.Operands.Count - 6).Concat(ctm);
            }

            // An identity end state needs no correction, so AppendToPageContent writes no cm.
            if (ctm.IsIdentity) return null;
            Matrix3x2 inv;
            if (!ctm.Invert(out inv)) return null;
            return inv;
        }

        // Writes a page's pending work: its forms first, then the content stream and the
        // page dictionary.
        private static void Flush(PdfDocument doc, PageState ps, List<StreamModification> streamMods,
            List<ObjectModification> objectMods, ObjectModificationSink sink, List<string> warnings)
        {
            // Forms go first, because cloning adds XObject entries to ps.XObjects that the page
            // dictionary below must include.
            FlushForms(doc, ps, streamMods, sink, warnings);

            // An appended tail alone counts as a content change.
            bool contentChanged = ps.ContentEdited || ps.Tail.Count > 0;
            if (contentChanged && ps.BaseUnreadable)
            {
                AddWarningOnce(warnings, "Page " + ps.Page.PageNumber + ": content could not be read; it was left unchanged.");
                contentChanged = false;
            }
            byte[] data = null;
            if (contentChanged)
            {
                // Only an edited operator list is rebuilt. With just a tail, the original bytes
                // are reused verbatim.
                byte[] body = ps.ContentEdited && ps.Ops != null
                    ? TextReplacer.RebuildContentStream(Materialize(ps.Ops, ps.PrefixOps, ps.SuffixOps), ps.BaseContent)
                    : ps.BaseContent;
                if (ps.Tail.Count == 0) data = body;
                else
                {
                    data = new byte[body.Length + ps.Tail.Count];
                    Array.Copy(body, 0, data, 0, body.Length);
                    ps.Tail.CopyTo(data, body.Length);
                }
            }

            // Without a single content stream reference, the new content is registered with the
            // page dictionary instead of a stream object.
            PdfRef contentRef = doc.GetPageContentStreamRef(ps.Page);
            if (contentChanged && contentRef == null)
            {
                // No single content stream to replace: the new content goes with the page
                // dictionary, which then also carries any changed resources.
                PdfDict pageDict = ps.ResourcesChanged ? BuildPageDictWithResources(doc, ps, false) : ps.Page.PageDict;
                if (ps.ContentMod == null)
                {
                    ps.ContentMod = new StreamModification
                    {
                        PageNumber = ps.Page.PageNumber,
                        PageDictRef = ps.Page.PageRef,
                        OriginalPageDict = pageDict,
                        NewStreamData = data,
                        ReplacementCount = 0
                    };
                    streamMods.Add(ps.ContentMod);
                }
                else
                {
                    ps.ContentMod.OriginalPageDict = pageDict;
                    ps.ContentMod.NewStreamData = data;
                }
                // The stream modification now carries the page dictionary, so a page-dictionary
                // modification registered earlier is withdrawn.
                if (ps.PageDictMod != null)
                {
                    objectMods.Remove(ps.PageDictMod);
                    ps.PageDictMod = null;
                }
                return;
            }

            if (contentChanged)
            {
                if (ps.ContentMod == null)
                {
                    ps.ContentMod = new StreamModification
                    {
                        PageNumber = ps.Page.PageNumber,
                        ContentStreamRef = contentRef,
                        NewStreamData = data,
                        ReplacementCount = 0
                    };
                    streamMods.Add(ps.ContentMod);
                }
                else ps.ContentMod.NewStreamData = data;
            }

            // Here the content has its own stream, so the rebuilt page dictionary keeps /Contents.
            if (ps.ResourcesChanged)
            {
                PdfDict pageDict = BuildPageDictWithResources(doc, ps, true);
                if (ps.PageDictMod == null)
                {
                    ps.PageDictMod = new ObjectModification
                    {
                        ObjNum = ps.Page.PageRef.ObjNum,
                        GenNum = ps.Page.PageRef.GenNum,
                        NewObject = pageDict
                    };
                    // Registered once, then updated on later flushes.
                    objectMods.Add(ps.PageDictMod);
                }
                else ps.PageDictMod.NewObject = pageDict;
            }
        }

        /// <summary>
        /// Returns the operators with the inserts interleaved: prefixes, then the operator, then
        /// suffixes. The list itself is returned when nothing waits to be inserted.
        /// </summary>
        private static System.Collections.Generic.List<ContentOperator> Materialize(
            System.Collections.Generic.List<ContentOperator> ops,
            System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<ContentOperator>> prefixOps,
            System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<ContentOperator>> suffixOps = null)
        {
            bool hasPrefix = prefixOps != null && prefixOps.Count > 0;
            bool hasSuffix = suffixOps != null && suffixOps.Count > 0;
            if (!hasPrefix && !hasSuffix) return ops;
            var combined = new System.Collections.Generic.List<ContentOperator>(
                ops.Count + ((hasPrefix ? prefixOps.Count : 0) + (hasSuffix ? suffixOps.Count : 0)) * 3);
            for (int i = 0; i < ops.Count; i++)
            {
                System.Collections.Generic.List<ContentOperator> added;
                if (hasPrefix && prefixOps.TryGetValue(i, out added) && added != null) combined.AddRange(added);
                combined.Add(ops[i]);
                if (hasSuffix && suffixOps.TryGetValue(i, out added) && added != null) combined.AddRange(added);
            }
            return combined;
        }

        // Allocates clones for shared forms where the policy asks for them, rebuilds every
        // edited form's stream, writes the clones and points the page's XObject entries
        // at them.
        private static void FlushForms(PdfDocument doc, PageState ps, List<StreamModification> streamMods,
            ObjectModificationSink sink, List<string> warnings)
        {
            if (ps.Forms.Count == 0) return;

            var cloneTargets = new HashSet<int>();
            if (ps.Policy == SharedFormPolicy.Clone)
            {
                foreach (KeyValuePair<int, FormState> kv in ps.Forms)
                {
                    FormState fs = kv.Value;
                    if (!fs.Edited || !fs.Shared) continue; // only shared forms need clones
                    // Every form on the path is cloned too, so each parent's clone can point at
                    // the next clone down the chain.
                    for (int i = 0; i < fs.FormPath.Length; i++) cloneTargets.Add(fs.FormPath[i]);
                    cloneTargets.Add(fs.ObjNum);
                }
            }

            foreach (int objNum in cloneTargets)
            {
                // Numbers are allocated once per page and reused on later flushes.
                if (!ps.CloneNums.ContainsKey(objNum))
                    ps.CloneNums[objNum] = sink.AllocateObjectNumber();
            }

            // Edited forms that are not cloned are rewritten in place.
            foreach (KeyValuePair<int, FormState> kv in ps.Forms)
            {
                FormState fs = kv.Value;
                if (!fs.Edited) continue;
                if (ps.CloneNums.ContainsKey(fs.ObjNum)) continue; // its clone is written below
                byte[] data = TextReplacer.RebuildContentStream(Materialize(fs.Ops, fs.PrefixOps, fs.SuffixOps), fs.BaseData);
                // The first flush registers the modification; later ones replace its data.
                if (fs.Mod == null)
                {
                    fs.Mod = new StreamModification
                    {
                        PageNumber = ps.Page.PageNumber,
                        ContentStreamRef = new PdfRef(fs.ObjNum, 0),
                        NewStreamData = data,
                        ReplacementCount = 0,
                        OriginalStreamDict = fs.Stream.Dict
                    };
                    streamMods.Add(fs.Mod);
                }
                else fs.Mod.NewStreamData = data;
            }

            if (ps.CloneNums.Count == 0) return;

            // Clone each target: same dictionary minus the transport keys, with its
            // /Resources inline and pointing at the other clones.
            foreach (KeyValuePair<int, int> clone in ps.CloneNums)
            {
                int objNum = clone.Key;
                int cloneObjNum = clone.Value;
                // Clones start from the original object's dictionary.
                PdfStream stream = doc.ResolveObject(new PdfRef(objNum, 0)) as PdfStream;
                if (stream == null) continue;

                byte[] data;
                FormState fs;
                // Edited forms get their rebuilt content. Parent forms on the path keep their
                // decoded content and change only their resources.
                if (ps.Forms.TryGetValue(objNum, out fs) && fs != null && fs.Edited)
                    data = TextReplacer.RebuildContentStream(Materialize(fs.Ops, fs.PrefixOps, fs.SuffixOps), fs.BaseData);
                else
                {
                    try { data = stream.GetDecodedData(); }
                    catch { warnings.Add("Form XObject " + objNum + " could not be decoded for cloning."); continue; }
                }

                var dict = new PdfDict();
                foreach (KeyValuePair<string, PdfObj> kv in stream.Dict.Entries)
                {
                    // Length and the filter keys describe the old encoding and are dropped,
                    // because the data is re-encoded below. /Resources is rebuilt separately.
                    if (kv.Key == "Length" || kv.Key == "Filter" || kv.Key == "DecodeParms"
                        || kv.Key == "DL" || kv.Key == "Resources") continue;
                    dict.Set(kv.Key, kv.Value);
                }
                // Nested XObject references are redirected to the other clones.
                PdfDict rewrittenResources = RewriteXObjectResources(doc,
                    doc.ResolveIfRef(stream.Dict.Get("Resources")) as PdfDict, ps.CloneNums);
                if (rewrittenResources != null) dict.Set("Resources", rewrittenResources);

                // The clone data is Flate-compressed and declared with FlateDecode.
                byte[] flate = FlateCodec.Compress(data);
                dict.Set("Filter", new PdfName("FlateDecode"));
                // A clone written by an earlier flush is overwritten, not duplicated.
                ReplaceOrAddSinkStream(sink, cloneObjNum, dict, flate);
            }

            // Point the page's direct XObject entries at their clones; Flush rewrites the
            // page dictionary.
            PdfDict pageResources = doc.ResolveIfRef(ps.Page.PageDict.Get("Resources")) as PdfDict
                                    ?? doc.GetInheritedAttribute(ps.Page.PageDict, "Resources") as PdfDict;
            PdfDict pageXObjects = pageResources != null ? doc.ResolveIfRef(pageResources.Get("XObject")) as PdfDict : null;
            if (pageXObjects != null)
            {
                foreach (KeyValuePair<string, PdfObj> kv in pageXObjects.Entries)
                {
                    PdfRef r = kv.Value as PdfRef;
                    int newObjNum;
                    if (r != null && ps.CloneNums.TryGetValue(r.ObjNum, out newObjNum))
                    {
                        ps.XObjects[kv.Key] = new PdfRef(newObjNum, 0);
                        ps.ResourcesChanged = true;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the resources with XObject references to cloned forms replaced by their clones,
        /// or the original dictionary when nothing points to a clone.
        /// </summary>
        private static PdfDict RewriteXObjectResources(PdfDocument doc, PdfDict resources, Dictionary<int, int> cloneNums)
        {
            if (resources == null) return null;
            PdfDict xobjects = doc.ResolveIfRef(resources.Get("XObject")) as PdfDict;
            if (xobjects == null) return resources; // nothing to rewrite; inline the indirect /Resources

            bool changed = false;
            var newXObjects = new PdfDict();
            foreach (KeyValuePair<string, PdfObj> kv in xobjects.Entries)
            {
                PdfRef r = kv.Value as PdfRef;
                int newObjNum;
                if (r != null && cloneNums.TryGetValue(r.ObjNum, out newObjNum))
                {
                    newXObjects.Set(kv.Key, new PdfRef(newObjNum, 0));
                    changed = true;
                }
                else newXObjects.Set(kv.Key, kv.Value);
            }
            if (!changed) return resources;

            // Every other resource category is copied unchanged next to the new XObject
            // dictionary.
            var rebuilt = new PdfDict();
            foreach (KeyValuePair<string, PdfObj> kv in resources.Entries)
            {
                if (kv.Key == "XObject") continue;
                rebuilt.Set(kv.Key, kv.Value);
            }
            rebuilt.Set("XObject", newXObjects);
            return rebuilt;
        }

        /// <summary>
        /// Writes a stream into the sink under a given number, replacing the object already stored
        /// there if any.
        /// </summary>
        private static void ReplaceOrAddSinkStream(ObjectModificationSink sink, int objNum, PdfDict dict, byte[] data)
        {
            for (int i = 0; i < sink.Modifications.Count; i++)
            {
                if (sink.Modifications[i].ObjNum == objNum)
                {
                    // An object already written under this number is replaced, never added twice.
                    sink.Modifications[i].NewObject = new PdfStream(dict, data);
                    return;
                }
            }
            sink.WriteRawStream(objNum, dict, data);
        }

        // Resource insertions are keyed by name and overwrite same-named entries in the page.
        // The page's own /Resources is copied and the shared base is not touched.
        private static PdfDict BuildPageDictWithResources(PdfDocument doc, PageState ps, bool includeContents)
        {
            PdfPage page = ps.Page;
            var newPageDict = new PdfDict();
            foreach (KeyValuePair<string, PdfObj> kv in page.PageDict.Entries)
            {
                if (kv.Key == "Resources") continue;
                if (kv.Key == "Contents" && !includeContents) continue;
                newPageDict.Set(kv.Key, kv.Value);
            }

            PdfDict existingRes = doc.ResolveIfRef(page.PageDict.Get("Resources")) as PdfDict
                                  ?? doc.GetInheritedAttribute(page.PageDict, "Resources") as PdfDict;
            var res = new PdfDict();

            if (existingRes != null)
            {
                foreach (KeyValuePair<string, PdfObj> kv in existingRes.Entries)
                {
                    // Categories with pending entries are rebuilt below. Others are copied as they
                    // are, references included.
                    if (kv.Key == "XObject" && ps.XObjects.Count > 0) continue;
                    if (kv.Key == "Font" && ps.Fonts.Count > 0) continue;
                    if (kv.Key == "ExtGState" && ps.ExtGStates.Count > 0) continue;
                    res.Set(kv.Key, kv.Value);
                }
            }

            if (ps.XObjects.Count > 0)
            {
                var xobjects = new PdfDict();
                PdfDict existingXOs = existingRes != null ? doc.ResolveIfRef(existingRes.Get("XObject")) as PdfDict : null;
                if (existingXOs != null)
                    foreach (KeyValuePair<string, PdfObj> kv in existingXOs.Entries) xobjects.Set(kv.Key, kv.Value);
                // Existing entries are copied first, so a pending entry with the same name, such
                // as one under the image or font prefix, replaces it.
                foreach (KeyValuePair<string, PdfObj> kv in ps.XObjects) xobjects.Set(kv.Key, kv.Value);
                res.Set("XObject", xobjects);
            }

            if (ps.Fonts.Count > 0)
            {
                var fonts = new PdfDict();
                PdfDict existingFonts = existingRes != null ? doc.ResolveIfRef(existingRes.Get("Font")) as PdfDict : null;
                if (existingFonts != null)
                    foreach (KeyValuePair<string, PdfObj> kv in existingFonts.Entries) fonts.Set(kv.Key, kv.Value);
                foreach (KeyValuePair<string, PdfObj> kv in ps.Fonts) fonts.Set(kv.Key, kv.Value);
                res.Set("Font", fonts);
            }

            if (ps.ExtGStates.Count > 0)
            {
                var states = new PdfDict();
                PdfDict existingStates = existingRes != null ? doc.ResolveIfRef(existingRes.Get("ExtGState")) as PdfDict : null;
                if (existingStates != null)
                    foreach (KeyValuePair<string, PdfObj> kv in existingStates.Entries) states.Set(kv.Key, kv.Value);
                foreach (KeyValuePair<string, PdfObj> kv in ps.ExtGStates) states.Set(kv.Key, kv.Value);
                res.Set("ExtGState", states);
            }

            // The rebuilt resources are written inline as a direct dictionary in the new page
            // dictionary.
            newPageDict.Set("Resources", res);
            return newPageDict;
        }

        // ---- Replacement ---------------------------------------------------

        private static void PlaceReplacement(PdfDocument doc, PdfPage page, PdfRect region,
            PdfRegionReplacement repl, ObjectModificationSink sink, RegionEditEngineResult result)
        {
            double[] r = ToBounds(region);
            double w = r[2] - r[0], h = r[3] - r[1];

            var sb = new StringBuilder();
            var xobjectResources = new Dictionary<string, PdfObj>();
            var fontResources = new Dictionary<string, PdfObj>();

            // A region with zero width or height gets no background and no warning.
            if (repl.BackgroundColor != null && w > 0 && h > 0)
                AppendBackgroundOps(sb, repl.BackgroundColor, r);

            if (repl.ImageBytes != null && repl.ImageBytes.Length > 0)
            {
                if (w <= 0 || h <= 0)
                    result.Warnings.Add("Region on page " + page.PageNumber + " has zero width or height; the replacement image was not drawn.");
                else
                {
                    try
                    {
                        // A failure to build the image adds a warning, while the background and
                        // text are still drawn.
                        PlacedImage img = CreateImageResource(sink, repl.ImageBytes);
                        xobjectResources[img.ResourceName] = img.Reference;
                        AppendImageOps(sb, img, repl.ImageScaleMode, r);
                        result.ImagePlaced = true;
                    }
                    catch (Exception ex)
                    {
                        result.Warnings.Add("Replacement image on page " + page.PageNumber + " could not be used: " + ex.Message);
                    }
                }
            }

            if (repl.Text != null && !string.IsNullOrEmpty(repl.Text.Text))
            {
                double pad = repl.Text.Padding > 0 ? repl.Text.Padding : 0;
                // A 100 by 20 region with padding 12 leaves 20 - 24 < 0 in height, so the text is
                // refused.
                if (w - 2 * pad <= 0 || h - 2 * pad <= 0)
                    result.Warnings.Add("Region on page " + page.PageNumber + " is too small for the replacement text (after padding); the text was not drawn.");
                else
                {
                    string baseFont = ResolveStandardFont(repl.Text.FontFamily, repl.Text.Bold, repl.Text.Italic);
                    // The font dictionary is created once per session and base font, so several
                    // regions share it.
                    int fontObjNum = GetOrCreateFontObject(sink, baseFont, result);
                    string fontResName = FontResourcePrefix + fontObjNum.ToString(CultureInfo.InvariantCulture);
                    fontResources[fontResName] = new PdfRef(fontObjNum, 0);
                    AppendTextOps(sb, repl.Text, baseFont, fontResName, r, result, page.PageNumber);
                    result.TextPlaced = true;
                }
            }

            // Nothing to draw and no resources means the page is not touched.
            if (sb.Length == 0 && xobjectResources.Count == 0 && fontResources.Count == 0) return;

            AppendToPageContent(doc, page, Latin1.GetBytes(sb.ToString()),
                xobjectResources.Count > 0 ? xobjectResources : null,
                fontResources.Count > 0 ? fontResources : null,
                result.StreamModifications, result.ObjectModifications, sink, result.Warnings);
        }

        // Builds a private /Image XObject (with SMask where alpha exists) in the sink.
        internal static PlacedImage CreateImageResource(ObjectModificationSink sink, byte[] imageBytes)
        {
            BuiltImageXObject built = ImageXObjectBuilder.Build(imageBytes);
            if (built.SMask != null)
            {
                int smObjNum = sink.AllocateObjectNumber();
                sink.WriteObject(smObjNum, built.SMask);
                built.Image.Dict.Set("SMask", new PdfRef(smObjNum, 0));
            }
            int imgObjNum = sink.AllocateObjectNumber();
            sink.WriteObject(imgObjNum, built.Image);
            return new PlacedImage
            {
                ResourceName = ImageResourcePrefix + imgObjNum.ToString(CultureInfo.InvariantCulture),
                Reference = new PdfRef(imgObjNum, 0),
                PixelWidth = built.PixelWidth,
                PixelHeight = built.PixelHeight
            };
        }

        internal static void AppendImageOps(StringBuilder sb, PlacedImage image, ImageScaleMode mode, double[] rect)
        {
            double rw = rect[2] - rect[0], rh = rect[3] - rect[1];
            double ix, iy, iw, ih;
            ComputeImageBox(mode, image.PixelWidth, image.PixelHeight, rect[0], rect[1], rw, rh, out ix, out iy, out iw, out ih);

            // An image XObject paints the unit square, so the cm scales it to iw by ih and places
            // its lower-left corner at (ix, iy).
            sb.AppendFormat(CultureInfo.InvariantCulture, "q\n{0} 0 0 {1} {2} {3} cm\n/{4} Do\nQ\n",
                Fmt(iw), Fmt(ih), Fmt(ix), Fmt(iy), image.ResourceName);
        }

        internal static void AppendBackgroundOps(StringBuilder sb, PdfColor color, double[] rect)
        {
            // The fill color is set by rg. It stays in force until the Q that AppendToPageContent
            // adds, and the text sets its own color.
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0} {1} {2} rg\n", Fmt(color.R), Fmt(color.G), Fmt(color.B));
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0} {1} {2} {3} re f\n",
                Fmt(rect[0]), Fmt(rect[1]), Fmt(rect[2] - rect[0]), Fmt(rect[3] - rect[1]));
        }

        /// <summary>
        /// Returns the box an image is drawn in for a scale mode. Without a pixel size the image
        /// fills the region.
        /// </summary>
        internal static void ComputeImageBox(ImageScaleMode mode, int pxW, int pxH, double rx, double ry, double rw, double rh,
            out double x, out double y, out double w, out double h)
        {
            if (pxW <= 0 || pxH <= 0)
            {
                x = rx; y = ry; w = rw; h = rh;
                return;
            }
            switch (mode)
            {
                case ImageScaleMode.MatchOriginalSize:
                    // The image is stretched to the region, so its aspect ratio can change.
                    x = rx; y = ry; w = rw; h = rh;
                    break;
                case ImageScaleMode.KeepReplacementSize:
                    // Pixels count as page units and the box is centered: a 50 by 50 image in a
                    // 200 by 100 region goes at (rx+75, ry+25). A larger image overflows the
                    // region.
                    w = pxW; h = pxH;
                    x = rx + (rw - w) / 2.0; y = ry + (rh - h) / 2.0;
                    break;
                default: // FitInsideRegion
                    // The smaller scale keeps the aspect ratio: a 400 by 100 image in 200 by 100
                    // scales by 0.5 to 200 by 50, centered at ry+25.
                    double scale = Math.Min(rw / pxW, rh / pxH);
                    w = pxW * scale; h = pxH * scale;
                    x = rx + (rw - w) / 2.0; y = ry + (rh - h) / 2.0;
                    break;
            }
        }

        /// <summary>
        /// Writes a BT ... ET block drawing the lines of the text inside the padded region,
        /// auto-sizing the font when no size is given.
        /// </summary>
        private static void AppendTextOps(StringBuilder sb, PdfRegionText text, string baseFont, string fontName,
            double[] r, RegionEditEngineResult result, int pageNumber)
        {
            double pad = text.Padding > 0 ? text.Padding : 0;
            double contentW = r[2] - r[0] - 2 * pad;
            double contentH = r[3] - r[1] - 2 * pad;

            List<string> lines = SplitLines(text.Text);
            List<string> encoded = new List<string>(lines.Count);
            bool loss = false;
            // Each line is encoded to WinAnsi. Unmappable characters become '?' and trigger one
            // warning for the whole text.
            for (int i = 0; i < lines.Count; i++) encoded.Add(EncodeWinAnsi(lines[i], ref loss));
            if (loss)
                result.Warnings.Add("Replacement text on page " + pageNumber + " contains characters outside WinAnsi; they were replaced with '?'. Standard-14 fonts cannot render them.");

            double maxLen1 = 0;
            for (int i = 0; i < encoded.Count; i++)
            {
                // Auto-fit needs the widest line's width at size 1.
                double w1 = MeasureAtSize1(encoded[i], baseFont);
                if (w1 > maxLen1) maxLen1 = w1;
            }

            double fontSize = text.FontSize;
            if (fontSize <= 0)
            {
                // When every line is empty, width puts no limit on the size.
                double fitW = maxLen1 > 1e-9 ? contentW / maxLen1 : double.MaxValue;
                // Line-spacing height formula (factor 1.2).
                double fitH = contentH / ((encoded.Count - 1) * LineHeightFactor + 1.0);
                fontSize = Math.Min(fitW, fitH);
                // The fitted size is clamped to 0.5 through 400. An explicit FontSize is used
                // unchanged.
                if (fontSize > 400) fontSize = 400;
                if (fontSize < 0.5) fontSize = 0.5;
            }

            double lineHeight = fontSize * LineHeightFactor;
            // Block height is the line pitch between baselines plus one font size for the first
            // line.
            double blockHeight = (encoded.Count - 1) * lineHeight + fontSize;

            double startY;  // top of the text block; each baseline sits one ascent below its line top
            switch (text.VerticalAlign)
            {
                case PdfRegionTextVAlign.Top:
                    // Top alignment puts the block top at the upper padding.
                    startY = r[3] - pad;
                    break;
                case PdfRegionTextVAlign.Bottom:
                    // Bottom alignment puts the block top one block height above the lower
                    // padding.
                    startY = r[1] + pad + blockHeight;
                    break;
                default: // Middle
                    startY = (r[1] + r[3]) / 2.0 + blockHeight / 2.0;
                    break;
            }

            sb.AppendFormat(CultureInfo.InvariantCulture, "{0} {1} {2} rg\n", Fmt(text.Color.R), Fmt(text.Color.G), Fmt(text.Color.B));
            sb.Append("BT\n");
            sb.AppendFormat(CultureInfo.InvariantCulture, "/{0} {1} Tf\n", fontName, Fmt(fontSize));
            for (int i = 0; i < encoded.Count; i++)
            {
                double lineWidth = MeasureAtSize1(encoded[i], baseFont) * fontSize;
                double x;
                switch (text.HorizontalAlign)
                {
                    case PdfRegionTextAlign.Center:
                        // Centering uses the full region width, with no padding, since padding on
                        // both sides cancels out.
                        x = r[0] + (r[2] - r[0] - lineWidth) / 2.0; break;
                    case PdfRegionTextAlign.Right:
                        x = r[2] - pad - lineWidth; break;
                    default: // Left
                        x = r[0] + pad; break;
                }
                // Each baseline sits one ascent below its line top: top 700, size 20, second line
                // gives 700 - 24 - 15 = 661.
                double y = startY - i * lineHeight - AscentEm * fontSize;
                // An absolute Tm per line avoids accumulating Td offsets, so every line is placed
                // independently.
                sb.AppendFormat(CultureInfo.InvariantCulture, "1 0 0 1 {0} {1} Tm\n", Fmt(x), Fmt(y));
                // The encoded line is written as a literal string with one byte per character.
                sb.Append(new PdfStr(encoded[i], false).ToPdfString()).Append(" Tj\n");
            }
            sb.Append("ET\n");
        }

        /// <summary>
        /// CR LF, CR and LF each end a line. A trailing break yields a final empty line: "A\r\nB\n"
        /// gives "A", "B" and "".
        /// </summary>
        private static List<string> SplitLines(string text)
        {
            var lines = new List<string>();
            var current = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\r')
                {
                    if (i + 1 < text.Length && text[i + 1] == '\n') i++;
                    lines.Add(current.ToString());
                    current.Length = 0;
                }
                else if (c == '\n')
                {
                    lines.Add(current.ToString());
                    current.Length = 0;
                }
                else current.Append(c);
            }
            lines.Add(current.ToString());
            return lines;
        }

        /// <summary>
        /// Sets lost to true when any character cannot be mapped. It never resets the flag, so the
        /// caller starts it at false.
        /// </summary>
        private static string EncodeWinAnsi(string s, ref bool lost)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                byte b;
                if (TextEncoder.TryEncodeWinAnsiChar(s[i], out b)) sb.Append((char)b);
                else { sb.Append('?'); lost = true; }
            }
            return sb.ToString();
        }

        // Width at font size 1 from the regular Standard-14 metrics; Bold faces get a
        // small safety factor on top.
        private static double MeasureAtSize1(string encoded, string baseFont)
        {
            int[] widths;
            bool bold = baseFont.IndexOf("Bold", StringComparison.Ordinal) >= 0;
            bool mono = baseFont.StartsWith("Courier", StringComparison.Ordinal);
            if (mono) widths = PdfLayoutEngine.GetCourierWidths();
            else if (baseFont.StartsWith("Times", StringComparison.Ordinal)) widths = PdfLayoutEngine.GetTimesWidths();
            else widths = PdfLayoutEngine.GetHelveticaWidths();

            double w1000 = 0;
            for (int i = 0; i < encoded.Length; i++)
            {
                int code = encoded[i];
                // Codes outside 32 to 126 take the width stored at index 0.
                w1000 += (code >= 32 && code <= 126) ? widths[code - 32] : widths[0];
            }
            // A Bold Helvetica or Times line measured at 1000 units counts as 1.05. Courier is
            // monospaced, so its width is left as is.
            if (bold && !mono) w1000 *= 1.05; // keep Bold runs from overflowing Regular-metric fit math
            return w1000 / 1000.0;
        }

        /// <summary>
        /// Maps a family name and style to a Standard-14 base font. A null family means Helvetica.
        /// </summary>
        private static string ResolveStandardFont(string family, bool bold, bool italic)
        {
            string f = (family ?? "Helvetica").Trim();
            // Matches anywhere in the name. For example "NotoSerif" gives Times.
            bool serif = ContainsAny(f, "Times", "Tinos", "Serif", "Georgia", "Garamond", "Book");
            // Monospace names are tested before serif ones, so a name containing both "Mono" and
            // "Serif" resolves to Courier.
            if (ContainsAny(f, "Courier", "Cousine", "Mono", "Consolas"))
            {
                if (bold && italic) return "Courier-BoldOblique";
                if (bold) return "Courier-Bold";
                if (italic) return "Courier-Oblique";
                return "Courier";
            }
            if (serif)
            {
                if (bold && italic) return "Times-BoldItalic";
                if (bold) return "Times-Bold";
                if (italic) return "Times-Italic";
                return "Times-Roman";
            }
            if (bold && italic) return "Helvetica-BoldOblique";
            if (bold) return "Helvetica-Bold";
            if (italic) return "Helvetica-Oblique";
            return "Helvetica";
        }

        /// <summary>
        /// Case-insensitive substring test, not a prefix test, despite the parameter name.
        /// </summary>
        private static bool ContainsAny(string value, params string[] prefixes)
        {
            for (int i = 0; i < prefixes.Length; i++)
                if (value.IndexOf(prefixes[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Returns the object number of a Type1 font dictionary for the base font, writing one to
        /// the sink the first time the session sees that font.
        /// </summary>
        private static int GetOrCreateFontObject(ObjectModificationSink sink, string baseFont, RegionEditEngineResult result)
        {
            Session session = GetSession(result.StreamModifications);
            int existing;
            if (session.Fonts.TryGetValue(baseFont, out existing)) return existing;

            // Standard-14 fonts: no FirstChar/Widths written.
            var fontDict = new PdfDict();
            fontDict.Set("Type", new PdfName("Font"));
            fontDict.Set("Subtype", new PdfName("Type1"));
            fontDict.Set("BaseFont", new PdfName(baseFont));
            // WinAnsiEncoding matches the bytes produced by EncodeWinAnsi.
            fontDict.Set("Encoding", new PdfName("WinAnsiEncoding"));

            int objNum = sink.AllocateObjectNumber();
            sink.WriteObject(objNum, fontDict);
            session.Fonts[baseFont] = objNum;
            return objNum;
        }

        // ---- Font widths for erased text -----------------------------------

        // The stream's /Font resources (resource name ==> FontInfo) and, per name, the
        // font dictionary's own /BaseFont.
        private static StreamFonts LoadStreamFonts(PdfDocument doc, PdfPage page, PdfStream form)
        {
            var result = new StreamFonts();
            PdfDict resources = null;
            try
            {
                if (form != null) resources = doc.ResolveIfRef(form.Dict.Get("Resources")) as PdfDict;
                if (resources == null)
                    resources = doc.ResolveIfRef(page.PageDict.Get("Resources")) as PdfDict
                                ?? doc.GetInheritedAttribute(page.PageDict, "Resources") as PdfDict;
                if (resources == null) return result;

                result.Fonts = FontDecoder.LoadFontsFromResources(doc, resources);
                PdfDict fonts = doc.ResolveIfRef(resources.Get("Font")) as PdfDict;
                if (fonts != null)
                {
                    var names = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (KeyValuePair<string, PdfObj> kv in fonts.Entries)
                    {
                        PdfDict fd = doc.ResolveIfRef(kv.Value) as PdfDict;
                        string bf = fd != null ? fd.GetName("BaseFont") : null;
                        // Fonts whose dictionary has no /BaseFont get no name entry, so they are
                        // measured without Standard-14 metrics.
                        if (bf != null) names[kv.Key] = bf;
                    }
                    result.BaseFonts = names;
                }
            }
            catch { /* no resources: every show operator falls back to estimation */ }
            return result;
        }

        // Standard-14 widths (AFM, 1/1000) keyed by the /BaseFont stem, a subset tag
        // stripped.  Null for faces without shipped metrics.
        private static int[] Standard14Widths(string baseFont)
        {
            if (baseFont == null) return null;
            int plus = baseFont.IndexOf('+');
            // A '+' at index 6 marks a six-letter subset tag: "ABCDEF+Helvetica" becomes
            // "Helvetica".
            string bf = plus == 6 ? baseFont.Substring(plus + 1) : baseFont;
            if (bf.StartsWith("Courier", StringComparison.OrdinalIgnoreCase)) return PdfLayoutEngine.GetCourierWidths();
            if (bf.StartsWith("Times", StringComparison.OrdinalIgnoreCase)) return PdfLayoutEngine.GetTimesWidths();
            if (bf.StartsWith("Helvetica", StringComparison.OrdinalIgnoreCase)
                || bf.StartsWith("Arial", StringComparison.OrdinalIgnoreCase)) return PdfLayoutEngine.GetHelveticaWidths();
            return null;
        }

        // ---- Utilities -----------------------------------------------------

        private static void AddWarningOnce(List<string> warnings, string message)
        {
            for (int i = 0; i < warnings.Count; i++) if (warnings[i] == message) return;
            warnings.Add(message);
        }

        /// <summary>
        /// Returns the value of an integer or real operand, and 0 for anything else.
        /// </summary>
        private static double Num(PdfObj o)
        {
            var r = o as PdfReal; if (r != null) return r.Value;
            var i = o as PdfInt; if (i != null) return i.Value;
            return 0;
        }

        /// <summary>
        /// Formats a number for content streams with the invariant culture. NaN and infinities
        /// become "0", whole values print as integers ("3"), and others keep up to 4 decimals
        /// (12.345678 gives "12.3457").
        /// </summary>
        private static string Fmt(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return "0";
            if (v == Math.Floor(v) && Math.Abs(v) < 1e15) return ((long)v).ToString(CultureInfo.InvariantCulture);
            return v.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }
}
