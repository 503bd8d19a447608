using System;
using System.Linq;
using System.Text;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// Page geometry for an N-up layout: a grid of equal cells (rows*columns) on the output
/// sheet, separated by a uniform gutter with an optional outer margin.
/// Coordinates in cut-line content are PDF user space (points) with the bottom-left
/// sheet corner at (0,0).
/// </summary>
internal sealed class ImpositionLayout
{
    public double SheetWidth, SheetHeight;   // output sheet page size (pt), orientation already applied
    public int Rows, Columns;
    public double Margin, Gutter;
    public bool DrawCutLines;

    public static ImpositionLayout From(ImpositionOptions o)
    {
        GetPageDimensions(o.SheetSize, out double w, out double h);
        // Landscape swaps the two sides, so SheetWidth and SheetHeight are already the final
        // orientation.
        if (o.Landscape) (w, h) = (h, w);

        var layout = new ImpositionLayout
        {
            SheetWidth = w, SheetHeight = h,
            Rows = Math.Max(1, o.Rows), Columns = Math.Max(1, o.Columns),
            Margin = Math.Max(0, o.MarginPoints), Gutter = Math.Max(0, o.GutterPoints),
            DrawCutLines = o.DrawCutLines
        };

        double cellW = (layout.SheetWidth - 2 * layout.Margin - (layout.Columns - 1) * layout.Gutter) / layout.Columns;
        double cellH = (layout.SheetHeight - 2 * layout.Margin - (layout.Rows - 1) * layout.Gutter) / layout.Rows;
        // Checked once here so SlotRect and CutLineContent never see a zero or negative cell.
        // Example: 612pt wide, margin 36, gutter 18, 2 columns gives (612-72-18)/2 = 261pt per
        // cell.
        if (cellW <= 0 || cellH <= 0)
        {
            throw new ArgumentException(
                $"The requested layout ({layout.Rows}x{layout.Columns}, margin {layout.Margin}pt, gutter {layout.Gutter}pt) " +
                "leaves no space for pages on the sheet. Reduce the grid, margin, or gutter.");
        }
        return layout;
    }

    // Rectangle of slot i (row-major, 0 = top-left): (x1, y1, x2, y2) in PDF user space.
    public double[] SlotRect(int slot)
    {
        // Row-major order: with 3 columns, slot 4 is row 1, column 1. The slot is not checked
        // against Rows*Columns, so a large slot lands below the sheet.
        int c = slot % Columns, r = slot / Columns;
        double cellW = (SheetWidth - 2 * Margin - (Columns - 1) * Gutter) / Columns;
        double cellH = (SheetHeight - 2 * Margin - (Rows - 1) * Gutter) / Rows;
        double x1 = Margin + c * (cellW + Gutter);
        // PDF y grows upward, so rows are counted down from the top edge. Row 0 sits directly
        // under the top margin.
        double topY = SheetHeight - Margin - r * (cellH + Gutter);  // top edge of the cell
        double y1 = topY - cellH;
        return new[] { x1, y1, x1 + cellW, topY };
    }

    // Dashed thin guide lines through the gutter area(s), in PDF content operators.
    public string CutLineContent()
    {
        double cellW = (SheetWidth - 2 * Margin - (Columns - 1) * Gutter) / Columns;
        double cellH = (SheetHeight - 2 * Margin - (Rows - 1) * Gutter) / Rows;
        var sb = new StringBuilder();
        // The q/Q pair limits the gray, thin, dashed state to the guides, so later drawing is not
        // affected.
        sb.Append("q 0.6 0.6 0.6 RG 0.75 w [3 3] 0 d\n");

        // Horizontal guides (through the gutter rows between cell rows).
        for (int r = 1; r < Rows; r++)
        {
            // y: middle of the gutter band below cell row r
            double y = SheetHeight - Margin - r * cellH - (r - 1) * Gutter - Gutter / 2.0;
            // Guides span margin to margin across the whole sheet and cross the gutters of the
            // other direction.
            sb.Append(ImpositionEngine.F(Margin)).Append(' ').Append(ImpositionEngine.F(y)).Append(" m ")
              .Append(ImpositionEngine.F(SheetWidth - Margin)).Append(' ').Append(ImpositionEngine.F(y)).Append(" l S\n");
        }
        // Vertical guides.
        for (int c = 1; c < Columns; c++)
        {
            // Gives the same x as SlotRect's right edge of column c-1 plus half a gutter. With
            // zero gutter the guide falls on the shared cell edge.
            double x = Margin + c * cellW + (c - 1) * Gutter + Gutter / 2.0;
            sb.Append(ImpositionEngine.F(x)).Append(' ').Append(ImpositionEngine.F(Margin)).Append(" m ")
              .Append(ImpositionEngine.F(x)).Append(' ').Append(ImpositionEngine.F(SheetHeight - Margin)).Append(" l S\n");
        }
        sb.Append("Q\n");
        return sb.ToString();
    }

    private static void GetPageDimensions(PdfPageSize size, out double width, out double height)
    {
        switch (size)
        {
            case PdfPageSize.Letter: width = 612; height = 792; break;
            case PdfPageSize.Legal:  width = 612; height = 1008; break;
            case PdfPageSize.A3:     width = 841.89; height = 1190.55; break;
            case PdfPageSize.A4:     width = 595.28; height = 841.89; break;
            case PdfPageSize.A5:     width = 419.53; height = 595.28; break;
            case PdfPageSize.Tabloid:width = 792; height = 1224; break;
            // Values not listed fall back to Letter size.
            default:                 width = 612; height = 792; break;
        }
    }
}
