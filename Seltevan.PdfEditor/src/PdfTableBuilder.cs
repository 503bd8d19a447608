namespace Seltevan.PdfEditor;

/// <summary>
/// Fluent builder for defining a table's columns, styling and rows.
/// </summary>
public class PdfTableBuilder
{
    /// <summary>The model being populated by this builder.</summary>
    private readonly LayoutTableModel _model;

    internal PdfTableBuilder(LayoutTableModel model)
    {
        _model = model;
    }

    /// <summary>
    /// Defines the column widths using relative weights.
    /// For example: <c>.Columns(1, 4, 1.5)</c> produces a narrow first column,
    /// a wider middle column, and a medium-width third column.
    /// </summary>
    public PdfTableBuilder Columns(params double[] relativeWidths)
    {
        // A null or empty weight list is rejected here, so the model never holds a table with no
        // columns.
        if (relativeWidths == null || relativeWidths.Length == 0)
            throw new ArgumentException("At least one column width is required.", nameof(relativeWidths));

        // The weights are copied, so changing the caller's array afterwards does not alter the
        // table.
        _model.RelativeWidths = [..relativeWidths];
        // Relative and fixed widths exclude each other, so whichever of Columns or ColumnsFixed is
        // called last wins.
        _model.FixedWidths = null;
        return this;
    }

    /// <summary>
    /// Defines the column widths as fixed absolute values in PDF points.
    /// </summary>
    public PdfTableBuilder ColumnsFixed(params double[] widths)
    {
        if (widths == null || widths.Length == 0)
            throw new ArgumentException("At least one column width is required.", nameof(widths));

        // The widths are copied; clearing RelativeWidths keeps only one width mode set on the
        // model.
        _model.FixedWidths = [..widths];
        _model.RelativeWidths = null;
        return this;
    }

    /// <summary>Sets the border line width in PDF points (0 = no border).</summary>
    public PdfTableBuilder BorderWidth(double width)
    {
        // Zero is allowed and means no border; only negative widths are rejected.
        if (width < 0) throw new ArgumentOutOfRangeException(nameof(width));
        _model.BorderWidth = width;
        return this;
    }

    /// <summary>Sets the border colour as RGB values in the range 0-1.</summary>
    public PdfTableBuilder BorderColor(double red, double green, double blue)
    {
        // Channels outside 0-1 are clamped instead of rejected, for example 1.4 becomes 1 and -0.2
        // becomes 0.
        _model.BorderRed = Clamp01(red);
        _model.BorderGreen = Clamp01(green);
        _model.BorderBlue = Clamp01(blue);
        return this;
    }

    /// <summary>Sets the inner padding inside each cell in PDF points.</summary>
    public PdfTableBuilder CellPadding(double padding)
    {
        if (padding < 0) throw new ArgumentOutOfRangeException(nameof(padding));
        _model.CellPadding = padding;
        return this;
    }

    /// <summary>
    /// Sets the background colour used for every other body row (alternating rows).
    /// Values are in the range 0-1.
    /// </summary>
    public PdfTableBuilder AlternatingRowBackground(double red, double green, double blue)
    {
        // Clamped the same way as the border colour, so a call always leaves a valid 0-1 colour.
        _model.AlternatingRowRed = Clamp01(red);
        _model.AlternatingRowGreen = Clamp01(green);
        _model.AlternatingRowBlue = Clamp01(blue);
        return this;
    }

    /// <summary>Adds a header row.</summary>
    public PdfTableBuilder HeaderRow(Action<PdfTableRowBuilder> configure)
    {
        if (configure == null) throw new ArgumentNullException(nameof(configure));
        // Header rows go into the same list as body rows, so their position follows call order
        // rather than being forced to the top.
        var row = new LayoutTableRowModel { IsHeader = true };
        var builder = new PdfTableRowBuilder(row);
        // The row is added only after configure returns; if configure throws, the table gets no
        // partial row.
        configure(builder);
        _model.Rows.Add(row);
        return this;
    }

    /// <summary>Adds a normal body row.</summary>
    public PdfTableBuilder AddRow(Action<PdfTableRowBuilder> configure)
    {
        if (configure == null) throw new ArgumentNullException(nameof(configure));
        var row = new LayoutTableRowModel();
        var builder = new PdfTableRowBuilder(row);
        configure(builder);
        _model.Rows.Add(row);
        return this;
    }

    /// <summary>
    /// NaN fails both comparisons and is returned unchanged.
    /// </summary>
    private static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
}

/// <summary>
/// Fluent builder for adding cells to a table row.
/// </summary>
public class PdfTableRowBuilder
{
    /// <summary>The row model being populated by this builder.</summary>
    private readonly LayoutTableRowModel _row;

    internal PdfTableRowBuilder(LayoutTableRowModel row)
    {
        _row = row;
    }

    /// <summary>
    /// Adds a simple text cell.
    /// Pass options to override font name, size, text colour, or background colour.
    /// </summary>
    public PdfTableRowBuilder AddCell(string text, Action<PdfTableCellOptions>? options = null)
    {
        var cellModel = new LayoutTableCellModel();
        // A null text becomes an empty string, so the cell still gets one text item.
        cellModel.Items.Add(new LayoutCellTextItem { Text = text ?? string.Empty });

        // Without options the cell keeps whatever default Options the model has; no
        // PdfTableCellOptions is created.
        if (options != null)
        {
            var opts = new PdfTableCellOptions();
            options(opts);
            cellModel.Options = opts;
        }

        _row.Cells.Add(cellModel);
        return this;
    }

    /// <summary>
    /// Adds a multi-element cell. The configure action receives a
    /// <see cref="PdfTableCellBuilder"/> on which you can call
    /// <see cref="PdfTableCellBuilder.AddText"/> and
    /// <see cref="PdfTableCellBuilder.AddImage"/> multiple times to build
    /// arbitrary content inside the cell.
    /// </summary>
    public PdfTableRowBuilder AddCell(Action<PdfTableCellBuilder> configure)
    {
        if (configure == null) throw new ArgumentNullException(nameof(configure));

        var cellModel = new LayoutTableCellModel();
        var cellBuilder = new PdfTableCellBuilder(cellModel);
        // The cell is added after configure runs, so a cell whose configure throws never reaches
        // the row.
        configure(cellBuilder);

        _row.Cells.Add(cellModel);
        return this;
    }
}
