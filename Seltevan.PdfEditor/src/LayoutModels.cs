namespace Seltevan.PdfEditor;

// ------------------------------------------------------------------
// Flow items of PdfDocumentBuilder, laid out in order by PdfLayoutEngine.
// ------------------------------------------------------------------

/// <summary>A paragraph of text, wrapped at word boundaries within the margins.</summary>
internal class LayoutParagraphItem : LayoutContentItem
{
    public string Text { get; set; } = string.Empty;
    public double FontSize { get; set; } = 12;
    public string FontName { get; set; } = "Helvetica";
    public double Red { get; set; }
    public double Green { get; set; }
    public double Blue { get; set; }
    public bool Bold { get; set; }
    public bool Italic { get; set; }
}

/// <summary>Vertical space in points.</summary>
internal class LayoutSpacingItem : LayoutContentItem
{
    public double Points { get; set; }
}

/// <summary>A line across the content width.</summary>
internal class LayoutHorizontalRuleItem : LayoutContentItem
{
    public double Thickness { get; set; } = 1;
    public double Red { get; set; }
    public double Green { get; set; }
    public double Blue { get; set; }
}

/// <summary>A PNG or JPEG image drawn at Width x Height points, left-aligned.</summary>
internal class LayoutImageItem : LayoutContentItem
{
    public byte[] ImageData { get; set; } = Array.Empty<byte>();
    public double Width { get; set; }
    public double Height { get; set; }
}

internal class LayoutTableItem : LayoutContentItem
{
    public LayoutTableModel Table { get; set; } = new LayoutTableModel();
}

/// <summary>Starts a new page.</summary>
internal class LayoutPageBreakItem : LayoutContentItem
{
}

// ------------------------------------------------------------------
// Header and footer
// ------------------------------------------------------------------

/// <summary>
/// Items of a header or footer, drawn on every page. Text items of different alignments share a
/// row; a repeated alignment or a line starts a new row.
/// </summary>
internal class LayoutHeaderFooterModel
{
    public List<LayoutHFItem> Items { get; } = new List<LayoutHFItem>();
}

/// <summary>Common base of the header and footer items.</summary>
internal abstract class LayoutHFItem
{
    public double Red { get; set; }
    public double Green { get; set; }
    public double Blue { get; set; }
}

internal class LayoutHFTextItem : LayoutHFItem
{
    public string Text { get; set; } = string.Empty;
    public PdfHorizontalAlignment Alignment { get; set; }
    public double FontSize { get; set; } = 10;
    public string FontName { get; set; } = "Helvetica";
    public bool Bold { get; set; }
    public bool Italic { get; set; }
}

/// <summary>Text whose {page} and {pages} tokens are replaced on each page.</summary>
internal class LayoutHFPageNumberItem : LayoutHFItem
{
    public string Format { get; set; } = "Page {page} of {pages}";
    public PdfHorizontalAlignment Alignment { get; set; } = PdfHorizontalAlignment.Center;
    public double FontSize { get; set; } = 10;
    public string FontName { get; set; } = "Helvetica";
    public bool Bold { get; set; }
    public bool Italic { get; set; }
}

/// <summary>A line across the content width.</summary>
internal class LayoutHFLineItem : LayoutHFItem
{
    public double Thickness { get; set; } = 0.5;
}

// ------------------------------------------------------------------
// Tables
// ------------------------------------------------------------------

/// <summary>
/// A table. With neither RelativeWidths nor FixedWidths set, the columns share the content width
/// equally. The alternating-row colour starts at -1 (off), like the cell background.
/// </summary>
internal class LayoutTableModel
{
    /// <summary>Weights that share out the content width.</summary>
    public List<double>? RelativeWidths { get; set; }
    /// <summary>Column widths in points.</summary>
    public List<double>? FixedWidths { get; set; }
    public double BorderWidth { get; set; } = 0.5;
    public double BorderRed { get; set; }
    public double BorderGreen { get; set; }
    public double BorderBlue { get; set; }
    public double CellPadding { get; set; } = 4;
    public double AlternatingRowRed { get; set; } = -1;
    public double AlternatingRowGreen { get; set; } = -1;
    public double AlternatingRowBlue { get; set; } = -1;
    public List<LayoutTableRowModel> Rows { get; } = new List<LayoutTableRowModel>();
}

internal class LayoutTableRowModel
{
    public bool IsHeader { get; set; }
    public List<LayoutTableCellModel> Cells { get; } = new List<LayoutTableCellModel>();
}

internal class LayoutTableCellModel
{
    /// <summary>LayoutCellTextItem and LayoutCellImageItem, stacked top to bottom.</summary>
    public List<LayoutCellItem> Items { get; } = new List<LayoutCellItem>();
    public PdfTableCellOptions? Options { get; set; }
}

/// <summary>Common base of the items in a table cell.</summary>
internal abstract class LayoutCellItem
{
}

/// <summary>
/// Text in a cell. A style left null comes from the cell's Options, then from the
/// PdfTableCellOptions defaults.
/// </summary>
internal class LayoutCellTextItem : LayoutCellItem
{
    public string Text { get; set; } = string.Empty;
    public double? FontSize { get; set; }
    public string? FontName { get; set; }
    public double? Red { get; set; }
    public double? Green { get; set; }
    public double? Blue { get; set; }
    public bool? Bold { get; set; }
    public bool? Italic { get; set; }
}

/// <summary>An image in a cell, Width x Height points, narrowed to the cell if wider.</summary>
internal class LayoutCellImageItem : LayoutCellItem
{
    public byte[] ImageData { get; set; } = Array.Empty<byte>();
    public double Width { get; set; }
    public double Height { get; set; }
}
