using System.Globalization;
using System.Text;
using Seltevan.PdfEditor.Engine;

namespace Seltevan.PdfEditor;

/// <summary>
/// Lays the content of a <see cref="PdfDocumentBuilder"/> out over fixed pages of a
/// <see cref="PdfBuilder"/>, and holds the Standard-14 width tables that the text measuring code
/// across the library shares.
/// </summary>
internal static class PdfLayoutEngine
{
    // AFM widths in 1/1000 em for codes 32..126 (WinAnsi: 39 is quotesingle, 96 is grave).
    static readonly int[] HelveticaWidths =
    {
        278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,  // 32-47
        556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,  // 48-63
        1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778, // 64-79
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,  // 80-95
        333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,  // 96-111
        556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584,       // 112-126
    };

    static readonly int[] TimesWidths =
    {
        250, 333, 408, 500, 500, 833, 778, 180, 333, 333, 500, 564, 250, 333, 250, 278,  // 32-47
        500, 500, 500, 500, 500, 500, 500, 500, 500, 500, 278, 278, 564, 564, 564, 444,  // 48-63
        921, 722, 667, 667, 722, 611, 556, 722, 722, 333, 389, 722, 611, 889, 722, 722,  // 64-79
        556, 722, 667, 556, 611, 722, 722, 944, 722, 722, 611, 333, 278, 333, 469, 500,  // 80-95
        333, 444, 500, 444, 500, 444, 333, 500, 500, 278, 278, 500, 278, 778, 500, 500,  // 96-111
        500, 500, 333, 389, 278, 500, 500, 722, 500, 500, 444, 480, 200, 480, 541,       // 112-126
    };

    static readonly int[] CourierWidths = Enumerable.Repeat(600, 95).ToArray();

    /// <summary>Helvetica widths for codes 32..126; index with code - 32.</summary>
    public static int[] GetHelveticaWidths() => HelveticaWidths;

    /// <summary>Times-Roman widths for codes 32..126; index with code - 32.</summary>
    public static int[] GetTimesWidths() => TimesWidths;

    /// <summary>Courier widths for codes 32..126 (all 600).</summary>
    public static int[] GetCourierWidths() => CourierWidths;

    /// <summary>Line height as a multiple of the font size; the baseline sits one font size below the line top.</summary>
    const double LineSpacing = 1.2;

    /// <summary>Space above and below a horizontal rule in the flow.</summary>
    const double RuleGap = 6;

    /// <summary>Space above and below a header or footer line.</summary>
    const double HFLineGap = 3;

    /// <summary>
    /// Flows the content items over as many pages as they need, then draws the header and footer
    /// on every page, when the page count for {pages} is known. Always yields at least one page.
    /// </summary>
    public static PdfBuilder Layout(PdfDocumentBuilder document)
    {
        var builder = PdfBuilder.Create();
        var meta = document.DocMetadata;
        builder.Metadata.Title = meta.Title;
        builder.Metadata.Author = meta.Author;
        builder.Metadata.Subject = meta.Subject;
        builder.Metadata.Creator = meta.Creator;
        builder.Metadata.Keywords = meta.Keywords;

        var flow = new Flow(document, builder);
        foreach (var item in document.ContentItems)
        {
            switch (item)
            {
                case LayoutParagraphItem p:
                    flow.Paragraph(p);
                    break;
                case LayoutSpacingItem s:
                    flow.Spacing(s.Points);
                    break;
                case LayoutHorizontalRuleItem r:
                    flow.Rule(r);
                    break;
                case LayoutImageItem img:
                    flow.Image(img);
                    break;
                case LayoutQrItem qr:
                    flow.Qr(qr);
                    break;
                case LayoutTableItem t:
                    flow.Table(t.Table);
                    break;
                case LayoutPageBreakItem:
                    flow.NewPage();
                    break;
            }
        }

        int total = builder.PageModels.Count;
        for (int i = 0; i < total; i++)
        {
            if (document.HeaderModel != null)
                flow.HeaderFooter(document.HeaderModel, builder.PageModels[i], i + 1, total, document.PageHeight - document.MarginTop / 2);
            if (document.FooterModel != null)
                flow.HeaderFooter(document.FooterModel, builder.PageModels[i], i + 1, total, document.MarginBottom / 2);
        }
        return builder;
    }

    /// <summary>Width of the text in points, with the family picked from the font name as the engine resolves it.</summary>
    static double MeasureText(string text, string fontName, double fontSize, bool bold)
    {
        int[] widths;
        bool courier = false;
        if (fontName.StartsWith("Courier", StringComparison.OrdinalIgnoreCase)) { widths = CourierWidths; courier = true; }
        else if (fontName.StartsWith("Times", StringComparison.OrdinalIgnoreCase)) widths = TimesWidths;
        else widths = HelveticaWidths;

        double units = 0;
        foreach (char c in text)
        {
            // Codes past ASCII are mostly accented letters, so they count as an 'o' rather than a space.
            if (c >= 32 && c <= 126) units += widths[c - 32];
            else units += c > 126 ? widths['o' - 32] : widths[0];
        }
        // Bold faces are taken as 5% wider, as elsewhere in the library; Courier stays fixed-pitch.
        if (bold && !courier) units *= 1.05;
        return units * fontSize / 1000;
    }

    /// <summary>
    /// Breaks the text into lines no wider than maxWidth: at newlines, then between words. A word
    /// wider than a line on its own is cut between characters, with at least one character per
    /// line, so the loop always ends.
    /// </summary>
    static List<string> WrapText(string text, string fontName, double fontSize, bool bold, double maxWidth)
    {
        var lines = new List<string>();
        foreach (string hardLine in text.Replace("\r\n", "\n").Split('\n'))
        {
            string current = string.Empty;
            foreach (string w in hardLine.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string word = w;
                string candidate = current.Length == 0 ? word : current + " " + word;
                if (MeasureText(candidate, fontName, fontSize, bold) <= maxWidth)
                {
                    current = candidate;
                    continue;
                }
                if (current.Length > 0)
                    lines.Add(current);
                while (word.Length > 1 && MeasureText(word, fontName, fontSize, bold) > maxWidth)
                {
                    int n = 1;
                    while (n < word.Length && MeasureText(word.Substring(0, n + 1), fontName, fontSize, bold) <= maxWidth)
                        n++;
                    lines.Add(word.Substring(0, n));
                    word = word.Substring(n);
                }
                current = word;
            }
            lines.Add(current);
        }
        return lines;
    }

    static double AlignX(PdfHorizontalAlignment alignment, double left, double width, double itemWidth) => alignment switch
    {
        PdfHorizontalAlignment.Center => left + (width - itemWidth) / 2,
        PdfHorizontalAlignment.Right => left + width - itemWidth,
        _ => left,
    };

    /// <summary>The page being filled and the cursor on it, which moves down from the top margin.</summary>
    sealed class Flow
    {
        readonly PdfDocumentBuilder _doc;
        readonly PdfBuilder _builder;
        readonly double _top;
        readonly double _bottom;
        readonly double _left;
        readonly double _width;
        PdfPageModel _page = null!;
        double _y;

        public Flow(PdfDocumentBuilder doc, PdfBuilder builder)
        {
            _doc = doc;
            _builder = builder;
            _top = doc.PageHeight - doc.MarginTop;
            _bottom = doc.MarginBottom;
            _left = doc.MarginLeft;
            _width = doc.PageWidth - doc.MarginLeft - doc.MarginRight;
            NewPage();
        }

        public void NewPage()
        {
            _page = new PdfPageModel { Width = _doc.PageWidth, Height = _doc.PageHeight };
            _builder.PageModels.Add(_page);
            _y = _top;
        }

        bool AtTop => _y >= _top;

        /// <summary>Moves to a new page when the height does not fit below the cursor, unless the page is still empty.</summary>
        void EnsureRoom(double height)
        {
            if (_y - height < _bottom && !AtTop)
                NewPage();
        }

        public void Paragraph(LayoutParagraphItem p)
        {
            double lineHeight = p.FontSize * LineSpacing;
            foreach (string line in WrapText(p.Text, p.FontName, p.FontSize, p.Bold, _width))
            {
                EnsureRoom(lineHeight);
                _page.Items.Add(new PdfTextItem
                {
                    Text = line, X = _left, Y = _y - p.FontSize, FontSize = p.FontSize, FontName = p.FontName,
                    Red = p.Red, Green = p.Green, Blue = p.Blue, Bold = p.Bold, Italic = p.Italic
                });
                _y -= lineHeight;
            }
        }

        /// <summary>Spacing that does not fit on the page ends it; the rest is not carried over.</summary>
        public void Spacing(double points)
        {
            if (_y - points < _bottom) NewPage();
            else _y -= points;
        }

        public void Rule(LayoutHorizontalRuleItem r)
        {
            EnsureRoom(r.Thickness + 2 * RuleGap);
            double y = _y - RuleGap - r.Thickness / 2;
            _page.Items.Add(new PdfLineItem
            {
                X1 = _left, Y1 = y, X2 = _left + _width, Y2 = y, StrokeWidth = r.Thickness,
                Red = r.Red, Green = r.Green, Blue = r.Blue
            });
            _y -= r.Thickness + 2 * RuleGap;
        }

        /// <summary>An image larger than the content area is scaled down to fit, keeping its aspect ratio.</summary>
        public void Image(LayoutImageItem img)
        {
            double scale = Math.Min(1, Math.Min(_width / img.Width, (_top - _bottom) / img.Height));
            double w = img.Width * scale, h = img.Height * scale;
            EnsureRoom(h);
            _page.Items.Add(new PdfImageItem
            {
                ImageData = img.ImageData, Format = PdfPageBuilder.DetectImageFormat(img.ImageData),
                X = _left, Y = _y - h, Width = w, Height = h
            });
            _y -= h;
        }

        public void Qr(LayoutQrItem qr)
        {
            var art = qr.Artwork;
            if (art == null) return;
            EnsureRoom(art.Height);
            var sb = new StringBuilder();
            art.Render(sb, AlignX(qr.Alignment, _left, _width, art.Width), _y - art.Height, StampColorSpace.Rgb);
            _page.Items.Add(new PdfRawContentItem { Content = sb.ToString() });
            _y -= art.Height;
        }

        // ------------------------------------------------------------ tables

        /// <summary>
        /// Draws the rows in order. A row that does not fit goes to the next page, where the header
        /// rows at the top of the table are drawn again first. Rows are not split.
        /// </summary>
        public void Table(LayoutTableModel t)
        {
            double[] cols = ColumnWidths(t);
            if (cols.Length == 0) return;

            int headerCount = 0;
            while (headerCount < t.Rows.Count && t.Rows[headerCount].IsHeader) headerCount++;

            int bodyIndex = 0;
            for (int i = 0; i < t.Rows.Count; i++)
            {
                var row = t.Rows[i];
                bool shade = false;
                if (!row.IsHeader)
                {
                    // Every second body row gets the alternating colour; header rows are not counted.
                    shade = bodyIndex % 2 == 1;
                    bodyIndex++;
                }

                double height = RowHeight(t, cols, row);
                if (_y - height < _bottom && !AtTop)
                {
                    NewPage();
                    if (i >= headerCount)
                        for (int h = 0; h < headerCount; h++)
                            DrawRow(t, cols, t.Rows[h], false);
                }
                DrawRow(t, cols, row, shade);
            }
        }

        double[] ColumnWidths(LayoutTableModel t)
        {
            if (t.FixedWidths != null)
                return t.FixedWidths.ToArray();
            if (t.RelativeWidths != null)
            {
                double sum = t.RelativeWidths.Sum();
                return t.RelativeWidths.Select(w => _width * w / sum).ToArray();
            }
            int count = t.Rows.Count == 0 ? 0 : t.Rows.Max(r => r.Cells.Sum(c => Math.Max(1, c.Options?.ColSpan ?? 1)));
            return Enumerable.Repeat(count == 0 ? 0 : _width / count, count).ToArray();
        }

        /// <summary>Each cell of the row with its left edge and width; cells past the last column are left out.</summary>
        IEnumerable<(LayoutTableCellModel Cell, double X, double Width)> PlaceCells(double[] cols, LayoutTableRowModel row)
        {
            double x = _left;
            int col = 0;
            foreach (var cell in row.Cells)
            {
                if (col >= cols.Length) yield break;
                int span = Math.Clamp(cell.Options?.ColSpan ?? 1, 1, cols.Length - col);
                double w = 0;
                for (int k = col; k < col + span; k++) w += cols[k];
                yield return (cell, x, w);
                x += w;
                col += span;
            }
        }

        double RowHeight(LayoutTableModel t, double[] cols, LayoutTableRowModel row)
        {
            double height = 0;
            foreach (var (cell, _, w) in PlaceCells(cols, row))
            {
                Padding(t, cell, out double pl, out double pr, out double pt, out double pb);
                height = Math.Max(height, pt + CellContent(cell, w - pl - pr, null, 0, 0) + pb);
            }
            return height;
        }

        void DrawRow(LayoutTableModel t, double[] cols, LayoutTableRowModel row, bool shade)
        {
            double height = RowHeight(t, cols, row);
            double bottom = _y - height;
            bool alternate = shade && t.AlternatingRowRed >= 0 && t.AlternatingRowGreen >= 0 && t.AlternatingRowBlue >= 0;
            foreach (var (cell, x, w) in PlaceCells(cols, row))
            {
                var o = cell.Options;
                if (o != null && o.HasBackground)
                    Fill(x, bottom, w, height, o.BackgroundRed, o.BackgroundGreen, o.BackgroundBlue);
                else if (alternate)
                    Fill(x, bottom, w, height, t.AlternatingRowRed, t.AlternatingRowGreen, t.AlternatingRowBlue);

                Padding(t, cell, out double pl, out double pr, out double pt, out double pb);
                double inner = w - pl - pr;
                double content = CellContent(cell, inner, null, 0, 0);
                double free = height - pt - pb - content;
                double offset = (o?.VerticalAlignment ?? PdfVerticalAlignment.Top) switch
                {
                    PdfVerticalAlignment.Middle => free / 2,
                    PdfVerticalAlignment.Bottom => free,
                    _ => 0,
                };
                CellContent(cell, inner, _page, x + pl, _y - pt - offset);

                if (t.BorderWidth > 0)
                    _page.Items.Add(new PdfRectangleItem
                    {
                        X = x, Y = bottom, Width = w, Height = height, StrokeWidth = t.BorderWidth,
                        StrokeRed = t.BorderRed, StrokeGreen = t.BorderGreen, StrokeBlue = t.BorderBlue
                    });
            }
            _y = bottom;
        }

        void Fill(double x, double y, double w, double h, double r, double g, double b)
        {
            // The engine strokes filled rectangles too, so the stroke takes the fill colour.
            _page.Items.Add(new PdfRectangleItem
            {
                X = x, Y = y, Width = w, Height = h, Fill = true, StrokeWidth = 0,
                StrokeRed = r, StrokeGreen = g, StrokeBlue = b, FillRed = r, FillGreen = g, FillBlue = b
            });
        }

        static void Padding(LayoutTableModel t, LayoutTableCellModel cell, out double left, out double right, out double top, out double bottom)
        {
            var o = cell.Options;
            left = o != null && o.PaddingLeft >= 0 ? o.PaddingLeft : t.CellPadding;
            right = o != null && o.PaddingRight >= 0 ? o.PaddingRight : t.CellPadding;
            top = o != null && o.PaddingTop >= 0 ? o.PaddingTop : t.CellPadding;
            bottom = o != null && o.PaddingBottom >= 0 ? o.PaddingBottom : t.CellPadding;
        }

        /// <summary>
        /// Stacks the cell's items in a column of the given width and returns their height. With a
        /// page, also draws them there, below top and from x on.
        /// </summary>
        static double CellContent(LayoutTableCellModel cell, double width, PdfPageModel? page, double x, double top)
        {
            var o = cell.Options;
            var align = o?.Alignment ?? PdfHorizontalAlignment.Left;
            double y = top;
            foreach (var item in cell.Items)
            {
                if (item is LayoutCellTextItem ti)
                {
                    string font = ti.FontName ?? o?.FontName ?? "Helvetica";
                    double size = ti.FontSize ?? o?.FontSize ?? 10;
                    bool bold = ti.Bold ?? o?.Bold ?? false;
                    foreach (string line in WrapText(ti.Text, font, size, bold, width))
                    {
                        page?.Items.Add(new PdfTextItem
                        {
                            Text = line, X = AlignX(align, x, width, MeasureText(line, font, size, bold)), Y = y - size,
                            FontSize = size, FontName = font, Bold = bold, Italic = ti.Italic ?? o?.Italic ?? false,
                            Red = ti.Red ?? o?.Red ?? 0, Green = ti.Green ?? o?.Green ?? 0, Blue = ti.Blue ?? o?.Blue ?? 0
                        });
                        y -= size * LineSpacing;
                    }
                }
                else if (item is LayoutCellImageItem ii)
                {
                    double scale = width > 0 && ii.Width > width ? width / ii.Width : 1;
                    double w = ii.Width * scale, h = ii.Height * scale;
                    page?.Items.Add(new PdfImageItem
                    {
                        ImageData = ii.ImageData, Format = PdfPageBuilder.DetectImageFormat(ii.ImageData),
                        X = AlignX(align, x, width, w), Y = y - h, Width = w, Height = h
                    });
                    y -= h;
                }
            }
            return top - y;
        }

        // ------------------------------------------------------------ header and footer

        /// <summary>
        /// Draws the header or footer block centred vertically on centerY, across the content width.
        /// </summary>
        public void HeaderFooter(LayoutHeaderFooterModel model, PdfPageModel page, int pageNumber, int pageCount, double centerY)
        {
            // Rows: text items share one until an alignment repeats; a line is a row of its own.
            var rows = new List<List<LayoutHFItem>>();
            List<LayoutHFItem>? current = null;
            foreach (var item in model.Items)
            {
                if (item is LayoutHFLineItem)
                {
                    rows.Add(new List<LayoutHFItem> { item });
                    current = null;
                    continue;
                }
                if (current == null || current.Any(c => Style(c, 0, 0).Alignment == Style(item, 0, 0).Alignment))
                {
                    current = new List<LayoutHFItem>();
                    rows.Add(current);
                }
                current.Add(item);
            }

            double total = rows.Sum(RowHeight);
            double y = centerY + total / 2;
            foreach (var row in rows)
            {
                double rowHeight = RowHeight(row);
                if (row[0] is LayoutHFLineItem line)
                {
                    double ly = y - rowHeight / 2;
                    page.Items.Add(new PdfLineItem
                    {
                        X1 = _left, Y1 = ly, X2 = _left + _width, Y2 = ly, StrokeWidth = line.Thickness,
                        Red = line.Red, Green = line.Green, Blue = line.Blue
                    });
                }
                else
                {
                    double maxSize = row.Max(i => Style(i, 0, 0).FontSize);
                    foreach (var item in row)
                    {
                        var s = Style(item, pageNumber, pageCount);
                        double tw = MeasureText(s.Text, s.FontName, s.FontSize, s.Bold);
                        page.Items.Add(new PdfTextItem
                        {
                            Text = s.Text, X = AlignX(s.Alignment, _left, _width, tw), Y = y - maxSize,
                            FontSize = s.FontSize, FontName = s.FontName, Bold = s.Bold, Italic = s.Italic,
                            Red = item.Red, Green = item.Green, Blue = item.Blue
                        });
                    }
                }
                y -= rowHeight;
            }
        }

        static double RowHeight(List<LayoutHFItem> row) => row[0] is LayoutHFLineItem line
            ? line.Thickness + 2 * HFLineGap
            : row.Max(i => Style(i, 0, 0).FontSize) * LineSpacing;

        /// <summary>The text and style of a text or page-number item, with {page} and {pages} filled in.</summary>
        static (string Text, PdfHorizontalAlignment Alignment, double FontSize, string FontName, bool Bold, bool Italic) Style(LayoutHFItem item, int page, int pages) => item switch
        {
            LayoutHFPageNumberItem n => (n.Format.Replace("{page}", page.ToString(CultureInfo.InvariantCulture))
                                                 .Replace("{pages}", pages.ToString(CultureInfo.InvariantCulture)),
                                         n.Alignment, n.FontSize, n.FontName, n.Bold, n.Italic),
            LayoutHFTextItem t => (t.Text, t.Alignment, t.FontSize, t.FontName, t.Bold, t.Italic),
            _ => (string.Empty, PdfHorizontalAlignment.Left, 0, "Helvetica", false, false),
        };
    }
}
