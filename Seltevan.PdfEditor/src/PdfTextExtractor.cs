/*
 * Turns PDF bytes, read from a path or copied from a stream, into per-page text, either as plain
 * strings or as positioned blocks that carry a font name and size. Every public entry calls
 * LicenseGuard.EnsureInitialized first, checks its argument and buffers the whole input into a
 * byte array. It then hands the bytes to one of two core routines, which load the document, reject
 * encryption, apply the page limit and walk pages in document order through an optional page
 * filter. The structured path parses each page's content stream and Form XObjects while tracking a
 * simplified text position. The async variants run the synchronous path on the thread pool.
 */
using Seltevan.PdfEditor.Engine;
using Seltevan.PdfEditor.Licensing;

namespace Seltevan.PdfEditor;

/// <summary>
/// Extracts plain text content from PDF files.
/// </summary>
public static class PdfTextExtractor
{
    /// <summary>Extract all text from a PDF file on disk.</summary>
    public static PdfTextResult ExtractText(string path)
    {
        // The readiness call comes before argument checks, so it runs even when the path is then
        // rejected.
        EnsureReady();

        // An empty string is treated like null and also raises ArgumentNullException rather than
        // ArgumentException.
        if (string.IsNullOrEmpty(path))
        {
            throw new ArgumentNullException(nameof(path));
        }

        // The whole file is read into memory before parsing; a missing file fails here with the
        // usual File.ReadAllBytes exceptions.
        var data = File.ReadAllBytes(path);
        // A null page list means every page is extracted.
        return ExtractCore(data, null);
    }

    /// <summary>Extract all text from a PDF stream.</summary>
    public static PdfTextResult ExtractText(Stream stream)
    {
        EnsureReady();

        if (stream == null)
        {
            throw new ArgumentNullException(nameof(stream));
        }

        byte[] data;
        using (var ms = new MemoryStream())
        {
            // CopyTo reads from the stream's current position to its end; this method neither
            // rewinds nor disposes the caller's stream.
            stream.CopyTo(ms);
            // ToArray copies the buffered bytes, so the array stays valid after the MemoryStream
            // is disposed.
            data = ms.ToArray();
        }

        return ExtractCore(data, null);
    }

    /// <summary>Extract text from specific pages of a PDF file (1-based page numbers).</summary>
    public static PdfTextResult ExtractText(string path, int[] pages)
    {
        EnsureReady();

        if (string.IsNullOrEmpty(path))
        {
            throw new ArgumentNullException(nameof(path));
        }

        var data = File.ReadAllBytes(path);
        // Page numbers are not validated: values matching no page are ignored and duplicates
        // collapse, and results follow document order. For example, {3, 1, 3} yields page 1 and
        // then page 3.
        return ExtractCore(data, pages);
    }

    /// <summary>Extract text from specific pages of a PDF stream (1-based page numbers).</summary>
    public static PdfTextResult ExtractText(Stream stream, int[] pages)
    {
        EnsureReady();

        if (stream == null)
        {
            throw new ArgumentNullException(nameof(stream));
        }

        byte[] data;
        using (var ms = new MemoryStream())
        {
            stream.CopyTo(ms);
            data = ms.ToArray();
        }

        return ExtractCore(data, pages);
    }

    /// <summary>Extract structured text from a PDF file, returning positioned text blocks per page.</summary>
    public static PdfStructuredTextResult ExtractStructured(string path)
    {
        EnsureReady();

        if (string.IsNullOrEmpty(path))
        {
            throw new ArgumentNullException(nameof(path));
        }

        var data = File.ReadAllBytes(path);
        return ExtractStructuredCore(data, null);
    }

    /// <summary>Extract structured text from a PDF stream, returning positioned text blocks per page.</summary>
    public static PdfStructuredTextResult ExtractStructured(Stream stream)
    {
        EnsureReady();

        if (stream == null)
        {
            throw new ArgumentNullException(nameof(stream));
        }

        byte[] data;
        using (var ms = new MemoryStream())
        {
            stream.CopyTo(ms);
            data = ms.ToArray();
        }

        return ExtractStructuredCore(data, null);
    }

    /// <summary>Extract structured text from specific pages of a PDF file (1-based page numbers).</summary>
    public static PdfStructuredTextResult ExtractStructured(string path, int[] pages)
    {
        EnsureReady();

        if (string.IsNullOrEmpty(path))
        {
            throw new ArgumentNullException(nameof(path));
        }

        var data = File.ReadAllBytes(path);
        return ExtractStructuredCore(data, pages);
    }

    /// <summary>Extract structured text from specific pages of a PDF stream (1-based page numbers).</summary>
    public static PdfStructuredTextResult ExtractStructured(Stream stream, int[] pages)
    {
        EnsureReady();

        if (stream == null)
        {
            throw new ArgumentNullException(nameof(stream));
        }

        byte[] data;
        using (var ms = new MemoryStream())
        {
            stream.CopyTo(ms);
            data = ms.ToArray();
        }

        return ExtractStructuredCore(data, pages);
    }

    // --- Async Methods ---

    /// <summary>Asynchronously extract all text from a PDF file on disk.</summary>
    public static Task<PdfTextResult> ExtractTextAsync(string path, CancellationToken cancellationToken = default)
    {
        // The token only stops the work if it is cancelled before the task starts; a running
        // extraction is not interrupted, and its exceptions surface when the task is awaited.
        return Task.Run(() => ExtractText(path), cancellationToken);
    }

    /// <summary>Asynchronously extract text from specific pages of a PDF file (1-based page numbers).</summary>
    public static Task<PdfTextResult> ExtractTextAsync(string path, int[] pages, CancellationToken cancellationToken = default)
    {
        return Task.Run(() => ExtractText(path, pages), cancellationToken);
    }

    /// <summary>Asynchronously extract structured text from a PDF file.</summary>
    public static Task<PdfStructuredTextResult> ExtractStructuredAsync(string path, CancellationToken cancellationToken = default)
    {
        return Task.Run(() => ExtractStructured(path), cancellationToken);
    }

    /// <summary>Asynchronously extract structured text from specific pages.</summary>
    public static Task<PdfStructuredTextResult> ExtractStructuredAsync(string path, int[] pages, CancellationToken cancellationToken = default)
    {
        return Task.Run(() => ExtractStructured(path, pages), cancellationToken);
    }

    // --- Core Methods ---

    private static PdfTextResult ExtractCore(byte[] data, int[]? pages)
    {
        var doc = PdfDocument.Load(data);
        if (doc.IsEncrypted)
        {
            // Encryption is checked before the page limit, so an encrypted file always gets
            // NotSupportedException whatever its page count.
            throw new NotSupportedException("Encrypted PDF files are not supported.");
        }
        // The limit is applied to the document's full page count, even when only a few pages are
        // requested.
        LicenseGuard.EnforcePageLimit(doc.PageCount);

        var result = new PdfTextResult();
        // The set gives constant-time membership tests; an empty array selects nothing and
        // produces a result with no pages.
        HashSet<int>? pageSet = pages != null ? new HashSet<int>(pages) : null;

        foreach (var page in doc.Pages)
        {
            if (pageSet != null && !pageSet.Contains(page.PageNumber))
            {
                continue;
            }

            string text = TextReplacer.ExtractPageText(doc, page);
            result.Pages.Add(new PdfPageText
            {
                PageNumber = page.PageNumber,
                Text = text
            });
        }

        return result;
    }

    /// <summary>
    /// Same loading, encryption, limit and filtering steps as ExtractCore, but each selected page
    /// is built by ExtractStructuredPage into positioned blocks.
    /// </summary>
    private static PdfStructuredTextResult ExtractStructuredCore(byte[] data, int[]? pages)
    {
        var doc = PdfDocument.Load(data);
        if (doc.IsEncrypted)
        {
            throw new NotSupportedException("Encrypted PDF files are not supported.");
        }
        LicenseGuard.EnforcePageLimit(doc.PageCount);

        var result = new PdfStructuredTextResult();
        HashSet<int>? pageSet = pages != null ? new HashSet<int>(pages) : null;

        foreach (var page in doc.Pages)
        {
            if (pageSet != null && !pageSet.Contains(page.PageNumber))
            {
                continue;
            }

            var structuredPage = ExtractStructuredPage(doc, page);
            result.Pages.Add(structuredPage);
        }

        return result;
    }

    /// <summary>
    /// Collects blocks from the page content stream first and then from each Form XObject, all
    /// appended to one list in that order, and finally joins their text.
    /// </summary>
    private static PdfStructuredPage ExtractStructuredPage(PdfDocument doc, PdfPage page)
    {
        var structuredPage = new PdfStructuredPage
        {
            PageNumber = page.PageNumber,
            TextBlocks = new List<PdfTextBlock>()
        };

        // Build a map of font resource key → BaseFont name
        var baseFontMap = BuildBaseFontMap(doc, page);

        // Get content stream data
        byte[] contentData;
        // Any failure reading the content stream is swallowed and treated as an empty stream, so
        // the page can still yield text from its Form XObjects.
        try
        {
            contentData = doc.GetPageContentStreamData(page);
        }
        catch
        {
            contentData = Array.Empty<byte>();
        }

        if (contentData.Length > 0)
        {
            var fonts = FontDecoder.LoadPageFonts(doc, page);
            ExtractStructuredFromStream(contentData, fonts, baseFontMap, structuredPage.TextBlocks);
        }

        // Process Form XObjects
        var resObj = doc.ResolveIfRef(page.PageDict.Get("Resources")) as PdfDict;
        if (resObj != null)
        {
            var xObjectDict = doc.ResolveIfRef(resObj.Get("XObject")) as PdfDict;
            if (xObjectDict != null)
            {
                // Only forms listed directly in the page's own XObject dictionary are visited,
                // once per entry. This happens whether or not the content stream draws them, and
                // forms nested inside forms are not reached.
                foreach (var kv in xObjectDict.Entries)
                {
                    var xObj = doc.ResolveIfRef(kv.Value) as PdfStream;
                    if (xObj == null)
                    {
                        continue;
                    }

                    if (xObj.Dict.GetName("Subtype") != "Form")
                    {
                        continue;
                    }

                    byte[] xObjData;
                    try
                    {
                        xObjData = xObj.GetDecodedData();
                    }
                    catch
                    {
                        // A form whose data cannot be decoded is skipped silently.
                        continue;
                    }

                    if (xObjData.Length == 0)
                    {
                        continue;
                    }

                    var xObjResources = doc.ResolveIfRef(xObj.Dict.Get("Resources")) as PdfDict;
                    // A form's own Resources take priority; without them the page fonts and page
                    // font map are used instead.
                    var xObjFonts = xObjResources != null
                        ? FontDecoder.LoadFontsFromResources(doc, xObjResources)
                        : FontDecoder.LoadPageFonts(doc, page);
                    var xObjFontMap = xObjResources != null
                        ? BuildBaseFontMapFromResources(doc, xObjResources)
                        : baseFontMap;

                    ExtractStructuredFromStream(xObjData, xObjFonts, xObjFontMap, structuredPage.TextBlocks);
                }
            }
        }

        // Build page text from blocks
        var sb = new System.Text.StringBuilder();
        // Blocks are joined in extraction order, not sorted by position, with one space between
        // non-empty texts. For example, "Hello" and "World" become "Hello World".
        foreach (var block in structuredPage.TextBlocks)
        {
            if (sb.Length > 0 && block.Text.Length > 0)
            {
                sb.Append(' ');
            }
            sb.Append(block.Text);
        }
        // Only trailing whitespace is removed; leading whitespace from the first block is kept.
        structuredPage.Text = sb.ToString().TrimEnd();

        return structuredPage;
    }

    /// <summary>
    /// Only the page dictionary's own Resources entry is read; without it the map is empty and
    /// every block gets a null FontName.
    /// </summary>
    private static Dictionary<string, string> BuildBaseFontMap(PdfDocument doc, PdfPage page)
    {
        var resDict = doc.ResolveIfRef(page.PageDict.Get("Resources")) as PdfDict;
        if (resDict == null)
        {
            return new Dictionary<string, string>();
        }

        return BuildBaseFontMapFromResources(doc, resDict);
    }

    private static Dictionary<string, string> BuildBaseFontMapFromResources(PdfDocument doc, PdfDict resources)
    {
        // Ordinal comparison makes keys match the resource names used by Tf exactly.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        var fontDictObj = doc.ResolveIfRef(resources.Get("Font"));
        // A missing or non-dictionary Font entry yields an empty map rather than an error.
        if (fontDictObj is not PdfDict fontDict)
        {
            return map;
        }

        foreach (var kv in fontDict.Entries)
        {
            var fd = doc.ResolveIfRef(kv.Value) as PdfDict;
            if (fd != null)
            {
                string? baseFont = fd.GetName("BaseFont");
                if (baseFont != null)
                {
                    map[kv.Key] = baseFont;
                }
                else
                {
                    // A font dictionary without BaseFont maps to its own key, so "F1" maps to
                    // "F1". Entries that do not resolve to a dictionary are left out, and lookups
                    // for them give null.
                    map[kv.Key] = kv.Key;
                }
            }
        }

        return map;
    }

    /// <summary>
    /// Walks the parsed operators with state local to this call, so each stream or form starts with
    /// no font, size 12, position (0, 0) and leading 0. Only the line origin is tracked: glyph
    /// advances are not added, so consecutive Tj operators on one line share the same X.
    /// </summary>
    private static void ExtractStructuredFromStream(
        byte[] data,
        Dictionary<string, FontInfo> fonts,
        Dictionary<string, string> baseFontMap,
        List<PdfTextBlock> blocks)
    {
        var ops = ContentStreamParser.Parse(data);

        FontInfo? currentFont = null;
        string? currentFontResourceName = null;
        // This default size applies to any text shown before the first Tf.
        double currentFontSize = 12.0;
        double x = 0;
        double y = 0;
        double leading = 0;

        foreach (var op in ops)
        {
            switch (op.Operator)
            {
                case "Tf":
                    if (op.Operands.Count >= 1 && op.Operands[0] is PdfName fontName)
                    {
                        currentFontResourceName = fontName.Value;
                        // An unknown resource name leaves currentFont null, and that null is then
                        // passed to FontDecoder.
                        fonts.TryGetValue(fontName.Value, out currentFont);
                    }
                    if (op.Operands.Count >= 2)
                    {
                        // A non-numeric size operand keeps the previous size.
                        if (op.Operands[1] is PdfInt fsInt)
                        {
                            currentFontSize = fsInt.Value;
                        }
                        else if (op.Operands[1] is PdfReal fsReal)
                        {
                            currentFontSize = fsReal.Value;
                        }
                    }
                    break;

                case "Tm":
                    if (op.Operands.Count >= 6)
                    {
                        // Of the six operands a b c d e f, only the translation e and f is taken,
                        // and it replaces the position outright. For example, "1 0 0 1 72 700 Tm"
                        // gives x = 72 and y = 700; scaling and rotation are ignored.
                        x = GetOperandNumber(op.Operands[4]);
                        y = GetOperandNumber(op.Operands[5]);
                    }
                    break;

                case "Td":
                case "TD":
                    if (op.Operands.Count >= 2)
                    {
                        // Offsets are relative: after the Tm above, "0 -14 Td" gives y = 686.
                        x += GetOperandNumber(op.Operands[0]);
                        y += GetOperandNumber(op.Operands[1]);
                        if (op.Operator == "TD")
                        {
                            // TD also sets the leading to the negated vertical offset, so "0 -14
                            // TD" gives a leading of 14 for later T*, ' and " moves.
                            leading = -GetOperandNumber(op.Operands[1]);
                        }
                    }
                    break;

                case "TL":
                    if (op.Operands.Count >= 1)
                    {
                        leading = GetOperandNumber(op.Operands[0]);
                    }
                    break;

                case "T*":
                    // Only y moves here; x keeps the current line origin.
                    y -= leading;
                    break;

                case "BT":
                    // Reset text position at start of new text object
                    x = 0;
                    // BT resets only the position; the font, size and leading carry over from the
                    // previous text object.
                    y = 0;
                    break;

                default:
                    if (op.Operator == "Tj" || op.Operator == "'" || op.Operator == "\"")
                    {
                        // The ' and " operators move down one line before showing text. The
                        // spacing operands of " are ignored.
                        if (op.Operator != "Tj")
                        {
                            y -= leading;
                        }
                        PdfStr? str = null;
                        if (op.Operands.Count >= 1)
                        {
                            // Taking the last operand finds the string both for Tj and ' (one
                            // operand) and for " (three operands).
                            str = op.Operands[op.Operands.Count - 1] as PdfStr;
                        }

                        if (str != null)
                        {
                            string decoded = FontDecoder.Decode(currentFont, str);
                            // Text that decodes to null or empty produces no block.
                            if (decoded != null && decoded.Length > 0)
                            {
                                string? baseFontName = null;
                                if (currentFontResourceName != null)
                                {
                                    baseFontMap.TryGetValue(currentFontResourceName, out baseFontName);
                                }

                                blocks.Add(new PdfTextBlock
                                {
                                    Text = decoded,
                                    X = x,
                                    Y = y,
                                    FontName = baseFontName,
                                    FontSize = currentFontSize
                                });
                            }
                        }
                    }
                    else if (op.Operator == "TJ" && op.Operands.Count > 0)
                    {
                        // The array's pieces are combined into one string by
                        // FontDecoder.ExtractTextFromTJ, and the whole array becomes a single
                        // block at the current position.
                        if (op.Operands[op.Operands.Count - 1] is PdfArray arr)
                        {
                            string text = FontDecoder.ExtractTextFromTJ(currentFont, arr);
                            if (text != null && text.Length > 0)
                            {
                                string? baseFontName = null;
                                if (currentFontResourceName != null)
                                {
                                    baseFontMap.TryGetValue(currentFontResourceName, out baseFontName);
                                }

                                blocks.Add(new PdfTextBlock
                                {
                                    Text = text,
                                    X = x,
                                    Y = y,
                                    FontName = baseFontName,
                                    FontSize = currentFontSize
                                });
                            }
                        }
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Converts an integer or real operand to double. Any other operand counts as 0, so a malformed
    /// Td leaves the position unchanged rather than failing.
    /// </summary>
    private static double GetOperandNumber(PdfObj operand)
    {
        if (operand is PdfInt i)
        {
            return i.Value;
        }

        if (operand is PdfReal r)
        {
            return r.Value;
        }

        return 0;
    }

    /// <summary>
    /// Every public synchronous entry calls this first; the async entries reach it through them.
    /// </summary>
    private static void EnsureReady()
    {
        LicenseGuard.EnsureInitialized();
    }
}

/// <summary>
/// Result of PDF text extraction containing text per page.
/// </summary>
public class PdfTextResult
{
    /// <summary>Text content per page, 1-indexed.</summary>
    public List<PdfPageText> Pages { get; set; } = new List<PdfPageText>();

    /// <summary>All text concatenated across pages.</summary>
    public string FullText
    {
        // Pages are separated by a blank line, with no pages this is an empty string, and the
        // value is rebuilt on every access.
        get { return string.Join("\n\n", Pages.Select(p => p.Text)); }
    }
}

/// <summary>
/// Text content of a single PDF page.
/// </summary>
public class PdfPageText
{
    /// <summary>1-indexed page number.</summary>
    public int PageNumber { get; set; }

    /// <summary>Page text content.</summary>
    public string Text { get; set; } = string.Empty;
}

/// <summary>
/// Structured text extraction result containing positioned text blocks.
/// </summary>
public class PdfStructuredTextResult
{
    /// <summary>Structured text per page.</summary>
    public List<PdfStructuredPage> Pages { get; set; } = new List<PdfStructuredPage>();
}

/// <summary>
/// Structured text of a single PDF page with positioned text blocks.
/// </summary>
public class PdfStructuredPage
{
    /// <summary>1-indexed page number.</summary>
    public int PageNumber { get; set; }

    /// <summary>Page text content (blocks separated by spaces).</summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>Positioned text blocks on this page.</summary>
    public List<PdfTextBlock> TextBlocks { get; set; } = new List<PdfTextBlock>();
}

/// <summary>
/// A single positioned text block extracted from a PDF content stream.
/// </summary>
public class PdfTextBlock
{
    /// <summary>Unicode text content.</summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>X position in text space units.</summary>
    public double X { get; set; }

    /// <summary>Y position in text space units.</summary>
    public double Y { get; set; }

    /// <summary>Font BaseFont name (e.g. "Helvetica").</summary>
    public string? FontName { get; set; }

    /// <summary>Font size in points.</summary>
    public double FontSize { get; set; }
}

/// <summary>
/// Represents a positioned text entry with the text decoded from
/// a PDF content stream (Tj/TJ). Coordinates are in PDF space (bottom-left origin).
/// </summary>
public sealed class PositionedText
{
    /// <summary>X position in PDF points from the left edge of the page.</summary>
    public double X { get; init; }

    /// <summary>Y position in PDF points from the bottom edge of the page.</summary>
    public double Y { get; init; }

    /// <summary>Font size in points.</summary>
    public double FontSize { get; init; }

    /// <summary>The decoded Unicode text string.</summary>
    public string Text { get; init; } = string.Empty;

    /// <summary>
    /// The total horizontal width occupied by this text run on the page in points.
    /// </summary>
    public double? TargetWidth { get; init; }
}
