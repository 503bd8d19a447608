using System;
using System.Collections.Generic;
using System.Text;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// Resolves display names for form fields from nearby page text. Fields whose widget is not
/// referenced by any page Annots array keep their existing DisplayName.
/// </summary>
internal static class FieldLabelResolver
{
    // ================================================================
    // Public entry point
    // ================================================================

    public static void Resolve(PdfDocument doc, List<FormFieldInfo> fields)
    {
        // With no fields there is nothing to match, so the page content is never parsed.
        if (fields.Count == 0) return;

        // Build lookup: widget object number → FormFieldInfo for widget fields.
        var widgetLookup = new Dictionary<int, FormFieldInfo>();
        foreach (var f in fields)
        {
            // The first field wins for a widget object number; later duplicates are ignored.
            // Fields with a non-positive object number can never be matched to an annotation.
            if (f.FieldRef.ObjNum > 0 && !widgetLookup.ContainsKey(f.FieldRef.ObjNum))
                widgetLookup[f.FieldRef.ObjNum] = f;
        }

        // Process each page
        foreach (var page in doc.Pages)
        {
            // Step 1: Find form fields on this page by matching object numbers
            //         from page Annots directly against widget field lookup.
            PdfArray? annots = doc.ResolveIfRef(page.PageDict.Get("Annots")) as PdfArray;
            // A page without annotations has no widgets, so its content stream is skipped
            // entirely.
            if (annots == null || annots.Count == 0) continue;

            var pageFields = new List<(FormFieldInfo field, double x1, double y1, double x2, double y2)>();

            foreach (PdfObj annotRef in annots.Items)
            {
                // Only indirect references can be matched, because the lookup is keyed by object
                // number; inline annotation dictionaries are skipped.
                if (annotRef is not PdfRef annotR) continue;
                if (!widgetLookup.TryGetValue(annotR.ObjNum, out var matchedField)) continue;

                PdfDict? widgetDict = doc.ResolveIfRef(annotRef) as PdfDict;
                if (widgetDict == null) continue;

                PdfArray? rect = doc.ResolveIfRef(widgetDict.Get("Rect")) as PdfArray;
                // A Rect needs four numbers; a shorter array leaves the field unnamed on this
                // page.
                if (rect == null || rect.Count < 4) continue;

                // Non-numeric entries read as 0, which can stretch the box to the page origin.
                double rx1 = GetNum(rect[0]), ry1 = GetNum(rect[1]);
                double rx2 = GetNum(rect[2]), ry2 = GetNum(rect[3]);

                // Normalize so x1 < x2, y1 < y2
                double nx1 = Math.Min(rx1, rx2), ny1 = Math.Min(ry1, ry2);
                double nx2 = Math.Max(rx1, rx2), ny2 = Math.Max(ry1, ry2);

                // Boxes are stored normalized so every scoring rule can assume x1 <= x2 and y1 <=
                // y2.
                pageFields.Add((matchedField, nx1, ny1, nx2, ny2));
            }

            if (pageFields.Count == 0) continue;

            // Step 2: Extract text blocks from the page content stream
            var textBlocks = ExtractTextBlocks(doc, page);
            // With no text there is no candidate label, so existing names are left as they are.
            if (textBlocks.Count == 0) continue;

            // Step 2.5: Merge adjacent split-word blocks (e.g., "Cit"+"y or Town" → "City or Town")
            textBlocks = MergeAdjacentBlocks(textBlocks);

            // Step 2.6: Add line-merged blocks — combines all text on the same Y-line into one string.
            // This catches inline labels like "(b) City or Town" where the Rect overlaps only a
            // later part of the line, but the full line starts further left.
            textBlocks = AddLineMergedBlocks(textBlocks);

            // Step 3: Collect all candidate labels with scores, then assign unique
            //         labels greedily (best score wins, losers get numbered suffix).
            AssignUniqueLabels(textBlocks, pageFields);
        }
    }

    // ================================================================
    // Merge adjacent text blocks split by PDF kerning/positioning
    // ================================================================

    /// <summary>
    /// Merges text blocks that follow each other at the same text position.
    /// This fixes split words like "Cit" + "y or Town" → "City or Town" and
    /// "For" + "m W" → "Form W" caused by PDF content stream TJ positioning.
    /// Only merges non-trivial blocks (≥4 chars) to avoid merging "(a)" with "City".
    /// </summary>
    private static List<TextBlockInfo> MergeAdjacentBlocks(List<TextBlockInfo> blocks)
    {
        // Returns the input list itself, not a copy, when there is nothing to merge.
        if (blocks.Count <= 1) return blocks;

        var merged = new List<TextBlockInfo>(blocks.Count);
        var sb = new System.Text.StringBuilder();

        int i = 0;
        while (i < blocks.Count)
        {
            var current = blocks[i];
            // Blocks of three or fewer trimmed characters are never used as merge heads. They can
            // still be absorbed as followers of a longer block.
            if (current.Text.Trim().Length <= 3)
            {
                merged.Add(current);
                i++;
                continue;
            }

            // Try to merge forward: next block(s) at the same text position
            sb.Clear();
            sb.Append(current.Text);
            int j = i + 1;

            while (j < blocks.Count)
            {
                var next = blocks[j];
                // Both differences are measured from the head block, not the previous follower, so
                // a chain stops once any block drifts from the head's position.
                double yDiff = Math.Abs(next.Y - current.Y);
                double xDiff = Math.Abs(next.X - current.X);

                // Must be at the same position (within 1pt horizontally, 0.5pt vertically)
                if (xDiff >= 1.0 || yDiff >= 0.5) break;

                // Stop if combined text would get very long
                if (sb.Length + next.Text.Length > 80) break;

                // Text is joined with no separator, because the pieces are parts of one word split
                // at the same start position.
                sb.Append(next.Text);
                j++;
            }

            // A merged block keeps the head's position and font size; the absorbed blocks are
            // dropped from the output.
            if (j > i + 1)
            {
                merged.Add(new TextBlockInfo
                {
                    Text = sb.ToString(),
                    X = current.X,
                    Y = current.Y,
                    FontSize = current.FontSize
                });
            }
            else
            {
                merged.Add(current);
            }

            // Followers that were absorbed are skipped so they never appear on their own.
            i = j;
        }

        return merged;
    }

    // ================================================================
    // Line-merged blocks — combines all text on the same Y-line into one string.
    // Catches inline labels like "(b) City or Town" where the Rect only
    // overlaps a later part of the line, but the label starts further left.
    // ================================================================

    /// <summary>
    /// For each group of text blocks on the same line (Y within threshold),
    /// creates a merged block combining all text left-to-right with spaces.
    /// This ensures inline labels that start far from the field's X position
    /// are still discovered when the Rect overlaps a latter part of the line.
    /// </summary>
    private static List<TextBlockInfo> AddLineMergedBlocks(List<TextBlockInfo> blocks)
    {
        // Originals are always kept; merged lines are appended as extra candidates.
        if (blocks.Count <= 1) return blocks;

        // Sort by Y descending then X ascending (top-to-bottom, left-to-right)
        var sorted = new List<TextBlockInfo>(blocks);
        sorted.Sort((a, b) =>
        {
            // PDF Y grows upward, so descending Y gives top-to-bottom order.
            int c = b.Y.CompareTo(a.Y);
            return c != 0 ? c : a.X.CompareTo(b.X);
        });

        var result = new List<TextBlockInfo>(blocks); // start with originals
        double lineThreshold = 1.5; // same Y within 1.5pt = same line

        int i = 0;
        while (i < sorted.Count)
        {
            // Find all blocks on this line
            int j = i + 1;
            // Line membership is measured from the first block of the group, so a slow Y drift
            // across many blocks still splits into separate lines.
            while (j < sorted.Count && Math.Abs(sorted[j].Y - sorted[i].Y) < lineThreshold)
                j++;

            int lineCount = j - i;
            if (lineCount > 1) // only merge multi-block lines
            {
                // The first block's size stands in for the whole line. The gap limit scales with
                // it: at 10pt, blocks more than 150pt apart start a new segment.
                double lineFontSize = sorted[i].FontSize; // use first block's font size
                double maxGap = lineFontSize * 15; // max gap between words on same line

                var sb = new System.Text.StringBuilder();
                double startX = sorted[i].X;
                double startY = sorted[i].Y;
                double prevEndX = sorted[i].X;
                bool prevWasShort = false;
                bool prevWasBlank = false;

                for (int k = i; k < j; k++)
                {
                    string text = sorted[k].Text.TrimEnd();
                    // A blank block only marks that the next single character should not join the
                    // previous one without a space.
                    if (text.Length == 0) { prevWasBlank = true; continue; }

                    // Skip blocks without letters or digits
                    bool hasVisible = false;
                    for (int ci = 0; ci < text.Length; ci++)
                    {
                        if (char.IsLetterOrDigit(text[ci]))
                        {
                            hasVisible = true;
                            break;
                        }
                    }
                    if (!hasVisible) continue;

                    double gap = sorted[k].X - prevEndX;

                    // If gap is too large, start a new merged block (includes merged + individual)
                    if (gap > maxGap && sb.Length > 0)
                    {
                        // Each segment before a large gap becomes its own candidate block, so one
                        // row can yield several merged labels.
                        result.Add(new TextBlockInfo
                        {
                            Text = sb.ToString(),
                            X = startX,
                            Y = startY,
                            FontSize = lineFontSize
                        });
                        sb.Clear();
                        startX = sorted[k].X;
                        startY = sorted[k].Y;
                        prevWasShort = false;
                        prevWasBlank = false;
                    }

                    // Add separator if needed — but not between single-character
                    // blocks separated by a small gap (continuation)
                    if (sb.Length > 0 && sb[sb.Length - 1] != ' ')
                    {
                        // Runs of single characters with small gaps, such as spaced-out letters,
                        // are joined without spaces.
                        bool isContinuation = prevWasShort && !prevWasBlank && text.Length <= 1 && gap < lineFontSize;
                        if (!isContinuation)
                            sb.Append(' ');
                    }

                    sb.Append(text);
                    prevWasShort = text.Length <= 1;
                    prevWasBlank = false;
                    // The end position is estimated at 0.45 em per character, since real glyph
                    // widths are not used here.
                    prevEndX = sorted[k].X + text.Length * lineFontSize * 0.45;

                    // Stop if line is getting too long (avoid creating super-long merged strings)
                    if (sb.Length > 120) break;
                }

                // A line whose blocks had no letters or digits adds nothing.
                if (sb.Length > 0)
                {
                    result.Add(new TextBlockInfo
                    {
                        Text = sb.ToString(),
                        X = startX,
                        Y = startY,
                        FontSize = lineFontSize
                    });
                }
            }

            i = j;
        }

        return result;
    }

    // ================================================================
    // Greedy label assignment — ensures each label is used at most once
    // by processing the lowest-score matches first.
    // ================================================================

    /// <summary>
    /// Assigns unique display names to fields on a page, preventing the same
    /// label text from being used by multiple fields. When two fields want the
    /// same label, the one with the higher (worse) score gets a numbered
    /// suffix like "Employee 2", "Employee 3" etc.
    /// </summary>
    private static void AssignUniqueLabels(
        List<TextBlockInfo> textBlocks,
        List<(FormFieldInfo field, double x1, double y1, double x2, double y2)> pageFields)
    {
        // Lower scores are better throughout. Names are assigned per page, so the same label can
        // repeat on different pages.
        int fieldCount = pageFields.Count;
        if (fieldCount == 0) return;

        // Phase 1: Find best label + score for every field.
        var results = new string?[fieldCount];
        var originalScores = new double[fieldCount];
        for (int i = 0; i < fieldCount; i++)
        {
            var (_, x1, y1, x2, y2) = pageFields[i];
            // The first pass excludes nothing, so several fields may pick the same caption.
            var (label, score) = FindBestLabelWithScore(textBlocks, x1, y1, x2, y2, null);
            results[i] = label;
            originalScores[i] = score;
        }

        // Phase 2: Group fields by their chosen label text.
        var labelGroups = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        for (int i = 0; i < fieldCount; i++)
        {
            if (results[i] == null) continue;
            if (!labelGroups.TryGetValue(results[i]!, out var group))
            {
                group = new List<int>();
                labelGroups[results[i]!] = group;
            }
            group.Add(i);
        }

        // Phase 3: If multiple fields share the same label, give the best-scoring
        // one the original label and suffix the rest with " 2", " 3", etc.
        string?[] finalNames = new string?[fieldCount];
        foreach (var kvp in labelGroups)
        {
            string label = kvp.Key;
            var fieldsWithLabel = kvp.Value;

            if (fieldsWithLabel.Count == 1)
            {
                finalNames[fieldsWithLabel[0]] = label;
                continue;
            }

            // Sort by score — lowest (best) score gets the original label
            fieldsWithLabel.Sort((a, b) => originalScores[a].CompareTo(originalScores[b]));

            finalNames[fieldsWithLabel[0]] = label;
            for (int j = 1; j < fieldsWithLabel.Count; j++)
            {
                // Suffixes start at " 2" for the second-best field, for example "Employee",
                // "Employee 2", "Employee 3". A suffixed name is not checked against an identical
                // caption elsewhere on the page.
                finalNames[fieldsWithLabel[j]] = label + " " + (j + 1).ToString();
            }
        }

        // Phase 3.5: Reserve all non-null names to prevent unmatched fields from
        // getting a name that another field already uses.
        var usedNames = new HashSet<string>(StringComparer.Ordinal);
        // Every name from the first pass is reserved before the second pass, so a late field can
        // never take a name already in use.
        for (int i = 0; i < fieldCount; i++)
        {
            if (finalNames[i] != null)
                usedNames.Add(finalNames[i]!);
        }

        // Phase 4: Try to assign labels to fields that didn't get one
        // in Phase 1. Only use labels that aren't already taken.
        for (int i = 0; i < fieldCount; i++)
        {
            // Only fields with no first-pass label are retried. Because every candidate was
            // already available in the first pass, this retry can only succeed if exclusion
            // changes nothing.
            if (finalNames[i] != null) continue;
            var (_, x1, y1, x2, y2) = pageFields[i];
            var (label, _) = FindBestLabelWithScore(textBlocks, x1, y1, x2, y2, usedNames);
            if (label != null)
            {
                finalNames[i] = label;
                // Each second-pass name is reserved at once, so two unnamed fields never receive
                // the same label.
                usedNames.Add(label);
            }
        }

        // Phase 5: Apply final display names
        for (int i = 0; i < fieldCount; i++)
        {
            // Fields still without a label keep their previous DisplayName.
            if (finalNames[i] != null)
                pageFields[i].field.DisplayName = finalNames[i]!;
        }
    }

    // ================================================================
    // Find the best label for a form field — returns label + score
    // ================================================================

    /// <summary>
    /// Finds the best label for a field and also returns its score so that
    /// AssignUniqueLabels can use it for greedy matching.
    /// If excludedLabels is provided (second pass), don't return labels
    /// that are in the exclusion set.
    /// </summary>
    private static (string? Label, double Score) FindBestLabelWithScore(
        List<TextBlockInfo> blocks,
        double fx1, double fy1, double fx2, double fy2,
        HashSet<string>? excludedLabels)
    {
        // All coordinates are in the same user space as the text positions. Any text matrix beyond
        // scale and translation is ignored.
        double fieldCenterY = (fy1 + fy2) / 2.0;
        double fieldHeight = fy2 - fy1;
        double fieldWidth = fx2 - fx1;

        string? bestLabel = null;
        double bestScore = double.MaxValue;

        foreach (var block in blocks)
        {
            string cleaned = CleanLabel(block.Text);
            // Labels shorter than four or longer than 120 cleaned characters are never chosen.
            if (cleaned.Length == 0 || cleaned.Length > 120 || cleaned.Length < 4) continue;

            // Filter boilerplate — too generic to identify the field
            if (IsBoilerplate(cleaned))
                continue;

            // Skip if this label is excluded (second pass)
            if (excludedLabels != null && excludedLabels.Contains(cleaned))
                continue;

            // Filter purely numeric strings
            if (IsNumericOnly(cleaned)) continue;

            double bx = block.X;
            double by = block.Y;
            // The width is estimated at 0.5 em per character. Text end positions are approximate,
            // so side tests carry a few points of slack.
            double blockEstWidth = cleaned.Length * block.FontSize * 0.5;
            double blockEndX = bx + blockEstWidth;

            // Length penalty — very long strings are likely form preamble / instructions
            double lengthPenalty = 0;
            // The penalty grows with length: a 70-character label costs (30 * 0.3) + (10 * 0.5) =
            // 14.
            if (cleaned.Length > 40) lengthPenalty = (cleaned.Length - 40) * 0.3;
            if (cleaned.Length > 60) lengthPenalty += (cleaned.Length - 60) * 0.5;

            // Priority order:
            // 1. Block to the RIGHT, overlapping field's Y range
            if (bx >= fx2 - 2)
            {
                double dy = Math.Abs(by - fieldCenterY);
                if (dy < fieldHeight * 1.5 + 10)
                {
                    double gap = bx - fx2;
                    if (gap < 0) gap = 0;
                    if (gap < 40)
                    {
                        // Text to the right is penalised on wide boxes (over 30pt). For example, a
                        // 200pt field adds 2 + 2 = 4, which favours left or above captions for
                        // text inputs while keeping right labels for small checkboxes.
                        double wideFieldPenalty = fieldWidth > 30 ? 2 + fieldWidth * 0.01 : 0;
                        double score = gap + dy * 0.5 + wideFieldPenalty + lengthPenalty;
                        if (score < bestScore) { bestScore = score; bestLabel = cleaned; }
                    }
                }
            }

            // 2. Block to the LEFT, overlapping field's Y range
            if (blockEndX <= fx1 + 5 && bx < fx1)
            {
                double dy = Math.Abs(by - fieldCenterY);
                if (dy < fieldHeight * 1.5 + 10)
                {
                    double gap = fx1 - blockEndX;
                    if (gap < 0) gap = 0;
                    double score = gap + dy * 0.5 + lengthPenalty;
                    if (score < bestScore) { bestScore = score; bestLabel = cleaned; }
                }
            }

            // 3. Block ABOVE the field
            if (by > fy2 - 5 && by < fy2 + fieldHeight * 3 + 30)
            {
                double adjustedGap = 0;
                if (bx > fx2) adjustedGap = bx - fx2;
                else if (blockEndX < fx1) adjustedGap = fx1 - blockEndX;

                if (adjustedGap < fieldWidth * 0.5 + 20)
                {
                    double vGap = by - fy2;
                    if (vGap < 0) vGap = 0;
                    double xDiff = bx > fx1 ? bx - fx1 : 0;
                    double xPen = bx < fx1 ? (fx1 - bx) * 0.02 : 0;
                    double score = vGap + adjustedGap * 0.5 + xDiff * 0.02 + xPen + 3 + lengthPenalty;
                    if (score < bestScore) { bestScore = score; bestLabel = cleaned; }
                }
            }

            // 4. Block well to the LEFT within a short field's Y range
            if (fieldHeight < 20 && by >= fy1 - 3 && by <= fy2 + 3 && bx < fx1 - 10)
            {
                double yDist = 0;
                if (by > fy2) yDist = by - fy2;
                else if (by < fy1) yDist = fy1 - by;
                double xDist = fx1 - blockEndX;
                if (xDist < 0) xDist = 0;
                double xScore = Math.Sqrt(xDist);
                // Short words are penalised: a 5-character caption adds 5.
                double shortWordPenalty = cleaned.Length < 15 ? (15 - cleaned.Length) * 0.5 : 0;
                double score = xScore + yDist * 3 + 5 + shortWordPenalty + lengthPenalty;
                if (score < bestScore) { bestScore = score; bestLabel = cleaned; }
            }

            // 5. Block BELOW the field
            if (by < fy1 + 5 && by > fy1 - fieldHeight * 2 - 20)
            {
                double xDist = 0;
                if (bx > fx2) xDist = bx - fx2;
                else if (blockEndX < fx1) xDist = fx1 - blockEndX;
                if (xDist < fieldWidth * 0.3 + 10)
                {
                    double vGap = fy1 - by;
                    if (vGap < 0) vGap = 0;
                    double xDiff = bx > fx1 ? bx - fx1 : 0;
                    // Captions under 10 characters below the field get an extra 8, so short words
                    // under a line are chosen less often.
                    double shortWordPenalty = cleaned.Length < 10 ? 8 : 0;
                    double score = vGap + xDist * 0.5 + xDiff * 0.02 + 15 + shortWordPenalty + lengthPenalty;
                    if (score < bestScore) { bestScore = score; bestLabel = cleaned; }
                }
            }
        }

        // The score is double.MaxValue when no label is found.
        return (bestLabel, bestScore);
    }

    // ================================================================
    // Label classification helpers
    // ================================================================

    private static bool IsNumericOnly(string label)
    {
        // Strings of digits and spaces count as numeric; an empty string also returns true.
        for (int i = 0; i < label.Length; i++)
        {
            char c = label[i];
            if (c != ' ' && !char.IsDigit(c))
                return false;
        }
        return true;
    }

    // ================================================================
    // Clean label — strip symbol characters
    // ================================================================

    internal static string CleanLabel(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            // Punctuation is dropped, so "(b) City" becomes "b City". Tabs become spaces; other
            // whitespace is removed.
            if (char.IsLetterOrDigit(c) || c == ' ')
                sb.Append(c);
            else if (c == '\t')
                sb.Append(' ');
        }
        string s = sb.ToString().Trim();
        while (s.Contains("  ")) s = s.Replace("  ", " ");
        return s;
    }

    // ================================================================
    // Boilerplate filter
    // ================================================================

    private static bool IsBoilerplate(string label)
    {
        string lower = label.ToLowerInvariant();
        // Exact single words are too generic to name a field. Longer phrases that contain them
        // still pass.
        if (lower == "form" || lower == "line" || lower == "page" ||
            lower == "date" || lower == "year" || lower == "note" ||
            lower == "type" ||
            lower == "print" || lower == "sign" || lower == "here" ||
            lower == "none" || lower == "other" || lower == "total" ||
            lower == "from" || lower == "this")
            return true;

        if (lower.StartsWith("cat no")) return true;

        // Prefixes such as "rev " or a month followed by a space drop revision and date lines.
        if (lower.StartsWith("rev ") || lower.StartsWith("nov ") ||
            lower.StartsWith("jan ") || lower.StartsWith("feb ") ||
            lower.StartsWith("mar ") || lower.StartsWith("apr ") ||
            lower.StartsWith("may ") || lower.StartsWith("jun ") ||
            lower.StartsWith("jul ") || lower.StartsWith("aug ") ||
            lower.StartsWith("sep ") || lower.StartsWith("oct ") ||
            lower.StartsWith("dec "))
            return true;

        if (lower.Contains("keep for your records")) return true;
        if (lower.StartsWith("supersedes")) return true;
        return false;
    }

    // ================================================================
    // Text block extraction from content streams
    // ================================================================

    internal static List<TextBlockInfo> ExtractTextBlocks(PdfDocument doc, PdfPage page)
    {
        var blocks = new List<TextBlockInfo>();

        byte[] content;
        // Unreadable content yields no blocks instead of stopping name resolution.
        try { content = doc.GetPageContentStreamData(page); }
        catch { return blocks; }
        if (content.Length == 0) return blocks;

        var fonts = FontDecoder.LoadPageFonts(doc, page);
        ExtractFromStream(content, fonts, blocks);

        PdfDict? resources = doc.ResolveIfRef(page.PageDict.Get("Resources")) as PdfDict;
        if (resources != null)
        {
            PdfDict? xobjects = doc.ResolveIfRef(resources.Get("XObject")) as PdfDict;
            if (xobjects != null)
            {
                // Only Form XObjects named directly in the page resources are scanned. Nested
                // XObjects are not, and their positions ignore any Do placement matrix.
                foreach (var kvp in xobjects.Entries)
                {
                    PdfStream? xobj = doc.ResolveIfRef(kvp.Value) as PdfStream;
                    if (xobj == null || xobj.Dict.GetName("Subtype") != "Form") continue;

                    byte[] xobjData;
                    try { xobjData = xobj.GetDecodedData(); }
                    catch { continue; }
                    if (xobjData.Length == 0) continue;

                    PdfDict? xobjRes = doc.ResolveIfRef(xobj.Dict.Get("Resources")) as PdfDict;
                    var xobjFonts = xobjRes != null
                        ? FontDecoder.LoadFontsFromResources(doc, xobjRes)
                        : fonts;

                    ExtractFromStream(xobjData, xobjFonts, blocks);
                }
            }
        }

        return blocks;
    }

    private static void ExtractFromStream(
        byte[] data,
        Dictionary<string, FontInfo> fonts,
        List<TextBlockInfo> blocks)
    {
        FontInfo? currentFont = null;
        // 12 is used until a Tf operator sets a size.
        double currentFontSize = 12;
        double tdx = 0, tdy = 0;
        double tmScaleX = 1, tmScaleY = 1;
        double leading = 0;

        foreach (var op in ContentStreamParser.Parse(data))
        {
            if (op.Operator == "Tf" && op.Operands.Count >= 1)
            {
                if (op.Operands[0] is PdfName fontName)
                    fonts.TryGetValue(fontName.Value, out currentFont);
                if (op.Operands.Count >= 2)
                {
                    // When a size operand is neither an integer nor a real, the previous size
                    // stays.
                    if (op.Operands[1] is PdfInt i) currentFontSize = i.Value;
                    else if (op.Operands[1] is PdfReal r) currentFontSize = r.Value;
                }
            }
            else if (op.Operator == "Tm" && op.Operands.Count >= 6)
            {
                // Only the diagonal scale and translation are kept; skew or rotation is ignored.
                tmScaleX = GetNum(op.Operands[0]);
                tmScaleY = GetNum(op.Operands[3]);
                tdx = GetNum(op.Operands[4]);
                tdy = GetNum(op.Operands[5]);
            }
            else if (op.Operator == "Td" || op.Operator == "TD")
            {
                if (op.Operands.Count >= 2)
                {
                    double dx = GetNum(op.Operands[0]);
                    double dy = GetNum(op.Operands[1]);
                    // Td offsets are scaled by the Tm scale, giving approximate user-space
                    // positions. TD also sets the leading that T* and the quote operators use.
                    tdx += dx * tmScaleX;
                    tdy += dy * tmScaleY;
                    if (op.Operator == "TD") leading = -dy;
                }
            }
            else if (op.Operator == "TL" && op.Operands.Count >= 1)
                leading = GetNum(op.Operands[0]);
            else if (op.Operator == "T*")
                tdy -= leading * tmScaleY;
            else if (op.Operator == "BT")
            {
                // Each BT resets the text position, as the text matrix restarts at identity.
                tdx = 0; tdy = 0;
                tmScaleX = 1; tmScaleY = 1;
            }
            else if (op.Operator == "Tj" || op.Operator == "'" || op.Operator == "\"")
            {
                if (op.Operator != "Tj") tdy -= leading * tmScaleY;
                PdfStr? str = null;
                // For the quote operators the string is the last operand, after any spacing
                // operands.
                if (op.Operands.Count >= 1) str = op.Operands[op.Operands.Count - 1] as PdfStr;
                if (str != null)
                {
                    string text = FontDecoder.Decode(currentFont, str);
                    if (text.Length > 0)
                    {
                        // A zero or near-zero vertical scale would give a useless size, so the raw
                        // Tf size is used instead.
                        double fs = currentFontSize * Math.Abs(tmScaleY);
                        if (fs < 0.1) fs = currentFontSize;
                        blocks.Add(new TextBlockInfo
                        {
                            Text = text,
                            X = tdx,
                            Y = tdy,
                            FontSize = fs
                        });
                    }
                }
            }
            else if (op.Operator == "TJ" && op.Operands.Count > 0)
            {
                PdfArray? arr = op.Operands[op.Operands.Count - 1] as PdfArray;
                if (arr != null)
                {
                    // Each TJ array becomes one block; kerning offsets inside it do not move the
                    // recorded position.
                    string text = FontDecoder.ExtractTextFromTJ(currentFont, arr);
                    if (text.Length > 0)
                    {
                        double fs = currentFontSize * Math.Abs(tmScaleY);
                        if (fs < 0.1) fs = currentFontSize;
                        blocks.Add(new TextBlockInfo
                        {
                            Text = text,
                            X = tdx,
                            Y = tdy,
                            FontSize = fs
                        });
                    }
                }
            }
        }
    }

    /// <summary>
    /// Non-numeric objects read as 0.
    /// </summary>
    private static double GetNum(PdfObj obj)
    {
        if (obj is PdfInt i) return i.Value;
        if (obj is PdfReal r) return r.Value;
        return 0;
    }

    internal class TextBlockInfo
    {
        public string Text = null!;
        public double X, Y;
        public double FontSize;
    }
}
