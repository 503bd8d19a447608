namespace Seltevan.PdfEditor;

/// <summary>
/// Styling options for a single table cell.
/// </summary>
public class PdfTableCellOptions
{
    /// <summary>Gets or sets whether the cell text should use a bold font weight.</summary>
    public bool Bold { get; set; }
    /// <summary>Gets or sets whether the cell text should use italic styling.</summary>
    public bool Italic { get; set; }
    /// <summary>Gets or sets the font size in PDF points. Default is 10.</summary>
    public double FontSize { get; set; } = 10;
    /// <summary>Gets or sets the registered font name used for the cell text.</summary>
    public string FontName { get; set; } = "Helvetica";
    /// <summary>Gets or sets the cell text red colour channel in the range (0-1).</summary>
    public double Red { get; set; }
    /// <summary>Gets or sets the cell text green colour channel in the range (0-1).</summary>
    public double Green { get; set; }
    /// <summary>Gets or sets the cell text blue colour channel in the range (0-1).</summary>
    public double Blue { get; set; }
    /// <summary>Gets or sets the red channel of the background fill colour (0-1). All three background components must be set for a fill to be drawn.</summary>
    public double BackgroundRed { get; set; } = -1;
    /// <summary>Gets or sets the green channel of the background fill colour (0-1).</summary>
    public double BackgroundGreen { get; set; } = -1;
    /// <summary>Gets or sets the blue channel of the background fill colour (0-1).</summary>
    public double BackgroundBlue { get; set; } = -1;
    /// <summary>Gets or sets the number of columns this cell spans. Default is 1.</summary>
    public int ColSpan { get; set; } = 1;
    /// <summary>Gets or sets the horizontal text alignment inside the cell.</summary>
    public PdfHorizontalAlignment Alignment { get; set; }
    /// <summary>Gets or sets the vertical text alignment inside the cell when the row is taller than the text.</summary>
    public PdfVerticalAlignment VerticalAlignment { get; set; }
    /// <summary>Gets or sets the left inner padding in PDF points. Negative values mean 'use the table default'.</summary>
    public double PaddingLeft { get; set; } = -1;
    /// <summary>Gets or sets the right inner padding in PDF points. Negative values mean 'use the table default'.</summary>
    public double PaddingRight { get; set; } = -1;
    /// <summary>Gets or sets the top inner padding in PDF points. Negative values mean 'use the table default'.</summary>
    public double PaddingTop { get; set; } = -1;
    /// <summary>Gets or sets the bottom inner padding in PDF points. Negative values mean 'use the table default'.</summary>
    public double PaddingBottom { get; set; } = -1;

    /// <summary>
    /// Background is off by default because all three channels start at -1; setting only one or two
    /// still draws no fill.
    /// </summary>
    internal bool HasBackground => BackgroundRed >= 0 && BackgroundGreen >= 0 && BackgroundBlue >= 0;
}
