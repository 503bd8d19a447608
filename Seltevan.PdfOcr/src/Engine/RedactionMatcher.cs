namespace Seltevan.PdfOcr.Engine;

/// <summary>
/// Locates sensitive text in OCR output and produces image-space redaction boxes.
///
/// Matching is done per reconstructed line against the joined sequence of its
/// tokens. <see cref="OcrWord.Text"/> is not guaranteed to be whitespace
/// separated, so a naive per-word comparison would miss terms that straddle a
/// word boundary (e.g. "john@" followed by "example.com") or contain
/// punctuation. Working on the joined line text and mapping the hit back to the
/// spanning words handles both cases.
/// </summary>
internal static class RedactionMatcher
{
    // Padding added around a hit so the box fully covers glyph ink, which
    // routinely overflows the OCR bounding box slightly (descenders, the "@",
    // font hinting). Expressed as a fraction of the matched text height.
    private const double VerticalPadFraction = 0.20;

    /// <summary>
    /// Horizontal padding also scales with the text height, not the width, so short and long hits
    /// get the same side margin.
    /// </summary>
    private const double HorizontalPadFraction = 0.10;

    /// <summary>
    /// Finds every occurrence of the configured terms in the recognized words,
    /// line by line, and returns one padded redaction box per occurrence.
    /// </summary>
    public static List<RedactionMatch> Find(IReadOnlyList<OcrWord> words, RedactionOptions options)
    {
        var matches = new List<RedactionMatch>();
        // Null or empty words or terms yield an empty list; options itself is dereferenced and
        // must not be null.
        if (words == null || words.Count == 0 || options.Terms == null || options.Terms.Length == 0)
            return matches;

        var comparison = options.CaseSensitive
            ? StringComparison.Ordinal
            : StringComparison.OrdinalIgnoreCase;

        foreach (var line in GroupLines(words))
        {
            var (lineText, spans) = JoinLine(line);

            foreach (var rawTerm in options.Terms)
            {
                // An empty term would match at every offset, so blank terms are skipped.
                if (string.IsNullOrWhiteSpace(rawTerm)) continue;

                int from = 0;
                // A hit cannot start past this bound, so the scan stops without calling IndexOf.
                while (from <= lineText.Length - rawTerm.Length)
                {
                    int idx = lineText.IndexOf(rawTerm, from, comparison);
                    if (idx < 0) break;

                    int end = idx + rawTerm.Length;

                    if (options.WholeWordOnly && !IsWholeWord(lineText, idx, end))
                    {
                        // Advance by one only, so a valid hit that starts inside a rejected one is
                        // still found.
                        from = idx + 1;
                        continue;
                    }

                    // Span ends are exclusive, and any overlap selects the whole word, so the box
                    // always covers full words.
                    var spanning = spans
                        .Where(s => s.Start < end && s.End > idx)
                        .Select(s => s.Word)
                        .ToList();

                    if (spanning.Count > 0)
                        matches.Add(BuildMatch(spanning, options, rawTerm));

                    // Resume after the accepted hit, so overlapping occurrences of the same term
                    // are reported once.
                    from = idx + rawTerm.Length;
                }
            }
        }

        return matches;
    }

    private static RedactionMatch BuildMatch(
        List<OcrWord> words, RedactionOptions options, string term)
    {
        int minX = words.Min(w => w.X);
        int minY = words.Min(w => w.Y);
        int maxX = words.Max(w => w.X + w.Width);
        int maxY = words.Max(w => w.Y + w.Height);

        // For h = 20 px, vPad = 4 and hPad = 2, so the box grows 4 px up and down and 2 px left
        // and right.
        int h = maxY - minY;
        int vPad = (int)Math.Ceiling(h * VerticalPadFraction);
        int hPad = (int)Math.Ceiling(h * HorizontalPadFraction);

        int left = minX - hPad;
        int top = minY - vPad;
        int width = maxX - minX + 2 * hPad;
        int height = h + 2 * vPad;

        // Only the left and top edges are clipped here. The right and bottom can still pass the
        // image edge.
        if (left < 0)
        {
            width += left;
            left = 0;
        }
        if (top < 0)
        {
            height += top;
            top = 0;
        }

        return new RedactionMatch
        {
            Term = term,
            Confidence = words.Average(w => w.Confidence),
            Box = new RedactionBox
            {
                X = left,
                Y = top,
                Width = Math.Max(1, width),
                Height = Math.Max(1, height),
                Fill = options.Fill,
                Text = options.VisibleReplacement
            }
        };
    }

    private static bool IsWholeWord(string text, int start, int end)
    {
        // Any character that is not a letter or digit counts as a boundary, including the joining
        // space and punctuation.
        bool leftOk = start == 0 || !char.IsLetterOrDigit(text[start - 1]);
        bool rightOk = end == text.Length || !char.IsLetterOrDigit(text[end]);
        return leftOk && rightOk;
    }

    /// <summary>
    /// Groups OCR words into lines by vertical-center overlap, left-to-right.
    /// Uses the same tolerances as <see cref="WordBoxMapper.GroupIntoLineRuns"/>.
    /// </summary>
    private static List<List<OcrWord>> GroupLines(IReadOnlyList<OcrWord> words)
    {
        var lines = new List<List<OcrWord>>();

        // Words with empty text are dropped before grouping. Sorting by vertical centre keeps each
        // line's words adjacent.
        var sorted = words.Where(w => !string.IsNullOrEmpty(w.Text))
            .OrderBy(w => w.Y + w.Height / 2.0)
            .ThenBy(w => w.X)
            .ToList();

        if (sorted.Count == 0) return lines;

        // First the words are banded by vertical centre; a word that starts a new band closes the
        // one before.
        var bands = new List<List<OcrWord>>();
        var band = new List<OcrWord> { sorted[0] };
        double centerSum = sorted[0].Y + sorted[0].Height / 2.0;
        double heightSum = sorted[0].Height;

        for (int i = 1; i < sorted.Count; i++)
        {
            var word = sorted[i];
            double center = word.Y + word.Height / 2.0;
            double meanCenter = centerSum / band.Count;
            double meanHeight = heightSum / band.Count;
            // With a line height of 20 and a word height of 10, the tolerance is 12 px from the
            // mean centre.
            double tolerance = 0.6 * Math.Max(meanHeight, word.Height);

            if (Math.Abs(center - meanCenter) <= tolerance)
            {
                band.Add(word);
                centerSum += center;
                heightSum += word.Height;
            }
            else
            {
                bands.Add(band);
                band = new List<OcrWord> { word };
                centerSum = center;
                heightSum = word.Height;
            }
        }
        bands.Add(band);

        // Then each band, read left to right, is split on a large horizontal gap. Without this,
        // column-separated OCR words read across lines would be concatenated into one bogus
        // "line", which can produce false-positive term matches. The gap threshold is the same
        // inter-word-space heuristic used by the mapper.
        foreach (var b in bands)
        {
            // Words are ordered by X so that the joined text reads left to right.
            b.Sort((x, y) => x.X.CompareTo(y.X));
            var current = new List<OcrWord> { b[0] };
            double height = b[0].Height;
            int right = b[0].X + b[0].Width;
            for (int i = 1; i < b.Count; i++)
            {
                var word = b[i];
                // With height 20, a gap over 36 px starts a new line.
                if (word.X - right <= 1.8 * Math.Max(height / current.Count, word.Height))
                {
                    current.Add(word);
                    height += word.Height;
                    right = Math.Max(right, word.X + word.Width);
                }
                else
                {
                    lines.Add(current);
                    current = new List<OcrWord> { word };
                    height = word.Height;
                    right = word.X + word.Width;
                }
            }
            lines.Add(current);
        }
        return lines;
    }

    /// <summary>
    /// Concatenates a line's words (separated by a single space unless their boxes
    /// touch) while recording which word spans which character range, so a match
    /// offset can be mapped back to its words.
    /// </summary>
    private static (string text, List<(int Start, int End, OcrWord Word)> spans)
        JoinLine(List<OcrWord> line)
    {
        var sb = new System.Text.StringBuilder();
        var spans = new List<(int, int, OcrWord)>();

        for (int i = 0; i < line.Count; i++)
        {
            // With a single space as separator, a term that contains a space can match across
            // adjacent words. Tokens whose boxes touch or overlap are joined without it, so an
            // unspaced term split by the OCR still matches.
            if (i > 0 && line[i].X > line[i - 1].X + line[i - 1].Width) sb.Append(' ');
            int start = sb.Length;
            sb.Append(line[i].Text);
            spans.Add((start, sb.Length, line[i]));
        }

        return (sb.ToString(), spans);
    }
}
