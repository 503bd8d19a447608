using System;
using System.Collections.Generic;

namespace Seltevan.PdfEditor.Engine
{
    // Answers one question per form widget: how far in from the widget's left edge can its
    // own text start without colliding with text drawn on the same page?
    //
    // Widgets are mapped to the page whose /Annots array references them, and the text
    // blocks of that page are extracted once and cached. A text block counts as an
    // obstruction when it overlaps the widget vertically, starts at (or within 1pt of) the
    // widget's left edge or before it, and reaches into the widget. The returned inset
    // clears the rightmost such block, capped at half the widget width and never below
    // the default inset. Widgets not found on any page get the default inset.
    internal class FormFieldOverlapDetector
    {
        private readonly PdfDocument _doc;
        private readonly Dictionary<int, PdfPage> _widgetToPage;
        /// <summary>
        /// Keyed by page number and never cleared, so each page's text is extracted at most once
        /// per detector; text added to a page later is not seen.
        /// </summary>
        private readonly Dictionary<int, List<FieldLabelResolver.TextBlockInfo>> _pageBlocksCache =
            new Dictionary<int, List<FieldLabelResolver.TextBlockInfo>>();

        public FormFieldOverlapDetector(PdfDocument doc)
        {
            _doc = doc;
            // The widget-to-page map is built once here, so annotations added to pages after
            // construction get the default inset.
            _widgetToPage = BuildWidgetPageMap(doc);
        }


        /// <summary>
        /// Returns the left inset for a widget's text so that it starts right of any page text
        /// block covering the widget's left edge; the default inset when nothing obstructs it.
        /// </summary>
        public double GetLeftOriginInBBox(int widgetObjNum,
                                          double rectX1, double rectY1,
                                          double rectX2, double rectY2,
                                          double defaultLeftInset)
        {
            if (!_widgetToPage.TryGetValue(widgetObjNum, out var page))
                return defaultLeftInset;

            // Extract or retrieve page text blocks from cache
            if (!_pageBlocksCache.TryGetValue(page.PageNumber, out var pageBlocks))
            {
                pageBlocks = FieldLabelResolver.ExtractTextBlocks(_doc, page);
                _pageBlocksCache[page.PageNumber] = pageBlocks;
            }


            // Rect corners may arrive in either order; every test below relies on the min/max
            // form.
            double rect_min_x = Math.Min(rectX1, rectX2);
            double rect_min_y = Math.Min(rectY1, rectY2);
            double rect_max_x = Math.Max(rectX1, rectX2);
            double rect_max_y = Math.Max(rectY1, rectY2);
            double rect_w = rect_max_x - rect_min_x;


            double absoluteLeftCeiling = double.NegativeInfinity;

            foreach (var block in pageBlocks)
            {
                // Width is always estimated with Helvetica metrics, whatever font the block really
                // uses, so obstructions can be under- or overestimated.
                double blockWidth = EstimateTextWidth(block.Text, block.FontSize);
                double blockLeftX = block.X;
                double blockRightX = block.X + blockWidth;

                // Vertical overlap of the block's approximate glyph extent with the widget's Y-span (no extra margin)
                double block_top_y = block.Y + block.FontSize * 0.8;
                // Glyphs are taken to reach 80% of the font size above the baseline and 20% below:
                // a 10pt block at Y=100 spans 98..108.
                double block_bot_y = block.Y - block.FontSize * 0.2;
                bool verticalOverlap = !(block_top_y < rect_min_y || block_bot_y > rect_max_y);

                // Obstruction check: block starts no more than 1.0pt right of the widget's left edge
                // and reaches into the widget.
                bool horizontalOverlap = !(blockLeftX >= rect_max_x || blockRightX <= rect_min_x ||
                                           blockLeftX > rect_min_x + 1.0);

                // Blocks starting more than 1pt right of the left edge are ignored even when they
                // overlap the widget; only text covering the edge pushes the origin.
                if (verticalOverlap && horizontalOverlap)
                {
                    if (blockRightX > absoluteLeftCeiling)
                        absoluteLeftCeiling = blockRightX;
                }
            }

            // No obstructing block on the page.
            if (double.IsNegativeInfinity(absoluteLeftCeiling))
                return defaultLeftInset;

            // A 2pt gap follows the rightmost block: a block ending at x=130 over a widget
            // starting at x=100 gives an inset of 32.
            double inset = absoluteLeftCeiling - rect_min_x + 2.0;
            // Never exceed 50% of the width rect!
            double maxInset = Math.Max(defaultLeftInset, rect_w * 0.5);
            // The cap is half the width, or the default when that is larger: a 40pt wide widget
            // with default 2 is capped at 20.
            if (inset > maxInset)
                inset = maxInset;


            // The default is the floor even when the computed inset is smaller.
            if (inset < defaultLeftInset)
                inset = defaultLeftInset;

            return inset;
        }


        /// <summary>
        /// Estimates a string's drawn width in PDF user-space points using standard Helvetica widths.
        /// </summary>
        private static double EstimateTextWidth(string text, double fontSize)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            double wSum = 0;
            foreach (char c in text)
            {
                // Characters outside printable ASCII are counted at the width of a space, so
                // non-Latin text is measured only roughly.
                if (c >= 32 && c <= 126)
                    wSum += DefaultWidths[c - 32];
                else
                    wSum += DefaultWidths[0]; // fallback space width
            }
            // Widths are in 1/1000 em: a 556-unit glyph at 12pt is 6.672pt wide.
            return wSum * fontSize / 1000.0;
        }

        /// <summary>Helvetica AFM widths for ASCII 32-126.</summary>
        private static readonly int[] DefaultWidths = PdfLayoutEngine.GetHelveticaWidths();

        private static Dictionary<int, PdfPage> BuildWidgetPageMap(PdfDocument doc)
        {
            var map = new Dictionary<int, PdfPage>();
            foreach (var page in doc.Pages)
            {
                var annots = doc.ResolveIfRef(page.PageDict.Get("Annots")) as PdfArray;
                if (annots == null) continue;
                foreach (var ref_ in annots.Items)
                {
                    // The first page that references a widget wins; inline annotation dicts are
                    // not PdfRef entries and are never mapped.
                    if (ref_ is PdfRef pr && !map.ContainsKey(pr.ObjNum))
                        map[pr.ObjNum] = page;
                }
            }
            return map;
        }
    }
}
