namespace Seltevan.PdfEditor;

/// <summary>
/// Fluent builder for the content of a single table cell that can hold multiple
/// items (text segments, images).
/// </summary>
public class PdfTableCellBuilder
{
    /// <summary>The cell model being populated by this builder.</summary>
    private readonly LayoutTableCellModel _cell;

    internal PdfTableCellBuilder(LayoutTableCellModel cell)
    {
        _cell = cell;
    }

    /// <summary>
    /// Adds a text element inside this cell.
    /// </summary>
    public PdfTableCellBuilder AddText(string text, double fontSize = 10, Action<PdfTextOptions>? options = null)
    {
        var item = new LayoutCellTextItem
        {
            Text = text ?? string.Empty,
            FontSize = fontSize
        };

        // Font and colour fields are copied only when options are given; otherwise the item keeps
        // its own defaults.
        if (options != null)
        {
            var opts = new PdfTextOptions();
            options(opts);
            // The options object lives only inside this call; its values are copied into the item.
            item.FontName = opts.FontNameValue;
            item.Red = opts.RedValue;
            item.Green = opts.GreenValue;
            item.Blue = opts.BlueValue;
            item.Bold = opts.BoldValue;
            item.Italic = opts.ItalicValue;
        }

        _cell.Items.Add(item);
        return this;
    }

    /// <summary>
    /// Adds an image element inside this cell.
    /// <paramref name="width"/> and <paramref name="height"/> define the display
    /// size in PDF points.
    /// </summary>
    public PdfTableCellBuilder AddImage(byte[] imageBytes, double width, double height)
    {
        if (imageBytes == null) throw new ArgumentNullException(nameof(imageBytes));
        // Zero or negative sizes are rejected; the bytes themselves are not checked for a valid
        // image format here.
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));

        _cell.Items.Add(new LayoutCellImageItem
        {
            ImageData = imageBytes,
            Width = width,
            Height = height
        });
        return this;
    }

    /// <summary>Sets the full cell options object directly, overriding any previously set options.</summary>
    public PdfTableCellBuilder WithOptions(Action<PdfTableCellOptions> configure)
    {
        if (configure == null) throw new ArgumentNullException(nameof(configure));
        // A new options object replaces the old one completely; earlier option values are not
        // merged.
        var opts = new PdfTableCellOptions();
        configure(opts);
        _cell.Options = opts;
        return this;
    }
}
