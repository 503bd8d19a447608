using Seltevan.PdfEditor;

namespace Seltevan.PdfOcr.Engine;

/// <summary>
/// Maps OCR words from rasterized-page image pixel coordinates into PDF
/// user-space points and groups them into line-level <see cref="PositionedText"/>
/// runs for burned-text search.
/// </summary>
internal static class WordBoxMapper
{
    /// <summary>
    /// Converts word boxes from raster pixel coordinates to PDF user space
    /// (origin bottom-left). Words without text are dropped.
    /// </summary>
    public static List<MappedWord> MapWords(IReadOnlyList<OcrWord> words, RasterizedPage page)
    {
        var mapped = new List<MappedWord>(words.Count);
        // Max guards against a zero DPI. At 300 DPI the factor is 0.24.
        double pointsPerPixelX = 72.0 / Math.Max(1, page.DpiX);
        double pointsPerPixelY = 72.0 / Math.Max(1, page.DpiY);
        double pageHeightUser = page.Height * pointsPerPixelY;

        foreach (var w in words)
        {
            if (string.IsNullOrEmpty(w.Text)) continue;
            mapped.Add(new MappedWord
            {
                Text = w.Text,
                X = w.X * pointsPerPixelX,
                Y = pageHeightUser - (w.Y + w.Height) * pointsPerPixelY,
                Width = w.Width * pointsPerPixelX,
                Height = w.Height * pointsPerPixelY,
                Confidence = w.Confidence
            });
        }
        return mapped;
    }

    /// <summary>
    /// Groups mapped words into PDF-space line runs (top-to-bottom, then
    /// left-to-right) used as the burned-text layer.
    /// </summary>
    public static List<PositionedText> GroupIntoLineRuns(List<MappedWord> mapped)
    {
        var runs = new List<PositionedText>();
        if (mapped.Count == 0) return runs;

        // Y grows upward in user space, so sorting descending puts the top line first.
        var ordered = mapped
            .OrderByDescending(m => m.Y + m.Height / 2.0)
            .ThenBy(m => m.X)
            .ToList();

        var line = new List<MappedWord> { ordered[0] };
        double centerSum = ordered[0].Y + ordered[0].Height / 2.0;
        double heightSum = ordered[0].Height;

        for (int i = 1; i < ordered.Count; i++)
        {
            var word = ordered[i];
            double center = word.Y + word.Height / 2.0;
            // As in RedactionMatcher.GroupLines.
            double meanCenter = centerSum / line.Count;
            double meanHeight = heightSum / line.Count;
            double tolerance = 0.6 * Math.Max(meanHeight, word.Height);

            bool sameLine = Math.Abs(center - meanCenter) <= tolerance;

            // Also split on a large horizontal gap within a nominally matching
            // line. Without this, column-separated OCR words read across lines
            // would be concatenated into one bogus run (producing false-positive
            // term matches and runs spanning the page).
            bool contiguous = false;
            if (sameLine)
            {
                var prev = line[line.Count - 1];
                double gap = word.X - (prev.X + prev.Width);
                contiguous = gap <= 1.8 * Math.Max(meanHeight, word.Height);
            }

            if (sameLine && contiguous)
            {
                line.Add(word);
                centerSum += center;
                heightSum += word.Height;
            }
            else
            {
                runs.Add(BuildRun(line));
                line = new List<MappedWord> { word };
                centerSum = center;
                heightSum = word.Height;
            }
        }

        runs.Add(BuildRun(line));
        return runs;
    }

    private static PositionedText BuildRun(List<MappedWord> line)
    {
        // The sort must come first so that line[0] is the leftmost word when left is read.
        line.Sort((a, b) => a.X.CompareTo(b.X));

        string text = string.Join(" ", line.Select(w => w.Text));
        double left = line[0].X;
        double right = line.Max(w => w.X + w.Width);
        // Y is the mean of the words' bottom edges.
        double bottom = line.Average(w => w.Y);
        double medianHeight = Median(line.Select(w => w.Height).ToList());

        return new PositionedText
        {
            Text = text,
            X = left,
            Y = bottom,
            FontSize = medianHeight > 0 ? medianHeight : 10,
            TargetWidth = right - left > 0 ? right - left : null
        };
    }

    private static double Median(List<double> values)
    {
        if (values.Count == 0) return 0;
        // Sorts the caller's list in place; BuildRun passes a fresh list.
        values.Sort();
        int mid = values.Count / 2;
        return values.Count % 2 == 1
            ? values[mid]
            : (values[mid - 1] + values[mid]) / 2.0;
    }
}
