using System.IO.Compression;
using System.Text.RegularExpressions;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// Core engine that finds text strings in PDF content streams and replaces them
/// directly in the content stream.
/// </summary>
internal partial class TextReplacer
{
    private const double RegionFitFloorTz = 45.0;

    /// <summary>Font resource name used for ad-hoc fallback fonts (ASCII replacement text).</summary>
    internal const string FallbackFontName = "__FB";
    /// <summary>Bold variant of the ASCII fallback font.</summary>
    internal const string FallbackFontNameBold = "__FBB";
    /// <summary>Italic variant of the ASCII fallback font.</summary>
    internal const string FallbackFontNameItalic = "__FBI";
    /// <summary>Bold-italic variant of the ASCII fallback font.</summary>
    internal const string FallbackFontNameBoldItalic = "__FBBI";

    // Serif (Times) and fixed-pitch (Courier) families of the fallback font, so replacement
    // text keeps the general look of the original font.
    internal const string FallbackFontNameSerif = "__FBT";
    internal const string FallbackFontNameSerifBold = "__FBTB";
    internal const string FallbackFontNameSerifItalic = "__FBTI";
    internal const string FallbackFontNameSerifBoldItalic = "__FBTBI";
    internal const string FallbackFontNameMono = "__FBC";
    internal const string FallbackFontNameMonoBold = "__FBCB";
    internal const string FallbackFontNameMonoItalic = "__FBCI";
    internal const string FallbackFontNameMonoBoldItalic = "__FBCBI";

    /// <summary>
    /// Picks the ASCII fallback font resource name by the source font's style:
    /// fixed-pitch first, then serif, then the sans family; bold/italic select the variant.
    /// </summary>
    internal static string GetFallbackFontResourceName(FontInfo? originalFont)
    {
        if (originalFont == null) return FallbackFontName;

        bool bold = originalFont.IsBold;
        bool italic = originalFont.IsItalic;

        // Fixed pitch is checked before serif, so a serif monospace font maps to Courier.
        if (originalFont.IsFixedPitch)
        {
            if (bold && italic) return FallbackFontNameMonoBoldItalic;
            if (bold) return FallbackFontNameMonoBold;
            if (italic) return FallbackFontNameMonoItalic;
            return FallbackFontNameMono;
        }
        if (originalFont.IsSerif)
        {
            if (bold && italic) return FallbackFontNameSerifBoldItalic;
            if (bold) return FallbackFontNameSerifBold;
            if (italic) return FallbackFontNameSerifItalic;
            return FallbackFontNameSerif;
        }

        if (bold && italic) return FallbackFontNameBoldItalic;
        if (bold) return FallbackFontNameBold;
        if (italic) return FallbackFontNameItalic;
        return FallbackFontName;
    }

    /// <summary>
    /// Maps a WinAnsi fallback resource name to its Unicode pack counterpart
    /// ("__FB" + suffix becomes "__FBU" + suffix), keeping the style suffix.
    /// </summary>
    internal static string GetUnicodeFallbackName(string winAnsiResName)
        => "__FBU" + winAnsiResName.Substring(4);

    /// <summary>True for a Unicode fallback resource name.</summary>
    internal static bool IsUnicodeFallbackName(string resName)
        => resName != null && resName.StartsWith("__FBU", StringComparison.Ordinal);

    /// <summary>The CJK member name carries its script as a suffix ("__FBUZS"…).</summary>
    internal const string CjkFallbackPrefix = "__FBUZ";

    /// <summary>The CJK member resource name for a script ("__FBUZS", "__FBUZT", "__FBUZJ", "__FBUZK").</summary>
    internal static string GetCjkFallbackName(CjkScript script) => script switch
    {
        CjkScript.Japanese => "__FBUZJ",
        CjkScript.Korean => "__FBUZK",
        CjkScript.HanTraditional => "__FBUZT",
        _ => "__FBUZS",   // HanSimplified (and the defensive None)
    };

    /// <summary>True for a CJK member resource name.</summary>
    internal static bool IsCjkFallbackName(string resName)
        => resName != null && resName.StartsWith(CjkFallbackPrefix, StringComparison.Ordinal);

    /// <summary>The script a CJK member name designates (None for a non-CJK name).</summary>
    internal static CjkScript ScriptFromCjkName(string resName)
    {
        // Any CJK name other than J, K or T maps to simplified Han, the same default
        // GetCjkFallbackName uses.
        if (!IsCjkFallbackName(resName)) return CjkScript.None;
        return resName.Substring(CjkFallbackPrefix.Length) switch
        {
            "J" => CjkScript.Japanese,
            "K" => CjkScript.Korean,
            "T" => CjkScript.HanTraditional,
            _ => CjkScript.HanSimplified,
        };
    }

    /// <summary>
    /// True if <paramref name="text"/> contains any char that cannot be encoded in WinAnsi,
    /// i.e. it needs the Unicode pack.
    /// </summary>
    internal static bool NeedsUnicodeFallback(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        for (int i = 0; i < text.Length; i++)
        {
            // A single char outside WinAnsi is enough to need the Unicode pack. Surrogate halves
            // never encode.
            if (!TextEncoder.TryEncodeWinAnsiChar(text[i], out _)) return true;
        }
        return false;
    }

    /// <summary>
    /// Picks the fallback font resource name for the replacement text: the CJK member when the
    /// text contains a CJK script and a font for it is available, the Unicode pack (same style
    /// suffix) when the text is not WinAnsi-encodable and that pack has a font program, and the
    /// WinAnsi style fallback otherwise.
    /// </summary>
    internal static string GetFallbackFontResourceName(FontInfo? originalFont, string replacementText)
    {
        string winAnsi = GetFallbackFontResourceName(originalFont);

        CjkScript script = CjkFontProvider.DetectScript(replacementText);
        // A CJK script is used only when a font for it resolves. Otherwise the Unicode pack or
        // WinAnsi path below is tried, and the text may render as empty boxes.
        if (script != CjkScript.None && CjkFontProvider.Resolve(script) != null)
            return GetCjkFallbackName(script);

        if (NeedsUnicodeFallback(replacementText))
        {
            string uni = GetUnicodeFallbackName(winAnsi);
            // The Unicode pack is chosen only when it has a font program. Without one, WinAnsi is
            // returned and characters that cannot be encoded are lost when encoded.
            if (FallbackFontProvider.TryGet(uni, out FallbackFontData? uniData)
                && uniData?.Program != null)
                return uni;
        }
        return winAnsi;
    }

    /// <summary>
    /// Approximate Helvetica character width (in 1/1000 em) for ASCII fallback fonts.
    /// Based on standard Helvetica metrics — accurate enough for right-alignment calculations.
    /// </summary>
    private static int GetHelveticaWidth(char c)
    {
        // Helvetica character widths for common chars (in 1/1000 em)
        switch (c)
        {
            case ' ': return 278;
            case '!': case '"': return 278;
            case '#': case '$': return 556;
            case '%': return 889;
            case '&': return 667;
            case '\'': return 191;
            case '(': case ')': return 333;
            case '*': return 389;
            case '+': case '<': case '=': case '>': return 584;
            case ',': case '.': return 278;
            case '-': return 333;
            case '/': return 278;
            case '0': case '1': case '2': case '3': case '4':
            case '5': case '6': case '7': case '8': case '9': return 556;
            case ':': case ';': return 278;
            case '?': return 556;
            case '@': return 1015;
            case 'A': case 'B': case 'E': case 'K':
            case 'P': case 'R': case 'S': case 'V': case 'X': case 'Y': return 667;
            case 'C': case 'D': case 'H': case 'N': case 'U': return 722;
            case 'F': return 611;
            case 'G': return 778;
            case 'I': return 278;
            case 'J': return 500;
            case 'L': return 556;
            case 'M': return 833;
            case 'O': case 'Q': return 778;
            case 'T': case 'Z': return 611;
            case 'W': return 944;
            case '[': case ']': return 333;
            case '\\': return 278;
            case '^': return 469;
            case '_': return 556;
            case '`': return 278;
            case 'a': case 'b': case 'c': case 'd': case 'e':
            case 'g': case 'h': case 'k': case 'n': case 'o':
            case 'p': case 'q': case 'u': return 556;
            case 'f': case 'j': case 'r': case 't': return 278;
            case 'i': case 'l': case '|': return 278;
            case 'm': return 833;
            case 's': case 'v': case 'x': case 'y': case 'z': return 500;
            case 'w': return 722;
            case '{': case '}': return 334;
            case '~': return 584;
            default: return 500;
        }
    }

    /// <summary>
    /// Calculates the width of text rendered with the fallback fonts.
    /// </summary>
    private static int CalculateFallbackTextWidth(string text, FontInfo? originalFont)
    {
        // CJK text is measured with the resolved CJK font's advances.
        var script = CjkFontProvider.DetectScript(text);
        if (script != CjkScript.None)
        {
            var cj = CjkFontProvider.Resolve(script);
            if (cj != null)
            {
                int cw = 0;
                foreach (char c in text)
                    cw += cj.Program.TryGetGlyph(c, out _, out int cjkw) && cjkw > 0
                        ? cjkw : GetHelveticaWidth(c);
                return cw;
            }
        }

        string fallbackName = GetFallbackFontResourceName(originalFont);
        bool hasFallbackFont = FallbackFontProvider.TryGet(fallbackName, out FallbackFontData? fallbackData);
        FallbackFontData? uniData = null;
        if (NeedsUnicodeFallback(text))
            FallbackFontProvider.TryGet(GetUnicodeFallbackName(fallbackName), out uniData);

        int width = 0;
        foreach (char c in text)
        {
            int charWidth = 0;
            byte wc;
            bool wcOk = TextEncoder.TryEncodeWinAnsiChar(c, out wc);
            // Fallback widths are indexed from code 32, so control codes below that use the
            // Helvetica estimate.
            if (hasFallbackFont && wcOk && wc >= 32)
                charWidth = fallbackData!.Widths[wc - 32];

            // Chars outside WinAnsi take their width from the Unicode pack when it has the glyph.
            if (charWidth == 0 && !wcOk &&
                uniData?.Program != null && uniData.Program.TryGetGlyph(c, out _, out int ucharWidth))
                charWidth = ucharWidth;

            // Any char with no width from a font gets the Helvetica estimate, which is 500 for
            // unknown characters. For example, "Hi" gives 722 + 278 = 1000 units.
            width += charWidth > 0 ? charWidth : GetHelveticaWidth(c);
        }
        return width;
    }

    /// <summary>Maps a fallback font resource name to its standard PDF base font name.</summary>
    internal static string GetFallbackBaseFont(string resourceName)
    {
        switch (resourceName)
        {
            case FallbackFontNameBold: return "Helvetica-Bold";
            case FallbackFontNameItalic: return "Helvetica-Oblique";
            case FallbackFontNameBoldItalic: return "Helvetica-BoldOblique";
            case FallbackFontNameSerif: return "Times-Roman";
            case FallbackFontNameSerifBold: return "Times-Bold";
            case FallbackFontNameSerifItalic: return "Times-Italic";
            case FallbackFontNameSerifBoldItalic: return "Times-BoldItalic";
            case FallbackFontNameMono: return "Courier";
            case FallbackFontNameMonoBold: return "Courier-Bold";
            case FallbackFontNameMonoItalic: return "Courier-Oblique";
            case FallbackFontNameMonoBoldItalic: return "Courier-BoldOblique";
            // The plain sans name and any unrecognised name, including Unicode and CJK names, map
            // to Helvetica.
            default: return "Helvetica";
        }
    }

    /// <summary>
    /// Execute find-replace across all pages of the document.
    /// </summary>
    public static TextReplacerResult Execute(PdfDocument doc, IEnumerable<FindReplacePair> pairs,
        PdfFindReplaceOptions options)
    {
        var result = new TextReplacerResult();
        var pairsList = new List<FindReplacePair>(pairs);
        // The CJK font override is set once for the whole run. A null options object falls back to
        // the system lookup here, but options.PageRange is dereferenced further down.
        CjkFontProvider.SetOverride(options?.CjkFontPath, options?.CjkFontIndex ?? 0);
        var processedXObjects = new HashSet<int>();
        // One FontInfo per font dictionary object, shared by every page that uses it
        var sharedFonts = new Dictionary<int, FontInfo>();

        foreach (PdfPage page in doc.Pages)
        {
            // A null PageRange means every page. Otherwise a page is processed only if its number
            // appears in the range, and duplicate numbers have no extra effect.
            if (options.PageRange != null)
            {
                bool inRange = false;
                foreach (int pageNumber in options.PageRange)
                {
                    if (pageNumber == page.PageNumber)
                    {
                        inRange = true;
                        break;
                    }
                }
                if (!inRange) continue;
            }

            result.PagesSearched++;

            byte[] data;
            try
            {
                data = doc.GetPageContentStreamData(page);
            }
            catch (NotSupportedException ex)
            {
                result.Warnings.Add($"Page {page.PageNumber}: unsupported content stream filter, skipped ({ex.Message})");
                continue;
            }

            // An empty content stream has nothing to replace. Its form XObjects are also skipped,
            // because the continue comes before ProcessFormXObjects.
            if (data.Length == 0) continue;

            Dictionary<string, FontInfo> fonts = FontDecoder.LoadPageFonts(doc, page);
            // A copy of the keys is iterated because values are replaced inside the loop.
            foreach (string key in new List<string>(fonts.Keys))
            {
                FontInfo fontInfo = fonts[key];
                if (fontInfo.FontDictRef == null) continue;
                int objNum = fontInfo.FontDictRef.ObjNum;
                // Pages that share a font dictionary object share one FontInfo. Glyph additions
                // made on one page are then seen on later pages, and the font is reported only
                // once in AugmentedFonts.
                if (sharedFonts.TryGetValue(objNum, out FontInfo? shared))
                    fonts[key] = shared;
                else
                    sharedFonts[objNum] = fontInfo;
            }

            var operators = ContentStreamParser.Parse(data);
            var details = new List<PdfReplacementDetail>();
            bool modified = ReplaceInOperators(operators, fonts, pairsList, options,
                page.PageNumber, details, result, page.Width, page.Height, doc);

            if (modified)
            {
                // ActualText spans are dropped after an edit because their text would still give
                // the old wording to search and copy.
                DropStaleActualText(operators);
                byte[] newData = RebuildContentStream(operators, data);

                PdfRef? streamRef = doc.GetPageContentStreamRef(page);
                // When the page has no single content stream reference, the page dictionary is
                // recorded instead so that the writer can attach the new stream to the page.
                if (streamRef != null)
                {
                    result.Modifications.Add(new StreamModification
                    {
                        PageNumber = page.PageNumber,
                        ContentStreamRef = streamRef,
                        NewStreamData = newData,
                        ReplacementCount = details.Count,
                        Details = details
                    });
                }
                else
                {
                    result.Modifications.Add(new StreamModification
                    {
                        PageNumber = page.PageNumber,
                        PageDictRef = page.PageRef,
                        OriginalPageDict = page.PageDict,
                        NewStreamData = newData,
                        ReplacementCount = details.Count,
                        Details = details
                    });
                }

                result.PagesModified++;

                try
                {
                    PageAnalysis analysis = PageContentAnalyzer.Analyze(doc, page);
                    // The warning is raised only when an invisible text layer sits under images
                    // covering more than 40 % of the page. This is taken to mean a scanned page,
                    // where the replacement does not change what is shown.
                    if (analysis.HasInvisibleTextLayer && analysis.ImageCoverageRatio > 0.4)
                    {
                        result.InvisibleTextLayerPages.Add(page.PageNumber);
                        result.Warnings.Add($"Page {page.PageNumber}: the replaced text is part of an " +
                            "invisible OCR text layer behind a scanned image. Search and copy now return the replacement, but the visible page pixels were NOT changed — route this document through image redaction/OCR to change what the page displays.");
                    }
                }
                catch
                {
                    // The analysis only adds a warning; failures are ignored.
                }
            }

            result.Details.AddRange(details);

            // The page dictionary is recorded once per page that used a fallback font, so the
            // writer can add the font resources to it.
            if (result.FallbackFontPages.Contains(page.PageNumber) && page.PageRef != null &&
                !result.FallbackPageDicts.ContainsKey(page.PageNumber))
                result.FallbackPageDicts[page.PageNumber] = (page.PageRef, page.PageDict);

            ProcessFormXObjects(doc, page, pairsList, options, result, processedXObjects);
        }

        foreach (FontInfo fontInfo in sharedFonts.Values)
        {
            if (fontInfo.WasAugmented)
                result.AugmentedFonts.Add(fontInfo);
        }

        foreach (CjkScript missing in result.MissingCjkScripts)
        {
            result.Warnings.Add($"No {missing} font available on this system, so that replacement text " +
                "will render as empty boxes. Set PdfFindReplaceOptions.CjkFontPath to a TrueType-outline CJK font (.ttf/.ttc).");
        }

        return result;
    }

    private static void ProcessFormXObjects(PdfDocument doc, PdfPage page,
        List<FindReplacePair> pairsList,
        PdfFindReplaceOptions options, TextReplacerResult result,
        HashSet<int> processedXObjects)
    {
        PdfDict? resources = doc.ResolveIfRef(page.PageDict.Get("Resources")) as PdfDict;
        if (resources == null) return;

        PdfDict? xobjectDict = doc.ResolveIfRef(resources.Get("XObject")) as PdfDict;
        if (xobjectDict == null) return;

        foreach (var kv in xobjectDict.Entries)
        {
            if (kv.Value is not PdfRef xRef) continue;
            // Form XObjects shared between pages, or reachable through several parents, are
            // processed only once per Execute. This also stops a form that refers to itself from
            // recursing without end.
            if (processedXObjects.Contains(xRef.ObjNum)) continue;

            if (doc.ResolveObject(xRef) is not PdfStream xStream) continue;
            if (xStream.Dict.GetName("Subtype") != "Form") continue;

            // The object is marked before recursion so that a cycle back to this form is skipped.
            processedXObjects.Add(xRef.ObjNum);

            byte[] data;
            try
            {
                data = xStream.GetDecodedData();
            }
            catch (NotSupportedException ex)
            {
                result.Warnings.Add($"Page {page.PageNumber}: XObject /{kv.Key} has unsupported filter, skipped ({ex.Message})");
                continue;
            }

            if (data.Length == 0) continue;

            // Load fonts from the XObject's resources
            PdfDict? formResources = doc.ResolveIfRef(xStream.Dict.Get("Resources")) as PdfDict;
            // A form without its own Resources uses the page's fonts, which is how such forms
            // resolve their resources.
            Dictionary<string, FontInfo> fonts = formResources != null
                ? FontDecoder.LoadFontsFromResources(doc, formResources)
                : FontDecoder.LoadPageFonts(doc, page);

            var operators = ContentStreamParser.Parse(data);
            var details = new List<PdfReplacementDetail>();
            bool modified = ReplaceInOperators(operators, fonts, pairsList, options,
                page.PageNumber, details, result);

            if (modified)
            {
                DropStaleActualText(operators);
                byte[] newData = RebuildContentStream(operators, data);

                result.Modifications.Add(new StreamModification
                {
                    PageNumber = page.PageNumber,
                    ContentStreamRef = xRef, // Modify the XObject's stream
                    NewStreamData = newData,
                    ReplacementCount = details.Count,
                    Details = details,
                    OriginalStreamDict = xStream.Dict // Capture for filter propagation
                });

                // PagesModified counts each modified stream, so one page with edited forms can add
                // more than one.
                result.PagesModified++;
            }

            result.Details.AddRange(details);

            // Process nested XObjects within this Form
            if (formResources != null)
            {
                PdfDict? nestedXObjects = doc.ResolveIfRef(formResources.Get("XObject")) as PdfDict;
                if (nestedXObjects != null)
                    ProcessFormXObjectsFromDict(doc, nestedXObjects, page, pairsList,
                        options, result, processedXObjects);
            }
        }
    }

    private static void ProcessFormXObjectsFromDict(PdfDocument doc, PdfDict xobjectDict,
        PdfPage page, List<FindReplacePair> pairsList,
        PdfFindReplaceOptions options, TextReplacerResult result,
        HashSet<int> processedXObjects)
    {
        foreach (var kv in xobjectDict.Entries)
        {
            if (kv.Value is not PdfRef xRef) continue;
            if (processedXObjects.Contains(xRef.ObjNum)) continue;

            if (doc.ResolveObject(xRef) is not PdfStream xStream) continue;
            if (xStream.Dict.GetName("Subtype") != "Form") continue;

            processedXObjects.Add(xRef.ObjNum);

            byte[] data;
            try
            {
                data = xStream.GetDecodedData();
            }
            catch (NotSupportedException ex)
            {
                result.Warnings.Add($"Page {page.PageNumber}: nested XObject /{kv.Key} has unsupported filter, skipped ({ex.Message})");
                continue;
            }

            if (data.Length == 0) continue;

            PdfDict? formResources = doc.ResolveIfRef(xStream.Dict.Get("Resources")) as PdfDict;
            Dictionary<string, FontInfo> fonts = formResources != null
                ? FontDecoder.LoadFontsFromResources(doc, formResources)
                : FontDecoder.LoadPageFonts(doc, page);

            var operators = ContentStreamParser.Parse(data);
            var details = new List<PdfReplacementDetail>();
            bool modified = ReplaceInOperators(operators, fonts, pairsList, options,
                page.PageNumber, details, result);

            if (modified)
            {
                DropStaleActualText(operators);
                byte[] newData = RebuildContentStream(operators, data);

                result.Modifications.Add(new StreamModification
                {
                    PageNumber = page.PageNumber,
                    ContentStreamRef = xRef,
                    NewStreamData = newData,
                    ReplacementCount = details.Count,
                    Details = details,
                    OriginalStreamDict = xStream.Dict // Capture for filter propagation
                });

                result.PagesModified++;
            }

            result.Details.AddRange(details);

            if (formResources != null)
            {
                PdfDict? nestedXObjects = doc.ResolveIfRef(formResources.Get("XObject")) as PdfDict;
                if (nestedXObjects != null)
                    ProcessFormXObjectsFromDict(doc, nestedXObjects, page, pairsList,
                        options, result, processedXObjects);
            }
        }
    }

    #region Content Stream Replacement Engine

    /// <summary>
    /// True for the text-showing operators Tj, TJ, ' and ".
    /// </summary>
    private static bool IsTextOperator(string op)
        => op == "Tj" || op == "TJ" || op == "'" || op == "\"";

    /// <summary>
    /// Shifts the operator indices of every run after <paramref name="runIdx"/> by <paramref name="shift"/>.
    /// </summary>
    private static void ShiftSubsequentRuns(List<TextRun> runs, int runIdx, int shift)
    {
        for (int i = runIdx + 1; i < runs.Count; i++)
        {
            // Operator indices change when operators are inserted into or removed from the list.
            // Later runs must be shifted by the same amount, or they will point at the wrong
            // operators.
            for (int j = 0; j < runs[i].OperatorIndices.Count; j++)
            {
                runs[i].OperatorIndices[j] += shift;
            }
        }
    }

    /// <summary>
    /// Operators that show no glyphs and may sit inside a text run without breaking it:
    /// text state and positioning, marked content, graphics state, colour, and path
    /// construction/painting.
    /// </summary>
    private static bool IsRunSafeOperator(string op)
    {
        if (op == "Td" || op == "TD" || op == "Tm" ||
            op == "T*" || op == "Tc" || op == "Tw" || op == "TL" ||
            op == "Tr" || op == "Ts" || op == "Tz" ||
            op == "BDC" || op == "BMC" || op == "EMC" || op == "DP" || op == "MP" ||
            op == "q" || op == "Q" || op == "cm" ||
            op == "rg" || op == "RG" || op == "g" || op == "G" ||
            op == "k" || op == "K" || op == "cs" || op == "CS" ||
            op == "gs" || op == "sc" || op == "SC" || op == "scn" || op == "SCN")
            return true;

        // Path-building & path-painting
        if (op == "re" || op == "m" || op == "l" || op == "c" ||
            op == "v" || op == "y" || op == "h" ||
            op == "W" || op == "W*" || op == "n" ||
            op == "S" || op == "s" || op == "f" || op == "F" ||
            op == "f*" || op == "B" || op == "B*" || op == "b" || op == "b*")
            return true;

        return false;
    }

    /// <summary>
    /// Extracts the decoded text shown by a single text operator (Tj, ', " or TJ).
    /// </summary>
    private static string ExtractOperatorText(ContentOperator op, FontInfo? font)
    {
        if (op.Operator == "Tj" || op.Operator == "'" || op.Operator == "\"")
        {
            // For " the string is the third operand, after the word and character spacing values.
            // Tj and ' take their string as the last operand.
            PdfStr? operand = (op.Operator == "\"")
                ? (op.Operands.Count >= 3 ? op.Operands[op.Operands.Count - 1] as PdfStr : null)
                : (op.Operands.Count >= 1 ? op.Operands[op.Operands.Count - 1] as PdfStr : null);
            return operand == null ? "" : FontDecoder.Decode(font, operand);
        }
        if (op.Operator == "TJ" && op.Operands.Count > 0)
        {
            if (op.Operands[op.Operands.Count - 1] is not PdfArray arr) return "";
            return FontDecoder.ExtractTextFromTJ(font, arr);
        }
        return "";
    }

    /// <summary>
    /// Finds <paramref name="op"/> by reference, scanning forward from <paramref name="fromIdx"/>
    /// first and falling back to a full search.
    /// </summary>
    private static int IndexOfFrom(List<ContentOperator> operators, ContentOperator op, int fromIdx)
    {
        // Searching forward from the expected position first finds the operator quickly after
        // earlier edits have shifted indices. The full IndexOf is only a fallback and returns -1
        // if the operator has been removed.
        for (int i = Math.Max(0, fromIdx); i < operators.Count; i++)
            if (ReferenceEquals(operators[i], op)) return i;
        return operators.IndexOf(op);
    }

    /// <summary>
    /// Rewrites the string operands of a text operator to encode <paramref name="newText"/>.
    /// Tj/"/' replace the single string operand; TJ rebuilds its array. Hex operands stay hex.
    /// </summary>
    private static void UpdateOperatorText(ContentOperator op, string newText,
        FontInfo? font, PdfDocument? doc = null, bool suppressTailCompensation = false)
    {
        // The cached decoded text is cleared so that later reads decode the new operands instead
        // of stale text.
        op.DecodedTextOverride = null;

        if (op.Operator == "Tj" || op.Operator == "'" || op.Operator == "\"")
        {
            if (op.Operands.Count == 0) return;
            int strIdx = op.Operands.Count - 1;
            PdfStr? origStr = op.Operands[strIdx] as PdfStr;
            // The original hex or literal form is kept so the rebuilt stream keeps its style. A
            // non-string operand is encoded as a literal.
            bool isHex = origStr != null && origStr.IsHex;
            op.Operands[strIdx] = doc != null
                ? FontDecoder.Encode(font, newText, isHex, doc)
                : FontDecoder.Encode(font, newText, isHex);
            op.Modified = true;
            return;
        }

        if (op.Operator == "TJ" && op.Operands.Count > 0)
        {
            int arrIdx = op.Operands.Count - 1;
            if (op.Operands[arrIdx] is PdfArray origArr)
            {
                op.Operands[arrIdx] = doc != null
                    ? FontDecoder.RebuildTJArray(font, origArr, newText, doc, suppressTailCompensation)
                    : FontDecoder.RebuildTJArray(font, origArr, newText, suppressTailCompensation);
                op.Modified = true;
            }
        }
    }

    /// <summary>
    /// Builds the list of runs of consecutive text operators. A run is broken by any operator
    /// that is neither run-safe nor BT/ET; only runs with at least two text operators are kept.
    /// </summary>
    private static List<TextRun> BuildTextRuns(
        List<ContentOperator> operators,
        Dictionary<string, FontInfo> fonts)
    {
        var runs = new List<TextRun>();

        var current = new TextRun();
        FontInfo? currentFont = null;

        for (int i = 0; i < operators.Count; i++)
        {
            var op = operators[i];

            // Tf updates the font for the segments that follow. It also becomes the run's font if
            // no text operator has been added yet. A font name missing from the page's fonts gives
            // a null FontInfo.
            if (op.Operator == "Tf" && op.Operands.Count >= 1)
            {
                string? fontName = (op.Operands[0] as PdfName)?.Value;
                FontInfo? f = null;
                if (fontName != null) fonts.TryGetValue(fontName, out f);

                currentFont = f;
                if (current.OperatorIndices.Count == 0) current.Font = currentFont;
            }
            else if (IsTextOperator(op.Operator))
            {
                if (current.OperatorIndices.Count == 0) current.Font = currentFont;
                current.OperatorIndices.Add(i);
                current.SegmentFonts.Add(currentFont);
            }
            else if (!IsRunSafeOperator(op.Operator) && op.Operator != "BT" && op.Operator != "ET")
            {
                // Any other operator breaks the run: commit it and start fresh.
                if (current.OperatorIndices.Count >= 2)
                    runs.Add(current);
                // The new run inherits the current font, since a Tf seen before the break still
                // applies after it.
                current = new TextRun { Font = currentFont };
            }
        }

        if (current.OperatorIndices.Count >= 2)
            runs.Add(current);

        return runs;
    }

    /// <summary>
    /// Assigns a physical line id to each matched segment of a run; see the overload with geometry.
    /// </summary>
    private static int[]? ComputeMatchedSegLines(List<ContentOperator> operators,
        TextRun run, int firstSeg, int lastSeg, out int lineCount)
        => ComputeMatchedSegLines(operators, run, firstSeg, lastSeg, out lineCount, out _);

    /// <summary>
    /// Start index for the planning walk: the nearest preceding BT within 4000 operators,
    /// unless an ET, ' or " comes first; otherwise <see cref="BaselineWalkStart"/>.
    /// </summary>
    private static int PlannerWalkStart(List<ContentOperator> operators, int opIndex)
    {
        // The planner searches up to 4000 operators back for BT, compared with 300 in
        // BaselineWalkStart. T* does not stop this search, but ' and " do.
        for (int k = opIndex - 1; k >= 0 && k >= opIndex - 4000; k--)
        {
            string o = operators[k].Operator;
            if (o == "BT") return k;
            if (o == "ET" || o == "'" || o == "\"") break;
        }
        return BaselineWalkStart(operators, opIndex);
    }

    /// <summary>
    /// |a| component of the nearest Tm before <paramref name="opIndex"/> inside the current text
    /// object; 1.0 when there is none (or it is ~0).
    /// </summary>
    private static double TmScaleXAt(List<ContentOperator> operators, int opIndex)
    {
        for (int k = opIndex - 1; k >= 0; k--)
        {
            var c = operators[k];
            // Only a Tm inside the current text object counts; BT resets the matrix, so the search
            // stops there.
            if (c.Operator == "BT" || c.Operator == "ET") break;
            if (c.Operator == "Tm" && c.Operands?.Count >= 6)
            {
                var a = Math.Abs(OperandToDouble(c.Operands[0], 1));
                // A near-zero scale is replaced by 1 so that callers can divide by it.
                return a > 1e-6 ? a : 1;
            }
        }
        return 1;
    }

    /// <summary>
    /// Start index for the text-state walk: the nearest preceding BT within 300 operators,
    /// unless an ET, ', " or T* comes first; otherwise five operators back.
    /// </summary>
    private static int BaselineWalkStart(List<ContentOperator> operators, int opIndex)
    {
        for (int k = opIndex - 1; k >= 0 && k >= opIndex - 300; k--)
        {
            string o = operators[k].Operator;
            if (o == "BT") return k;
            // T* also stops the search here, because a leading-based line move cannot be replayed
            // by the baseline walk.
            if (o == "ET" || o == "'" || o == "\"" || o == "T*") break;
        }
        return Math.Max(0, opIndex - 5);
    }

    /// <summary>
    /// Walks the text state from the run's text-object start through the matched segments
    /// <paramref name="firstSeg"/>..<paramref name="lastSeg"/> and returns the line id of each
    /// segment. <paramref name="geoms"/> holds per line the start x, baseline y, font size and
    /// x scale; the last line's <c>NextTextXAfterLast</c> is set to the x of the next visible text
    /// on the same baseline to its right. Returns null when the range contains ', " or T*.
    /// </summary>
    private static int[]? ComputeMatchedSegLines(List<ContentOperator> operators,
        TextRun run, int firstSeg, int lastSeg, out int lineCount,
        out List<MatchedLineGeom> geoms)
    {
        lineCount = 0;
        geoms = new List<MatchedLineGeom>();

        int firstOp = run.OperatorIndices[firstSeg];
        int lastOp = run.OperatorIndices[lastSeg];

        // Font size from the nearest Tf shortly before the run.
        double fontSize = 12.0;
        // Only the 10 operators before the run are searched for a Tf. If none is found there, 12
        // is assumed.
        for (int k = firstOp - 1; k >= Math.Max(0, firstOp - 10); k--)
        {
            if (operators[k].Operator == "Tf" && operators[k].Operands?.Count >= 2)
            {
                fontSize = OperandToDouble(operators[k].Operands[1], 12.0);
                break;
            }
        }

        // Text state up to the run start.
        double a = 1, dY = 1, tx = 0, ty = 0;
        // The walk starts at the text object's BT when one is close. Otherwise it starts only five
        // operators back, so state set earlier is missed and the position is approximate.
        for (int k = BaselineWalkStart(operators, firstOp); k < firstOp; k++)
        {
            var c = operators[k];
            if (c.Operator == "Tm" && c.Operands?.Count >= 6)
            {
                double aa = OperandToDouble(c.Operands[0], 1);
                double dd = OperandToDouble(c.Operands[3], 1);
                a = aa == 0 ? 1 : aa; dY = dd == 0 ? 1 : dd;
                tx = OperandToDouble(c.Operands[4], 0); ty = OperandToDouble(c.Operands[5], 0);
            }
            else if ((c.Operator == "Td" || c.Operator == "TD") && c.Operands?.Count >= 2)
            {
                // Td offsets are in text space, so they are scaled by the current matrix. For
                // example, with a = 2, "10 0 Td" moves tx by 20. The b and c terms are ignored, so
                // rotated or skewed text gives approximate positions.
                tx += OperandToDouble(c.Operands[0], 0) * a;
                ty += OperandToDouble(c.Operands[1], 0) * dY;
            }
            else if (c.Operator == "BT")
            {
                a = 1; dY = 1; tx = 0; ty = 0;
            }
        }

        var matched = new int[lastSeg - firstSeg + 1];
        int nextMatched = firstSeg;
        double lineY = 0;
        bool lineOpen = false;
        bool cmSinceLine = false;       // a cm changes the CTM, so the next segment starts a new line
        for (int k = firstOp; k <= lastOp; k++)
        {
            var c = operators[k];
            // ' and " and T* move to the next line by the leading (TL), which this walk does not
            // track. The caller must handle a null result as "line layout unknown".
            if (c.Operator == "'" || c.Operator == "\"" || c.Operator == "T*")
                return null;
            // Only the fact that a cm occurred is kept, not its matrix. The next matched segment
            // then starts a new line even when its baseline y did not change.
            if (c.Operator == "cm")
            {
                cmSinceLine = true;
            }
            else if (c.Operator == "BT")
            {
                a = 1; dY = 1; tx = 0; ty = 0;
            }
            else if (c.Operator == "Tf" && c.Operands?.Count >= 2)
            {
                fontSize = OperandToDouble(c.Operands[1], fontSize);
            }
            else if (c.Operator == "Tm" && c.Operands?.Count >= 6)
            {
                double aa = OperandToDouble(c.Operands[0], 1);
                double dd = OperandToDouble(c.Operands[3], 1);
                a = aa == 0 ? 1 : aa; dY = dd == 0 ? 1 : dd;
                tx = OperandToDouble(c.Operands[4], 0); ty = OperandToDouble(c.Operands[5], 0);
            }
            else if ((c.Operator == "Td" || c.Operator == "TD") && c.Operands?.Count >= 2)
            {
                tx += OperandToDouble(c.Operands[0], 0) * a;
                ty += OperandToDouble(c.Operands[1], 0) * dY;
            }

            // Segments are visited in operator order, so nextMatched moves forward only. Each
            // matched entry is written exactly once, with a zero-based line id.
            if (nextMatched <= lastSeg && k == run.OperatorIndices[nextMatched])
            {
                // New line on the first segment, after a cm, or when the baseline moved.
                if (!lineOpen || cmSinceLine || Math.Abs(ty - lineY) >= 0.5)
                {
                    lineOpen = true;
                    cmSinceLine = false;
                    lineY = ty;
                    lineCount++;
                    geoms.Add(new MatchedLineGeom { StartX = tx, Y = ty, FontSize = fontSize, ScaleA = a });
                }
                matched[nextMatched - firstSeg] = lineCount - 1;
                nextMatched++;
            }
        }

        // x of the next visible text after the run on the last line's baseline.
        MatchedLineGeom? last = geoms.Count > 0 ? geoms[geoms.Count - 1] : null;
        // The look-ahead is limited to 80 operators past the run. It gives up at anything that
        // moves to a new line or changes the CTM, because tx and ty would no longer be comparable
        // with the last line.
        for (int k = lastOp + 1; k < operators.Count && k <= lastOp + 80 && last != null; k++)
        {
            var c = operators[k];
            if (c.Operator == "'" || c.Operator == "\"" || c.Operator == "T*" || c.Operator == "cm")
                break;
            if (c.Operator == "BT")
            {
                a = 1; dY = 1; tx = 0; ty = 0;
            }
            else if (c.Operator == "Tm" && c.Operands?.Count >= 6)
            {
                double aa = OperandToDouble(c.Operands[0], 1);
                double dd = OperandToDouble(c.Operands[3], 1);
                a = aa == 0 ? 1 : aa; dY = dd == 0 ? 1 : dd;
                tx = OperandToDouble(c.Operands[4], 0); ty = OperandToDouble(c.Operands[5], 0);
            }
            else if ((c.Operator == "Td" || c.Operator == "TD") && c.Operands?.Count >= 2)
            {
                tx += OperandToDouble(c.Operands[0], 0) * a;
                ty += OperandToDouble(c.Operands[1], 0) * dY;
            }
            else if (IsTextOperator(c.Operator) &&
                     !string.IsNullOrWhiteSpace(ExtractOperatorText(c, run.FontAt(lastSeg))))
            {
                // The next text only counts if it is on the same baseline and strictly to the
                // right of the last line's start. Otherwise NextTextXAfterLast stays unset.
                if (!(Math.Abs(ty - last.Y) < 0.5) || !(tx > last.StartX))
                    break;
                last.NextTextXAfterLast = tx;
                break;
            }
        }

        return matched;
    }

    #endregion
}
