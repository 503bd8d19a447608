using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Seltevan.PdfEditor.Engine;

namespace Seltevan.PdfEditor
{
    /// <summary>
    /// Writes an invisible, text-selectable layer onto an existing PDF — the
    /// engine behind "make a scanned PDF searchable." OCR (or any other text
    /// source) hands us string + position pairs; this turns them into a real
    /// invisible TEXT layer, so a scan that has no text underneath still gains
    /// a Cmd+F-findable, selectable layer while its rendering stays the
    /// original scan.
    /// </summary>
    /// <remarks>
    /// <para>Caller builds the items, we place them. This needs a new font
    /// embedded in the document.</para>
    ///
    /// <para><c>Tz</c> (horizontal scaling) is what makes the layer line up with
    /// the rendered image. An OCR engine reports where a word sits and how wide it
    /// spans; rather than trusting the font's natural advance we fit the run's
    /// drawn width to that span. Get the scaling right and Cmd+F lands on the word;
    /// skip it and the selection drifts away from the printed text.</para>
    ///
    /// <para>Content operators appended to each affected page:</para>
    /// <code>
    ///   q
    ///   [inverse cm]            // only when the page's final CTM is not identity
    ///   BT  3 Tr                // 3 = invisible: text exists, nothing is painted
    ///   // per item:
    ///   /_OcrF &lt;size&gt; Tf
    ///   &lt;tz&gt; Tz             // horizontal scale = targetWidth / naturalWidth, so
    ///                         // the run spans the OCR'd bounds
    ///   1 0 0 1 &lt;x&gt; &lt;y&gt; Tm
    ///   &lt;glyph hex&gt; Tj
    ///   ET
    ///   Q
    /// </code>
    ///
    /// <para>The appended operators run after the existing content, so any
    /// <c>cm</c> left in effect there would move the layer. So the content
    /// stream's final CTM is read first, inverted, and the inverse cm is emitted
    /// right after the q.</para>
    /// </remarks>
    public static class PdfTextLayer
    {
        // Resource name for the invisible font on each affected page. Chosen not to
        // collide with anything plausible in a scanner-produced file's /Resources.
        private const string FontResourceName = "_OcrF";

        public static byte[] AddInvisibleTextLayer(
            byte[] pdf,
            int pageNumber,
            IReadOnlyList<PositionedText> items,
            byte[] trueTypeFont)
        {
            if (items is null) throw new ArgumentNullException(nameof(items));
            // A single page is wrapped as a one-entry map, so both entry points share the same
            // validation and output.
            return AddInvisibleTextLayers(pdf,
                new Dictionary<int, IReadOnlyList<PositionedText>> { [pageNumber] = items },
                trueTypeFont);
        }

        /// <summary>
        /// Overlay <paramref name="pageItems"/> (pageNumber 1-based → items in PDF
        /// points, Y-up, bottom-left) onto the PDF and return the updated bytes, or
        /// <paramref name="pdf"/> unchanged when nothing has any items.
        /// <paramref name="trueTypeFont"/> is the raw TTF/OTF: it is parsed for its
        /// glyph map and advance widths and embedded as the layer's font.
        /// </summary>
        /// <exception cref="System.NotSupportedException">
        /// An affected page's existing content stream cannot be retrieved.
        /// </exception>
        public static byte[] AddInvisibleTextLayers(
            byte[] pdf,
            IReadOnlyDictionary<int, IReadOnlyList<PositionedText>> pageItems,
            byte[] trueTypeFont)
        {
            Seltevan.PdfEditor.Licensing.LicenseGuard.EnsureInitialized();
            if (pdf is null) throw new ArgumentNullException(nameof(pdf));
            if (pageItems is null) throw new ArgumentNullException(nameof(pageItems));
            if (trueTypeFont is null) throw new ArgumentNullException(nameof(trueTypeFont));

            // Encrypted input is rejected before anything else is looked at.
            var doc = PdfDocument.Load(pdf);
            if (doc.IsEncrypted)
                throw new NotSupportedException(
                    "Encrypted PDF files are not supported. Remove the password protection and try again.");

            foreach (var kv in pageItems)
            {
                if (kv.Value is null)
                    throw new ArgumentException($"Items list for page {kv.Key} is null.", nameof(pageItems));
                // Every page is validated before any work is done, so a bad entry fails without
                // partial output.
                if (kv.Key < 1 || kv.Key > doc.PageCount)
                    throw new ArgumentOutOfRangeException(nameof(pageItems),
                        $"Page {kv.Key} is out of range (document has {doc.PageCount} pages).");
            }
            // The page limit is checked against the whole document, not only against the affected
            // pages.
            Seltevan.PdfEditor.Licensing.LicenseGuard.EnforcePageLimit(doc.PageCount);

            bool anything = false;
            foreach (var kv in pageItems)
                if (kv.Value.Count > 0) { anything = true; break; }
            // When no page has any items, the input array itself is returned, not a copy.
            if (!anything) return pdf;

            var font = TrueTypeFontProgram.Parse(trueTypeFont);
            // A font that cannot be parsed is reported only once there is text to place.
            if (font is null)
                throw new ArgumentException("The supplied bytes are not a parseable TrueType font.",
                                            nameof(trueTypeFont));

            int parsedMax = 0;
            // New object numbers start above every number in the cross-reference table, so they
            // cannot reuse an existing object.
            foreach (var kv in doc.XrefTable)
                if (kv.Key > parsedMax) parsedMax = kv.Key;

            // Five new object numbers, above the highest one in the cross-reference table.
            int fontObjNum = parsedMax + 1;       // /Type0
            int cidFontObjNum = parsedMax + 2;    // /CIDFontType2
            int descriptorObjNum = parsedMax + 3; // /FontDescriptor
            int fontFileObjNum = parsedMax + 4;   // /FontFile2 (the TTF bytes, Flate'd)
            int toUnicodeObjNum = parsedMax + 5;  // /ToUnicode CMap

            // ---- Build the CIDFont once — it is shared document-wide. Only the
            //      glyphs actually used get width entries. ----

            var usedGlyphs = new SortedDictionary<int, int>(); // glyphId -> width (1/1000)
            // Unicode of each used glyph, kept separately so the ToUnicode CMap can
            // be built once at the end without re-parsing the content streams.
            var glyphToUnicode = new Dictionary<int, string>();

            // Encode every item's text once, up front, and remember the result.
            //
            // We NEED the natural advance here, before any content stream exists, so
            // that the run can be fitted to the OCR'd bounds (see BuildLayerContent).
            // Encoding a second time there would be harmless — the encoding is a pure
            // function of the text and the font — but encoding once is cheaper and,
            // more importantly, makes it impossible for the width used by Tz and the
            // glyphs actually drawn to ever disagree.
            var encoded = new Dictionary<int, List<(string hex, double naturalAdvance)>>();

            foreach (var kv in pageItems)
            {
                var items = kv.Value;
                var perItem = new List<(string hex, double naturalAdvance)>(items.Count);

                foreach (var it in items)
                {
                    var hex = new StringBuilder();
                    double advance = 0;
                    // Null text is encoded as empty and produces no glyphs.
                    string str = it.Text is null ? string.Empty : it.Text;

                    // Characters are mapped one UTF-16 unit at a time, so each half of a surrogate
                    // pair is looked up on its own.
                    foreach (char ch in str)
                    {
                        int gid = 0;          // 0 == .notdef
                        int widthUnits = 1000;

                        // A mapping to glyph 0 is handled like a missing mapping, taking .notdef
                        // and width 1000, so the W array and DW stay consistent.
                        if (font.UnicodeToGlyphId.TryGetValue(ch, out int mapped) && mapped != 0)
                        {
                            gid = mapped;
                            // A mapped glyph with no advance entry gets width 0, so it adds
                            // nothing to the natural advance.
                            widthUnits = font.GlyphIdToWidth.TryGetValue(gid, out int w) ? w : 0;
                            // Normalize to 1/1000 text space.
                            widthUnits = font.UnitsPerEm > 0
                                ? (int)Math.Round(widthUnits * 1000.0 / font.UnitsPerEm)
                                : widthUnits;
                        }
                        // An unmapped char falls through as .notdef, width 1000.

                        hex.Append(gid.ToString("X4", CultureInfo.InvariantCulture));
                        // Repeated glyphs rewrite the same width, so duplicates across items and
                        // pages are harmless.
                        usedGlyphs[gid] = widthUnits;
                        // The last character seen for a glyph id wins. For .notdef, every unmapped
                        // character shares id 0, so only one of them survives in the ToUnicode
                        // map.
                        glyphToUnicode[gid] = ch.ToString();
                        // PDF advances by w/1000 * fontSize text-space units.
                        advance += (widthUnits / 1000.0) * it.FontSize;
                    }

                    perItem.Add((hex.ToString(), advance));
                }

                encoded[kv.Key] = perItem;
            }

            // ---- Objects (the five new ones, plus the patched page dicts) ----

            var objMods = new List<ObjectModification>
            {
                new ObjectModification
                {
                    ObjNum = fontFileObjNum, GenNum = 0,
                    NewObject = BuildFontFile(trueTypeFont),
                },
                new ObjectModification
                {
                    ObjNum = toUnicodeObjNum, GenNum = 0,
                    NewObject = BuildToUnicode(glyphToUnicode),
                },
                new ObjectModification
                {
                    ObjNum = descriptorObjNum, GenNum = 0,
                    NewObject = BuildFontDescriptor(fontFileObjNum),
                },
                new ObjectModification
                {
                    ObjNum = cidFontObjNum, GenNum = 0,
                    NewObject = BuildCidFont(descriptorObjNum, usedGlyphs),
                },
                new ObjectModification
                {
                    ObjNum = fontObjNum, GenNum = 0,
                    NewObject = BuildType0Font(cidFontObjNum, toUnicodeObjNum),
                },
            };

            var streamMods = new List<StreamModification>();
            var fontRef = new PdfRef(fontObjNum, 0);

            // Visit the affected pages in a stable (ascending) order so the rewrite
            // offsets are deterministic run to run.
            var affected = new List<int>(encoded.Keys);
            // The sort makes the output byte-for-byte repeatable regardless of the dictionary's
            // enumeration order.
            affected.Sort();

            foreach (int pageNum in affected)
            {
                var items = pageItems[pageNum];
                // Empty lists are skipped here as well, so those pages keep their original
                // dictionary and content.
                if (items.Count == 0) continue;

                var page = doc.Pages[pageNum - 1];

                byte[] existing;
                // The page number is added to the message so the failing page can be identified.
                // The inner exception is kept.
                try { existing = doc.GetPageContentStreamData(page); }
                catch (NotSupportedException ex)
                {
                    throw new NotSupportedException(
                        $"Could not read page {pageNum}'s existing content stream: " + ex.Message, ex);
                }

                byte[] layer = BuildLayerContent(existing, items, encoded[pageNum]);
                // The layer goes after the existing content, which is why the final CTM of that
                // content has to be undone inside the layer.
                byte[] combined = Concat(existing, layer);

                // The page dictionary is rebuilt with its own resources, so inherited /Resources
                // objects are never modified.
                var pageDictWithFont = BuildPageDictWithFont(doc, page, fontRef);

                streamMods.Add(new StreamModification
                {
                    PageNumber = page.PageNumber,
                    PageDictRef = page.PageRef,
                    OriginalPageDict = pageDictWithFont,
                    NewStreamData = combined,
                    ReplacementCount = 0,
                });
            }

            // This returns the input unchanged if every affected page turned out to be empty.
            if (streamMods.Count == 0) return pdf;

            return PdfRewriter.WriteIncrementalWithObjectMods(doc, streamMods, objMods);
        }

        // --------------------------------------------------------------------
        // Object builders
        // --------------------------------------------------------------------

        private static PdfStream BuildFontFile(byte[] fontBytes)
        {
            var entries = new PdfDict();
            // Length1 is the uncompressed font length, recorded before Flate compression.
            entries.Set("Length1", new PdfInt(fontBytes.Length));
            entries.Set("Filter", new PdfName("FlateDecode"));
            return new PdfStream(entries, FlateCodec.Compress(fontBytes));
        }

        private static PdfStream BuildToUnicode(Dictionary<int, string> map)
        {
            var sb = new StringBuilder();
            sb.Append("/CIDInit /ProcSet findresource begin\n");
            sb.Append("12 dict begin\nbegincmap\n");
            sb.Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n");
            sb.Append("/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n");
            sb.Append("1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");

            // beginbfchar blocks are capped at 100 entries by the spec.
            var keys = new List<KeyValuePair<int, string>>(map);
            // Entries are written in blocks of at most 100. Example: 250 glyphs give blocks of
            // 100, 100 and 50.
            for (int i = 0; i < keys.Count; i += 100)
            {
                int take = Math.Min(100, keys.Count - i);
                sb.Append(take).Append(" beginbfchar\n");
                for (int j = 0; j < take; j++)
                {
                    var kv = keys[i + j];
                    sb.Append('<').Append(kv.Key.ToString("X4", CultureInfo.InvariantCulture)).Append("> ");
                    // Each glyph maps to the UTF-16BE hex of a single char.
                    sb.Append('<').Append(Utf16BeHex(kv.Value)).Append(">\n");
                }
                sb.Append("endbfchar\n");
            }

            sb.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
            byte[] raw = AsciiBytes(sb.ToString());

            var entries = new PdfDict();
            entries.Set("Filter", new PdfName("FlateDecode"));
            return new PdfStream(entries, FlateCodec.Compress(raw));
        }

        private static PdfDict BuildFontDescriptor(int fontFileObjNum)
        {
            var d = new PdfDict();
            d.Set("Type", new PdfName("FontDescriptor"));
            d.Set("FontName", new PdfName("DejaVuSans"));
            d.Set("Flags", new PdfInt(32)); // bit 6 (0x20) = non-symbolic
            d.Set("FontBBox", new PdfArray(new List<PdfObj>
            {
                new PdfInt(-500), new PdfInt(-300), new PdfInt(1500), new PdfInt(1000),
            }));
            d.Set("ItalicAngle", new PdfInt(0));
            d.Set("Ascent", new PdfInt(800));
            d.Set("Descent", new PdfInt(-200));
            d.Set("CapHeight", new PdfInt(700));
            d.Set("StemV", new PdfInt(80));
            d.Set("FontFile2", new PdfRef(fontFileObjNum, 0));
            return d;
        }

        /// <summary>
        /// Identity-H + CIDFontType2 means CID == GID: when a content stream calls
        /// <c>Tj</c> with bytes <c>&lt;0041&gt;</c>, those bytes are interpreted as
        /// the number 0x0041, and <c>CIDToGIDMap /Identity</c> resolves that to
        /// glyph 0x41. Every used glyph id other than .notdef gets an explicit
        /// width entry.
        /// </summary>
        private static PdfDict BuildCidFont(int descriptorObjNum, SortedDictionary<int, int> widths)
        {
            var d = new PdfDict();
            d.Set("Type", new PdfName("Font"));
            d.Set("Subtype", new PdfName("CIDFontType2"));
            d.Set("BaseFont", new PdfName("DejaVuSans"));

            var csi = new PdfDict();
            csi.Set("Registry", new PdfStr("Adobe", false));
            csi.Set("Ordering", new PdfStr("Identity", false));
            csi.Set("Supplement", new PdfInt(0));
            d.Set("CIDSystemInfo", csi);

            d.Set("FontDescriptor", new PdfRef(descriptorObjNum, 0));
            d.Set("CIDToGIDMap", new PdfName("Identity"));
            d.Set("DW", new PdfInt(1000));

            // W in the one-run-per-glyph form: [ gid [ width ] ].
            var w = new PdfArray();
            foreach (var kv in widths)
            {
                // .notdef is given width 1000 when encoding, which matches DW, so it needs no W
                // entry.
                if (kv.Key == 0) continue; // .notdef is covered by DW
                w.Items.Add(new PdfInt(kv.Key));
                w.Items.Add(new PdfArray(new List<PdfObj> { new PdfInt(kv.Value) }));
            }
            // When only .notdef was used, W is omitted and every glyph falls back to DW.
            if (w.Count > 0) d.Set("W", w);

            return d;
        }

        private static PdfDict BuildType0Font(int cidFontObjNum, int toUnicodeObjNum)
        {
            var d = new PdfDict();
            d.Set("Type", new PdfName("Font"));
            d.Set("Subtype", new PdfName("Type0"));
            d.Set("BaseFont", new PdfName("DejaVuSans"));
            d.Set("Encoding", new PdfName("Identity-H"));
            d.Set("DescendantFonts",
                new PdfArray(new List<PdfObj> { new PdfRef(cidFontObjNum, 0) }));
            // Optional for selection, mandatory for CORRECT selection. Without it a
            // copy/paste returns Identity-H's 2-byte values as if they were Unicode.
            d.Set("ToUnicode", new PdfRef(toUnicodeObjNum, 0));
            return d;
        }

        // --------------------------------------------------------------------
        // Content-stream construction
        // --------------------------------------------------------------------

        private static byte[] BuildLayerContent(
            byte[] existingContent,
            IReadOnlyList<PositionedText> items,
            List<(string hex, double naturalAdvance)> encoded)
        {
            var finalCtm = ComputeFinalCtm(existingContent);

            var sb = new StringBuilder();
            // The leading newline keeps the appended q from merging with a final token of the
            // existing stream that has no trailing whitespace.
            sb.Append("\nq\n");

            // Emit inverse cm only when the CTM is non-identity and inversion succeeds.
            if (!IsIdentity(finalCtm) && TryInvert(finalCtm, out var inv))
                sb.AppendFormat(CultureInfo.InvariantCulture,
                    "{0} {1} {2} {3} {4} {5} cm\n",
                    Fmt(inv.A), Fmt(inv.B), Fmt(inv.C), Fmt(inv.D), Fmt(inv.E), Fmt(inv.F));

            // Render mode 3 is set once for the whole text object and applies to every item below.
            sb.Append("BT\n3 Tr\n");

            for (int idx = 0; idx < items.Count; idx++)
            {
                var it = items[idx];
                // The encoded list is indexed in parallel with items, so both must come from the
                // same page's list in the same order.
                var (hex, naturalAdvance) = encoded[idx];
                // The hex string is empty only when the text was null or empty. Such items emit
                // nothing, not even Tf.
                if (hex.Length == 0) continue;

                // Tf needs a positive size, so 1 is used when FontSize is zero or negative. The
                // advance computed earlier used the raw size, so such items keep Tz 100.
                double f = it.FontSize > 0 ? it.FontSize : 1.0;

                sb.AppendFormat(CultureInfo.InvariantCulture,
                    "/{0} {1} Tf\n", FontResourceName, Fmt(f));

                // Fit the run to the region OCR measured it in. 100 — the default —
                // is used when no target width is known.
                double hScale = 100.0;
                // A zero or negative natural advance (all zero-width glyphs, or a FontSize of zero
                // or less) leaves Tz at 100, because there is nothing meaningful to scale.
                if (it.TargetWidth.HasValue && naturalAdvance > 0.001)
                {
                    // This is the ratio of the measured width to the natural width, as a
                    // percentage. Example: a target of 120 and a natural advance of 100 give Tz
                    // 120.
                    hScale = it.TargetWidth.Value / naturalAdvance * 100.0;
                    if (hScale < 1.0) hScale = 1.0;       // Tz 0 would collapse the run
                    if (hScale > 1000.0) hScale = 1000.0; // pathological span: cap, don't explode
                }

                sb.AppendFormat(CultureInfo.InvariantCulture, "{0} Tz\n", Fmt(hScale));
                // Tm replaces the text matrix outright, so every item is positioned absolutely,
                // independent of the items before it. Tz and Tf stay in force until the next item
                // resets them.
                sb.AppendFormat(CultureInfo.InvariantCulture,
                    "1 0 0 1 {0} {1} Tm\n", Fmt(it.X), Fmt(it.Y));
                sb.Append('<').Append(hex).Append("> Tj\n");
            }

            sb.Append("ET\nQ\n");
            return AsciiBytes(sb.ToString());
        }

        /// <summary>
        /// Copy every page-dict entry except <c>/Contents</c> and any locally
        /// overridden <c>/Resources</c> (which is REPLACED, not mutated — a
        /// <c>/Resources</c> can be inherited from a parent and mutating it in
        /// place writes through to other pages).
        /// </summary>
        private static PdfDict BuildPageDictWithFont(PdfDocument doc, PdfPage page, PdfRef fontRef)
        {
            var d = new PdfDict();

            // Copy everything except Contents and Resources (handled below).
            foreach (var kv in page.PageDict.Entries)
            {
                if (kv.Key == "Resources" || kv.Key == "Contents") continue;
                d.Set(kv.Key, kv.Value);
            }

            // Effective resources: the page's own, or walk up the /Parent chain.
            // Copy the whole /Font subdict and the whole /Resources dict so we
            // neither drop nor overwrite an existing entry.
            var origRes = GetEffectiveResources(doc, page);
            var newRes = new PdfDict();
            if (origRes != null)
            {
                foreach (var kv in origRes.Entries)
                {
                    // /Font is skipped here because it is rebuilt below with the layer font added.
                    if (kv.Key == "Font") continue;
                    newRes.Set(kv.Key, kv.Value);
                }
            }

            var newFonts = new PdfDict();
            // /Font may be an indirect object, so it is resolved before its entries are copied. An
            // existing entry named _OcrF would be overwritten below.
            if (origRes != null && doc.ResolveIfRef(origRes.Get("Font")) is PdfDict fd)
                foreach (var f in fd.Entries)
                    newFonts.Set(f.Key, f.Value);

            newFonts.Set(FontResourceName, fontRef);
            newRes.Set("Font", newFonts);
            d.Set("Resources", newRes);
            return d;
        }

        private static PdfDict? GetEffectiveResources(PdfDocument doc, PdfPage page)
        {
            PdfDict? node = page.PageDict;
            int visited = 0;
            // The walk stops after 50 levels, so a cyclic /Parent chain cannot loop forever.
            while (node != null && visited++ < 50)
            {
                // The nearest /Resources wins, the same way inheritance resolves it.
                if (doc.ResolveIfRef(node.Get("Resources")) is PdfDict r) return r;
                node = doc.ResolveIfRef(node.Get("Parent")) as PdfDict;
            }
            return null;
        }

        // --------------------------------------------------------------------
        // CTM tracking — a 6-element affine matrix [a b c d e f]:
        //   x' = a*x + c*y + e
        //   y' = b*x + d*y + f
        // --------------------------------------------------------------------

        // Returns (a, b, c, d, e, f) of the content stream's final CTM: start at
        // identity, walk q/Q to maintain the graphics-state stack, and post-multiply
        // each cm operator onto the CTM (row-vector convention, so the new cm
        // transforms the existing coordinate system).
        private static (double A, double B, double C, double D, double E, double F) ComputeFinalCtm(byte[] content)
        {
            double A = 1, B = 0, C = 0, D = 1, E = 0, F = 0;
            var stack = new Stack<(double, double, double, double, double, double)>();

            List<ContentOperator> ops;
            try { ops = ContentStreamParser.Parse(content); }
            catch { return (1, 0, 0, 1, 0, 0); } // unparseable stream: fail soft to identity

            foreach (var op in ops)
            {
                if (op.Operator == "q")
                {
                    stack.Push((A, B, C, D, E, F));
                }
                else if (op.Operator == "Q")
                {
                    // An unbalanced Q is ignored rather than reset, so the CTM built up so far
                    // carries on.
                    if (stack.Count > 0)
                        (A, B, C, D, E, F) = stack.Pop();
                }
                else if (op.Operator == "cm" && op.Operands != null && op.Operands.Count == 6)
                {
                    double m0 = Num(op.Operands[0]), m1 = Num(op.Operands[1]);
                    double m2 = Num(op.Operands[2]), m3 = Num(op.Operands[3]);
                    double m4 = Num(op.Operands[4]), m5 = Num(op.Operands[5]);

                    // Post-multiply: new CTM = cm_matrix * current CTM.
                    double nA = m0 * A + m1 * C;
                    double nB = m0 * B + m1 * D;
                    double nC = m2 * A + m3 * C;
                    double nD = m2 * B + m3 * D;
                    // The translation row picks up the existing translation unchanged, because the
                    // cm's own offset is mapped through the current linear part and then added to
                    // E and F.
                    double nE = m4 * A + m5 * C + E;
                    double nF = m4 * B + m5 * D + F;

                    A = nA; B = nB; C = nC; D = nD; E = nE; F = nF;
                }
            }

            return (A, B, C, D, E, F);
        }

        // Invert a 6-element affine matrix.
        // Returns false (result is identity) if the matrix is degenerate (det ≈ 0).
        private static bool TryInvert(
            (double A, double B, double C, double D, double E, double F) m,
            out (double A, double B, double C, double D, double E, double F) inv)
        {
            double det = m.A * m.D - m.B * m.C;
            // A near-zero determinant means the final CTM flattens the page onto a line. No
            // inverse cm is emitted then, and the layer is placed under that CTM as it stands.
            if (Math.Abs(det) < 1e-12)
            {
                inv = (1, 0, 0, 1, 0, 0);
                return false;
            }

            double iA =  m.D / det;
            double iB = -m.B / det;
            double iC = -m.C / det;
            double iD =  m.A / det;
            // The inverse translation undoes the offset after the linear part is undone. Example:
            // a scale of 2 with a translate of (10, 20) inverts to a scale of 0.5 with a translate
            // of (-5, -10).
            double iE = (m.C * m.F - m.D * m.E) / det;
            double iF = (m.B * m.E - m.A * m.F) / det;

            inv = (iA, iB, iC, iD, iE, iF);
            return true;
        }

        // Returns true when every element is within 1e-9 of the identity.
        private static bool IsIdentity((double A, double B, double C, double D, double E, double F) m)
            => Math.Abs(m.A - 1) < 1e-9 && Math.Abs(m.B) < 1e-9 &&
               Math.Abs(m.C) < 1e-9 && Math.Abs(m.D - 1) < 1e-9 &&
               Math.Abs(m.E) < 1e-9 && Math.Abs(m.F) < 1e-9;

        // Read a numeric operand regardless of whether it was stored as PdfInt or PdfReal.
        private static double Num(PdfObj o)
        {
            if (o is PdfInt i) return i.Value;
            if (o is PdfReal r) return r.Value;
            // A non-numeric operand counts as 0.
            return 0;
        }

        // --------------------------------------------------------------------
        // Small helpers
        // --------------------------------------------------------------------

        private static string Utf16BeHex(string s)
        {
            var sb = new StringBuilder(s.Length * 4);
            foreach (byte b in Encoding.BigEndianUnicode.GetBytes(s))
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        private static byte[] AsciiBytes(string s)
        {
            var b = new byte[s.Length];
            // Only the low byte of each char is kept. The generated text is ASCII:
            // invariant-culture numbers, hex digits and operators.
            for (int i = 0; i < s.Length; i++) b[i] = (byte)(s[i] & 0xFF);
            return b;
        }

        private static byte[] Concat(byte[] a, byte[] b)
        {
            var r = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, r, 0, a.Length);
            Buffer.BlockCopy(b, 0, r, a.Length, b.Length);
            return r;
        }

        private static string Fmt(double v)
        {
            // Whole values print without a decimal point. Others print with up to four decimals,
            // so 12.34567 becomes "12.3457".
            if (v == Math.Floor(v) && Math.Abs(v) < 1e15)
                return ((long)v).ToString(CultureInfo.InvariantCulture);
            return v.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }
}
