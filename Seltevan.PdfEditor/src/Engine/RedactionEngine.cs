namespace Seltevan.PdfEditor.Engine;

internal static class RedactionEngine
{
    public static RedactionResult Redact(PdfDocument doc, List<PdfRedaction> redactions)
    {
        // The result collects stream and object modifications, warnings and counts. The caller is
        // left to apply them.
        var result = new RedactionResult();

        var textRedactions = new List<PdfRedaction>();
        var areaRedactions = new List<PdfRedaction>();

        foreach (var r in redactions)
        {
            // Area takes precedence. A redaction with both Area and Text is handled as an area box
            // only, and its text is not searched.
            if (r.Area != null)
                areaRedactions.Add(r);
            else if (!string.IsNullOrEmpty(r.Text))
                textRedactions.Add(r);
            else
                result.Warnings.Add("Redaction has neither Text nor Area specified; skipped.");
        }

        // Order matters. Text redaction must add its page StreamModifications before the two area
        // passes run. ProcessAreaRedactions looks up an existing modification for the page and
        // appends to its NewStreamData, so the text edits and the boxes end up in the same stream.
        if (textRedactions.Count > 0)
            ProcessTextRedactions(doc, textRedactions, result);

        if (textRedactions.Count > 0)
            ProcessFormFieldRedactions(doc, textRedactions, result);

        if (areaRedactions.Count > 0)
            ProcessAreaRedactions(doc, areaRedactions, result);

        return result;
    }

    // ─── Text Redaction (replace matching text in content streams) ───

    private static void ProcessTextRedactions(PdfDocument doc, List<PdfRedaction> redactions, RedactionResult result)
    {
        // This set is cleared for every page and shared by nested levels, so a Form XObject is
        // visited once per page. It also stops the recursion below from looping when XObjects
        // reference each other in a cycle.
        var processedXObjects = new HashSet<int>();

        foreach (var page in doc.Pages)
        {
            // Filter redactions for this page (or global ones)
            var pageRedactions = new List<PdfRedaction>();
            foreach (var r in redactions)
            {
                // A redaction without PageNumber applies to every page.
                if (r.PageNumber.HasValue && r.PageNumber.Value != page.PageNumber)
                    continue;
                pageRedactions.Add(r);
            }
            if (pageRedactions.Count == 0) continue;

            // 1) Redact text in Form XObjects referenced by this page
            processedXObjects.Clear();
            RedactTextInFormXObjects(doc, page, pageRedactions, result, processedXObjects);

            byte[] contentData;
            try { contentData = doc.GetPageContentStreamData(page); }
            catch (NotSupportedException ex)
            {
                result.Warnings.Add($"Page {page.PageNumber}: unsupported content stream filter, skipped ({ex.Message}).");
                continue;
            }
            // An empty stream has no text to match.
            if (contentData.Length == 0) continue;

            // Load fonts for this page
            var fonts = FontDecoder.LoadPageFonts(doc, page);

            // Parse content stream
            var operators = ContentStreamParser.Parse(contentData);

            bool modified = false;
            foreach (var redaction in pageRedactions)
            {
                if (RedactTextInOperators(operators, fonts, redaction, page.PageNumber, result))
                    modified = true;
            }

            if (modified)
            {
                var newContentData = TextReplacer.RebuildContentStream(operators, contentData);
                var contentRef = doc.GetPageContentStreamRef(page);
                // Without a single content stream reference, the modification is keyed on the page
                // dictionary instead.
                if (contentRef != null)
                {
                    result.Modifications.Add(new StreamModification
                    {
                        PageNumber = page.PageNumber,
                        ContentStreamRef = contentRef,
                        NewStreamData = newContentData,
                        ReplacementCount = 0
                    });
                }
                else
                {
                    // The original page dictionary is kept so the writer can attach the new stream
                    // to the page.
                    result.Modifications.Add(new StreamModification
                    {
                        PageNumber = page.PageNumber,
                        PageDictRef = page.PageRef,
                        OriginalPageDict = page.PageDict,
                        NewStreamData = newContentData,
                        ReplacementCount = 0
                    });
                }
                result.PagesModified.Add(page.PageNumber);
            }
        }
    }

    /// <summary>
    /// Finds and redacts text inside Form XObjects (/Subtype /Form) that are referenced
    /// by the page's /Resources/XObject dictionary.
    /// Also handles nested XObjects (XObjects inside XObjects).
    /// </summary>
    private static void RedactTextInFormXObjects(
        PdfDocument doc, PdfPage page,
        List<PdfRedaction> pageRedactions,
        RedactionResult result,
        HashSet<int> processedXObjects)
    {
        var resources = doc.GetInheritedAttribute(page.PageDict, "Resources") as PdfDict;
        if (resources == null) return;

        var xobjDictObj = doc.ResolveIfRef(resources.Get("XObject"));
        if (xobjDictObj is not PdfDict xobjDict) return;

        RedactXObjectsFromDict(doc, page, xobjDict, pageRedactions, result, processedXObjects);
    }

    private static void RedactXObjectsFromDict(
        PdfDocument doc, PdfPage page,
        PdfDict xobjectDict,
        List<PdfRedaction> pageRedactions,
        RedactionResult result,
        HashSet<int> processedXObjects)
    {
        foreach (var entry in xobjectDict.Entries)
        {
            if (entry.Value is not PdfRef xRef) continue;
            // HashSet.Add returns false for an object number already seen on this page, so a
            // self-referencing resource tree ends the recursion here.
            if (!processedXObjects.Add(xRef.ObjNum)) continue; // already processed (dedup)

            var obj = doc.ResolveObject(xRef);
            if (obj is not PdfStream stream) continue;

            var subtype = stream.Dict.GetName("Subtype");
            if (subtype != "Form") continue;

            // A form already rewritten for an earlier page is read back from that modification, and
            // only this page's own redactions run on it; the ones for every page already have.
            var earlierMod = result.Modifications.Find(m => m.OriginalStreamDict != null && m.ContentStreamRef.ObjNum == xRef.ObjNum);
            byte[] formData;
            try { formData = earlierMod?.NewStreamData ?? stream.GetDecodedData(); }
            catch (NotSupportedException ex)
            {
                result.Warnings.Add($"Page {page.PageNumber}: XObject /{entry.Key} has an unsupported filter " +
                                    $"and could NOT be redacted ({ex.Message}) — output may still contain the term.");
                continue;
            }
            if (formData.Length == 0) continue;

            // Use the Form XObject's own /Resources font set if it has one
            var ownResources = doc.ResolveIfRef(stream.Dict.Get("Resources")) as PdfDict;
            // A form without its own /Resources falls back to the page's fonts.
            var formFonts = ownResources != null
                ? FontDecoder.LoadFontsFromResources(doc, ownResources)
                : FontDecoder.LoadPageFonts(doc, page);

            var operators = ContentStreamParser.Parse(formData);
            bool modified = false;
            foreach (var redaction in pageRedactions)
            {
                if (earlierMod != null && !redaction.PageNumber.HasValue) continue;
                if (RedactTextInOperators(operators, formFonts, redaction, page.PageNumber, result))
                    modified = true;
            }

            if (modified)
            {
                var newFormData = TextReplacer.RebuildContentStream(operators, formData);
                if (earlierMod != null) earlierMod.NewStreamData = newFormData;
                else result.Modifications.Add(new StreamModification
                {
                    PageNumber = page.PageNumber,
                    ContentStreamRef = xRef,
                    NewStreamData = newFormData,
                    ReplacementCount = 0,
                    OriginalStreamDict = stream.Dict
                });
                result.PagesModified.Add(page.PageNumber);
            }

            // Recurse into this XObject's own /Resources for nested XObjects
            if (ownResources != null)
            {
                // Nested XObjects come from the form's own resources, and the recursion shares the
                // same dedup set.
                var nestedXobjObj = doc.ResolveIfRef(ownResources.Get("XObject"));
                if (nestedXobjObj is PdfDict nestedXobjDict)
                    RedactXObjectsFromDict(doc, page, nestedXobjDict, pageRedactions, result, processedXObjects);
            }
        }
    }

    // ─── Form Field Value Redaction ───

    /// <summary>
    /// Handles redaction of interactive form field values (/AcroForm fields).
    /// These values live as /V entries on widget annotations and display via
    /// /AP /N appearance streams, so they are invisible to content
    /// stream rewriting. Three steps:
    ///   1) patch /V on matching fields,
    ///   2) remove the widget's /AP so the stale render disappears, and set
    ///      /NeedAppearances true on the AcroForm,
    ///   3) draw black boxes over the widget rect as belt and suspenders,
    ///      for viewers that ignore /NeedAppearances.
    /// </summary>
    private static void ProcessFormFieldRedactions(PdfDocument doc, List<PdfRedaction> redactions, RedactionResult result)
    {
        var formFields = FormFieldParser.Parse(doc);
        if (formFields.Count == 0) return;

        var modifiedObjNums = new HashSet<int>();
        var areaRedactions = new List<PdfRedaction>();
        var fieldPageMap = BuildFieldPageMap(doc);

        foreach (var field in formFields)
        {
            if (string.IsNullOrEmpty(field.CurrentValue)) continue;
            // Object number 0 means the field has no indirect object to replace, so it is left
            // alone.
            if (field.FieldRef.ObjNum == 0) continue;

            // Each redaction works on the value left by the ones before it, so every matching term
            // leaves /V.
            string currentValue = field.CurrentValue;
            PdfDict? clonedField = null;
            foreach (var redaction in redactions)
            {
                bool match = false;
                string newValue = currentValue;

                if (redaction.IsRegex)
                {
                    var options = System.Text.RegularExpressions.RegexOptions.None;
                    if (!redaction.CaseSensitive) options |= System.Text.RegularExpressions.RegexOptions.IgnoreCase;
                    try
                    {
                        var regex = new System.Text.RegularExpressions.Regex(redaction.Text, options);
                        if (regex.IsMatch(currentValue))
                        {
                            match = true;
                            newValue = regex.Replace(currentValue, redaction.ReplaceWith ?? string.Empty);
                        }
                    }
                    catch (ArgumentException)
                    {
                        // An invalid pattern is skipped here without a warning. The text pass adds
                        // the warning for the same pattern.
                        continue;
                    }
                }
                else
                {
                    var comparison = redaction.CaseSensitive
                        ? StringComparison.Ordinal
                        : StringComparison.OrdinalIgnoreCase;

                    if (currentValue.IndexOf(redaction.Text, comparison) >= 0)
                    {
                        match = true;
                        string replaceWith = redaction.ReplaceWith ?? string.Empty;
                        int start = 0;
                        var sb = new System.Text.StringBuilder();
                        var original = currentValue;
                        int idx;
                        // The search text is never empty here, because Redact only sends
                        // redactions with non-empty Text, so start always advances. Example:
                        // "a-b-a" with "a" replaced by "X" gives "X-b-X".
                        while ((idx = original.IndexOf(redaction.Text, start, comparison)) >= 0)
                        {
                            sb.Append(original, start, idx - start);
                            sb.Append(replaceWith);
                            start = idx + redaction.Text.Length;
                        }
                        sb.Append(original, start, original.Length - start);
                        newValue = sb.ToString();
                    }
                }

                if (!match) continue;
                currentValue = newValue;

                // A later match on a field already replaced only updates /V on the same clone.
                if (clonedField != null)
                {
                    clonedField.Set("V", PdfStr.CreateText(newValue));
                    result.RedactionsApplied++;
                    continue;
                }

                // 1) Patch /V on the field's merged dict.
                clonedField = CloneDict(field.FieldDict);
                // /V is written with PdfStr.CreateText, so values outside Latin-1 can still be
                // stored.
                clonedField.Set("V", PdfStr.CreateText(newValue));

                // 2) Strip the widget's /AP so viewers don't fall back to the
                //    stale (pre-redaction) rendering of the value.
                clonedField.Entries.Remove("AP");

                result.ObjectModifications.Add(new ObjectModification
                {
                    ObjNum = field.FieldRef.ObjNum,
                    GenNum = field.FieldRef.GenNum,
                    NewObject = clonedField
                });
                modifiedObjNums.Add(field.FieldRef.ObjNum);
                result.RedactionsApplied++;

                var rect = GetFieldRect(field.FieldDict, doc);
                if (rect != null)
                {
                    // On a miss TryGetValue leaves pageNum at 0, which the next line turns into
                    // page 1.
                    fieldPageMap.TryGetValue(field.FieldRef.ObjNum, out int pageNum);
                    // A field whose object is not found in any page's /Annots gets its box on page
                    // 1.
                    if (pageNum == 0) pageNum = 1;
                    areaRedactions.Add(new PdfRedaction { Area = rect, PageNumber = pageNum });
                }
            }
        }

        // Ensure NeedAppearances is true so viewers regenerate appearances from /V
        if (modifiedObjNums.Count > 0)
        {
            var acroFormRef = FormFieldParser.GetAcroFormRef(doc);
            var acroForm = FormFieldParser.GetAcroForm(doc);
            // The AcroForm is skipped when its object number was already replaced as a field, so
            // the same object never gets two ObjectModifications.
            if (acroForm != null && acroFormRef != null && !modifiedObjNums.Contains(acroFormRef.ObjNum))
            {
                var cloned = CloneDict(acroForm);
                // Asks viewers to rebuild field appearances from /V, since /AP was removed.
                cloned.Set("NeedAppearances", new PdfBool(true));
                result.ObjectModifications.Add(new ObjectModification
                {
                    ObjNum = acroFormRef.ObjNum,
                    GenNum = acroFormRef.GenNum,
                    NewObject = cloned
                });
            }
        }

        // Add area redactions for widget boxes so old values can't show in any viewer
        if (areaRedactions.Count > 0)
            ProcessAreaRedactions(doc, areaRedactions, result);
    }

    private static Dictionary<int, int> BuildFieldPageMap(PdfDocument doc)
    {
        var map = new Dictionary<int, int>();
        foreach (var page in doc.Pages)
        {
            var annotsObj = doc.ResolveIfRef(page.PageDict.Get("Annots"));
            if (annotsObj is not PdfArray annotsArr) continue;
            foreach (var item in annotsArr.Items)
            {
                // Only indirect annotation entries can be matched to a field's object number. If
                // an object appears on several pages, the last page wins.
                if (item is PdfRef r)
                    map[r.ObjNum] = page.PageNumber;
            }
        }
        return map;
    }

    private static PdfRect? GetFieldRect(PdfDict fieldDict, PdfDocument doc)
    {
        var rectObj = doc.ResolveIfRef(fieldDict.Get("Rect"));
        if (rectObj is PdfArray rectArr && rectArr.Count >= 4)
        {
            double x0 = GetArrayNumber(rectArr, 0);
            double y0 = GetArrayNumber(rectArr, 1);
            double x1 = GetArrayNumber(rectArr, 2);
            double y1 = GetArrayNumber(rectArr, 3);
            // /Rect holds two corners, which are turned into origin plus size. Example: [10 20 110
            // 50] gives (10, 20, 100, 30). Reversed corners give a negative width or height.
            return new PdfRect(x0, y0, x1 - x0, y1 - y0);
        }
        return null;
    }

    private static double GetArrayNumber(PdfArray arr, int index)
    {
        if (arr[index] is PdfInt i) return i.Value;
        if (arr[index] is PdfReal r) return r.Value;
        return 0;
    }

    /// <summary>
    /// Copies the top-level entries only. The values are the same objects that the original
    /// dictionary holds.
    /// </summary>
    private static PdfDict CloneDict(PdfDict original)
    {
        var clone = new PdfDict();
        foreach (var kvp in original.Entries)
            clone.Set(kvp.Key, kvp.Value);
        return clone;
    }

    /// <summary>
    /// Processes content stream operators, replacing matching text in Tj/TJ operands.
    /// Returns true if any text was modified.
    ///
    /// Text positioning is tracked in PAGE space (text → PDF space via Tm, then the
    /// current graphics state CTM), because matched black rectangles are appended at the
    /// end of the stream, where their coordinates are interpreted in page space.
    /// </summary>
    private static bool RedactTextInOperators(
        List<ContentOperator> operators,
        Dictionary<string, FontInfo> fonts,
        PdfRedaction redaction,
        int pageNumber,
        RedactionResult result)
    {
        bool modified = false;
        FontInfo? currentFont = null;
        // The size used for text shown before any Tf.
        double currentFontSize = 12;
        double currentTextX = 0;
        double currentTextY = 0;
        double textLineX = 0; // X at start of current line (for Td/T*)

        // TL (Set Text Leading) — vertical distance between consecutive lines
        double textLeading = 0;

        // Only the diagonal terms (a, d) of Tm and the CTM are tracked. Rotation or skew (b, c) is
        // not reflected in the box positions.
        double tmScaleX = 1, tmScaleY = 1;
        // CTM translation (cm operator values affect all text)
        double ctmTx = 0, ctmTy = 0;
        double ctmScaleX = 1, ctmScaleY = 1;

        // Graphics state stack for q/Q (CTM and text render mode)
        var stateStack = new Stack<(double ctmTx, double ctmTy, double ctmScaleX, double ctmScaleY, int textMode)>();
        // Tr mode (0..7). No black box is drawn for mode 3 (invisible) or 7 (clip-only).
        int currentTextMode = 0;

        // PdfRedaction fields cached out of the inner loop; the regex is compiled once per call.
        string redactText = redaction.Text;
        bool redactRegex = redaction.IsRegex;
        bool redactCaseSensitive = redaction.CaseSensitive;
        string? redactReplaceWith = redaction.ReplaceWith;
        System.Text.RegularExpressions.Regex? cachedRegex = null;
        if (redactRegex)
        {
            var opts = System.Text.RegularExpressions.RegexOptions.None;
            if (!redactCaseSensitive) opts |= System.Text.RegularExpressions.RegexOptions.IgnoreCase;
            try { cachedRegex = new System.Text.RegularExpressions.Regex(redactText, opts); }
            catch (ArgumentException)
            {
                result.Warnings.Add($"Page {pageNumber}: invalid regex pattern '{redactText}', skipped.");
                return false;
            }
        }
        System.StringComparison cachedComparison = redactCaseSensitive
            ? System.StringComparison.Ordinal
            : System.StringComparison.OrdinalIgnoreCase;

        // Black rectangles collected here and appended after all operators
        var rectOps = new List<ContentOperator>();

        for (int i = 0; i < operators.Count; i++)
        {
            var op = operators[i];

            // Track CTM via cm operator (6 operands: a b c d e f)
            if (op.Operator == "cm" && op.Operands.Count >= 6)
            {
                double a = GetOperandNumber(op.Operands[0], 1);
                double d = GetOperandNumber(op.Operands[3], 1);
                double e = GetOperandNumber(op.Operands[4], 0);
                double f = GetOperandNumber(op.Operands[5], 0);

                // CTM = cm_matrix * CTM (row-vector convention)
                double newTx = ctmScaleX * e + ctmTx;
                double newTy = ctmScaleY * f + ctmTy;
                ctmScaleX *= a;
                ctmScaleY *= d;
                ctmTx = newTx;
                ctmTy = newTy;
            }
            // Graphics state save/restore
            else if (op.Operator == "q")
            {
                stateStack.Push((ctmTx, ctmTy, ctmScaleX, ctmScaleY, currentTextMode));
            }
            else if (op.Operator == "Q")
            {
                if (stateStack.Count > 0)
                {
                    var saved = stateStack.Pop();
                    ctmTx = saved.ctmTx;
                    ctmTy = saved.ctmTy;
                    ctmScaleX = saved.ctmScaleX;
                    ctmScaleY = saved.ctmScaleY;
                    currentTextMode = saved.textMode;
                }
            }
            // Tr — Set Text Render Mode
            else if (op.Operator == "Tr" && op.Operands.Count >= 1)
            {
                // The cast truncates a fractional operand. Without a numeric operand the current
                // mode is kept.
                currentTextMode = (int)GetOperandNumber(op.Operands[0], currentTextMode);
            }
            // Tf - Set font
            else if (op.Operator == "Tf" && op.Operands.Count >= 1)
            {
                if (op.Operands[0] is PdfName fontName)
                    fonts.TryGetValue(fontName.Value, out currentFont);
                if (op.Operands.Count >= 2)
                    currentFontSize = GetOperandNumber(op.Operands[1], currentFontSize);
            }
            // Tm - Set text matrix (absolute positioning)
            else if (op.Operator == "Tm" && op.Operands.Count >= 6)
            {
                tmScaleX = GetOperandNumber(op.Operands[0], 1.0);
                // A zero scale is replaced by 1, so later Td, T* and width calculations, which
                // multiply by it, do not collapse to zero.
                if (tmScaleX == 0) tmScaleX = 1;
                tmScaleY = GetOperandNumber(op.Operands[3], 1.0);
                if (tmScaleY == 0) tmScaleY = 1;
                double e = GetOperandNumber(op.Operands[4], 0);
                double f = GetOperandNumber(op.Operands[5], 0);
                double pageX = e * ctmScaleX + ctmTx;
                double pageY = f * ctmScaleY + ctmTy;
                currentTextX = pageX;
                currentTextY = pageY;
                textLineX = pageX;
            }
            // Td/TD - Move text position (relative to the start of the current line)
            else if (op.Operator == "Td" || op.Operator == "TD")
            {
                if (op.Operands.Count >= 2)
                {
                    double tx = GetOperandNumber(op.Operands[0], 0);
                    double ty = GetOperandNumber(op.Operands[1], 0);
                    // TD also sets the leading to −ty, so a following T*, ' or " moves down by the
                    // same amount.
                    if (op.Operator == "TD") textLeading = -ty;
                    // Td offsets are in text space, so they are scaled by Tm and CTM before moving
                    // the page-space line start. Example: tx 10, tmScaleX 2, ctmScaleX 1 moves the
                    // line start 20 units.
                    textLineX += tx * tmScaleX * ctmScaleX;
                    currentTextY += ty * tmScaleY * ctmScaleY;
                    currentTextX = textLineX;
                }
            }
            // TL - Set text leading
            else if (op.Operator == "TL" && op.Operands.Count >= 1)
            {
                textLeading = GetOperandNumber(op.Operands[0], textLeading);
            }
            // T* - Move to start of next line
            else if (op.Operator == "T*")
            {
                currentTextY -= textLeading * tmScaleY * ctmScaleY;
                currentTextX = textLineX;
            }
            // BT - Begin text object; text line matrix starts at identity
            else if (op.Operator == "BT")
            {
                // A text object starts with an identity text matrix, so the text origin in page
                // space is just the CTM translation.
                currentTextX = ctmTx;
                currentTextY = ctmTy;
                textLineX = currentTextX;
                tmScaleX = 1;
                tmScaleY = 1;
            }
            // Tj - Show text
            else if (op.Operator == "Tj" || op.Operator == "'" || op.Operator == "\"")
            {
                // This continue also skips AdvanceTextPosition, so the position estimate is
                // unchanged for this operator.
                if (op.Operands.Count == 0) continue;

                // ' and " operators move to next line before showing text
                if (op.Operator == "'" || op.Operator == "\"")
                {
                    currentTextY -= textLeading * tmScaleY * ctmScaleY;
                    currentTextX = textLineX;
                }

                // The string is always the last operand. For " the first two operands are the word
                // and character spacing.
                var strOperand = op.Operands[op.Operands.Count - 1] as PdfStr;
                if (strOperand == null) continue;

                string decoded = FontDecoder.Decode(currentFont, strOperand);
                var matchRanges = FindMatches(decoded, redactText, redactRegex,
                                              redactCaseSensitive, cachedRegex, cachedComparison);

                if (matchRanges.Count > 0)
                {
                    // Estimate text position (approximate: use current text matrix position)
                    double estimatedStartX = currentTextX;
                    double estimatedStartY = currentTextY;

                    // Calculate total text width and emit black boxes for matched portions
                    double verticalScale = Math.Abs(ctmScaleY * tmScaleY);
                    double textHeight = currentFontSize * verticalScale; // actual rendered height in PDF units
                    // The height is zero only when the font size is zero, so this fallback leaves
                    // it at the font size.
                    if (textHeight <= 0) textHeight = currentFontSize; // fallback for safety

                    // No box is drawn for modes 3 (invisible) and 7 (clip-only), since nothing is
                    // painted there. The text is still replaced and counted.
                    bool renderInvisible = currentTextMode == 3 || currentTextMode == 7;
                    bool shouldDrawBox = redaction.DrawBox && !renderInvisible;
                    foreach (var (mStart, mLen) in matchRanges)
                    {
                        if (shouldDrawBox)
                        {
                            double mStartX = EstimateStringWidth(currentFont, strOperand, decoded,
                                0, mStart, currentFontSize, tmScaleX, ctmScaleX);
                            double matchWidth = EstimateStringWidth(currentFont, strOperand, decoded,
                                mStart, mLen, currentFontSize, tmScaleX, ctmScaleX);
                            double rectX = estimatedStartX + mStartX;
                            // The box starts 0.2 × height below the baseline and is 1.2 × height
                            // tall, to take in descenders. Example: height 10 gives y − 2 and a
                            // height of 12.
                            double rectY = estimatedStartY - textHeight * 0.2;
                            double rectW = matchWidth;
                            double rectH = textHeight * 1.2;
                            AddRectangleOps(rectOps, rectX, rectY, rectW, rectH);
                        }
                        result.RedactionsApplied++;
                    }

                    // True when the summed match lengths reach the decoded length. The string is
                    // then replaced in one operand; otherwise it is split.
                    if (IsFullyCovered(decoded, matchRanges))
                    {
                        // Entire text string matched - replace with original width preserved
                        int originalWidth = FontDecoder.CalculateTextWidth(currentFont, strOperand);
                        string replacement = BuildRedactedText(decoded, matchRanges, redactReplaceWith);
                        var newOperand = FontDecoder.Encode(currentFont, replacement, strOperand.IsHex);
                        op.Operands[op.Operands.Count - 1] = newOperand;
                        op.Modified = true;
                        modified = true;

                        // Correct text position by the width difference between the
                        // original and the replacement, so following text stays in place.
                        int newWidth = FontDecoder.CalculateTextWidth(currentFont, newOperand);
                        if (originalWidth >= 0 && newWidth >= 0 && originalWidth != newWidth)
                        {
                            // A TJ adjustment advances by the width difference in thousandths of
                            // text space. It is inserted at i + 1, so the next iteration moves the
                            // position estimate with it.
                            operators.Insert(i + 1, new ContentOperator
                            {
                                Operator = "TJ",
                                Operands = new List<PdfObj> { new PdfArray(new List<PdfObj> { new PdfReal(newWidth - originalWidth) }) },
                                Modified = true
                            });
                        }
                    }
                    else
                    {
                        // Partial match — split Tj at every matched char range,
                        // replacing each chunk independently.
                        var splitOps = SplitTjAtMatches(currentFont, strOperand, decoded, matchRanges, redactReplaceWith, currentFontSize);
                        // ' and " stay in front with an empty string, so the move to the next
                        // line and the " spacing still happen before the split ops.
                        if (op.Operator != "Tj")
                        {
                            op.Operands[op.Operands.Count - 1] = new PdfStr("", strOperand.IsHex);
                            op.Modified = true;
                            splitOps.Insert(0, op);
                        }
                        operators.RemoveAt(i);
                        for (int s = 0; s < splitOps.Count; s++)
                            operators.Insert(i + s, splitOps[s]);
                        // Moves past the inserted operators so they are not scanned again.
                        // Together with the loop's i++, the next iteration starts at the operator
                        // that followed the original Tj. Example: 3 split ops at index i gives i
                        // += 2, so the loop resumes at i + 3.
                        i += splitOps.Count - 1;
                        modified = true;
                    }
                }

                // Update text position estimate
                AdvanceTextPosition(currentFont, strOperand, currentFontSize, tmScaleX, ctmScaleX, ref currentTextX);
            }
            // TJ - Show text with positioning
            else if (op.Operator == "TJ" && op.Operands.Count >= 1)
            {
                var arrOperand = op.Operands[op.Operands.Count - 1] as PdfArray;
                if (arrOperand == null) continue;

                string decoded = FontDecoder.ExtractTextFromTJ(currentFont, arrOperand);
                var matchRanges = FindMatches(decoded, redactText, redactRegex,
                                              redactCaseSensitive, cachedRegex, cachedComparison);

                if (matchRanges.Count > 0)
                {
                    double estimatedStartX = currentTextX;
                    double estimatedStartY = currentTextY;

                    // Calculate total text width and emit black boxes for matched portions
                    double verticalScale = Math.Abs(ctmScaleY * tmScaleY);
                    double textHeight = currentFontSize * verticalScale;
                    if (textHeight <= 0) textHeight = currentFontSize;

                    bool renderInvisible = currentTextMode == 3 || currentTextMode == 7;
                    bool shouldDrawBox = redaction.DrawBox && !renderInvisible;
                    foreach (var (mStart, mLen) in matchRanges)
                    {
                        if (shouldDrawBox)
                        {
                            double mStartX = EstimateDecodedStringWidth(currentFont, decoded,
                                0, mStart, currentFontSize, tmScaleX, ctmScaleX);
                            double matchWidth = EstimateDecodedStringWidth(currentFont, decoded,
                                mStart, mLen, currentFontSize, tmScaleX, ctmScaleX);
                            double rectX = estimatedStartX + mStartX;
                            double rectY = estimatedStartY - textHeight * 0.2;
                            double rectW = matchWidth;
                            double rectH = textHeight * 1.2;
                            AddRectangleOps(rectOps, rectX, rectY, rectW, rectH);
                        }
                        result.RedactionsApplied++;
                    }

                    if (IsFullyCovered(decoded, matchRanges))
                    {
                        int originalWidth = FontDecoder.CalculateTJWidth(currentFont, arrOperand);
                        string replacement = BuildRedactedText(decoded, matchRanges, redactReplaceWith);
                        var newArr = FontDecoder.RebuildTJArray(currentFont, arrOperand, replacement, false);
                        op.Operands[op.Operands.Count - 1] = newArr;
                        op.Modified = true;
                        modified = true;
                        int newWidth = FontDecoder.CalculateTJWidth(currentFont, newArr);
                        if (originalWidth >= 0 && newWidth >= 0 && originalWidth != newWidth)
                        {
                            operators.Insert(i + 1, new ContentOperator
                            {
                                Operator = "TJ",
                                Operands = new List<PdfObj> { new PdfArray(new List<PdfObj> { new PdfReal(newWidth - originalWidth) }) },
                                Modified = true
                            });
                        }
                    }
                    else
                    {
                        // The TJ strings are joined into one string for splitting. The numeric
                        // spacing entries of the array are not carried into the resulting Tj
                        // operators.
                        var splitOps = SplitTjAtMatches(currentFont, strOperandFromTJ(currentFont, arrOperand), decoded, matchRanges, redactReplaceWith, currentFontSize);
                        operators.RemoveAt(i);
                        for (int s = 0; s < splitOps.Count; s++)
                            operators.Insert(i + s, splitOps[s]);
                        i += splitOps.Count - 1;
                        modified = true;
                    }
                }

                // Update text position estimate
                AdvanceTextPositionTJ(currentFont, arrOperand, currentFontSize, tmScaleX, ctmScaleX, ref currentTextX);
            }
        }

        // Append redaction rectangles after all operators of the stream
        if (rectOps.Count > 0)
            operators.AddRange(rectOps);

        return modified;
    }

    /// <summary>
    /// Estimates the rendered width of the decoded char range [charStart, charStart+charCount).
    /// When the font has width data, the encoded bytes belonging to that range are located
    /// through the code/byte map and their glyph widths are summed; otherwise the
    /// decoded-text estimate is used.
    /// </summary>
    private static double EstimateStringWidth(FontInfo? font, PdfStr str, string decodedText,
        int charStart, int charCount, double fontSize, double tmScaleX, double ctmScaleX)
    {
        if (font != null && font.HasWidthData && charCount > 0)
        {
            // Preferred path: walk the actual encoding to find the byte range corresponding
            // to decoded chars [charStart, charStart+charCount), then sum widths for those
            // exact bytes. This handles 2-char ToUnicode mappings and 2-byte codes.
            var allBytes = str.GetBytes();
            var codeByteMap = BuildCodeByteMap(font, allBytes, decodedText);
            if (codeByteMap != null)
            {
                int decodeEnd = charStart + charCount;
                int totalWidth = 0;
                foreach (var (byteStart, bytesRead, decodedIdx, decodedLen) in codeByteMap)
                {
                    // Codes that decode to no characters add no width and do not advance the char
                    // range.
                    if (decodedLen == 0) continue;            // skip codes that decode to nothing
                    if (decodedIdx >= decodeEnd) break;        // past the region we care about
                    if (decodedIdx + decodedLen <= charStart) continue; // before charStart
                    // In a two-byte font, codes are read big-endian. A lone trailing byte is read
                    // as a one-byte code.
                    int code = font.IsTwoByte && byteStart + 1 < allBytes.Length
                        ? (allBytes[byteStart] << 8) | allBytes[byteStart + 1]
                        : allBytes[byteStart];
                    totalWidth += font.GlyphWidths.TryGetValue(code, out int w) ? w : font.DefaultWidth;
                }
                // Example: 1500 width units, font size 10 and a combined scale of 1 give 15 page
                // units.
                return totalWidth * fontSize * Math.Abs(tmScaleX * ctmScaleX) / 1000.0;
            }
        }

        // Fallback: byte map unavailable. Estimate from the decoded text.
        return EstimateDecodedStringWidth(font, decodedText, charStart, charCount,
            fontSize, tmScaleX, ctmScaleX);
    }

    /// <summary>
    /// Width estimate from decoded chars. Maps each char back to its code through the
    /// reverse ToUnicode table and sums glyph widths; without width data it assumes
    /// half an em per char.
    /// </summary>
    private static double EstimateDecodedStringWidth(FontInfo? font, string text,
        int charStart, int charCount, double fontSize, double tmScaleX, double ctmScaleX)
    {
        double scaleX = Math.Abs(tmScaleX * ctmScaleX);
        if (font != null && font.HasWidthData && charCount > 0)
        {
            int totalWidth = 0;
            for (int c = charStart; c < charStart + charCount && c < text.Length; c++)
            {
                char ch = text[c];
                int code = ch;
                // The reverse ToUnicode table turns the char back into its code. Without an entry,
                // the char value itself is used as the code.
                if (font.ToUnicodeReverse.TryGetValue(ch, out int cid)) code = cid;
                totalWidth += font.GlyphWidths.TryGetValue(code, out int w) ? w : font.DefaultWidth;
            }
            return totalWidth * fontSize * scaleX / 1000.0;
        }
        // Without width data, each char is taken as half an em. Example: 4 chars at size 10 and
        // scale 1 give 20 units.
        return charCount * fontSize * scaleX * 0.5; // rough estimate of glyph advance per char
    }

    /// <summary>
    /// Advances the text position estimate after showing a Tj string.
    /// Uses font width data when available, falls back to ~0.5 em per character.
    /// </summary>
    private static void AdvanceTextPosition(FontInfo? font, PdfStr str,
        double fontSize, double tmScaleX, double ctmScaleX, ref double currentX)
    {
        int width = FontDecoder.CalculateTextWidth(font, str);
        if (width >= 0)
        {
            currentX += width * fontSize * Math.Abs(tmScaleX * ctmScaleX) / 1000.0;
        }
        else
        {
            // Fallback: estimate ~500 units per glyph (2 bytes = 1 glyph for Identity-H)
            var bytes = str.GetBytes();
            // Two bytes count as one glyph in two-byte fonts. Example: 6 bytes give 3 glyphs.
            int glyphCount = font != null && font.IsTwoByte ? bytes.Length / 2 : bytes.Length;
            currentX += glyphCount * fontSize * Math.Abs(tmScaleX * ctmScaleX) * 0.5;
        }
    }

    /// <summary>
    /// Advances the text position estimate after showing a TJ array.
    /// </summary>
    private static void AdvanceTextPositionTJ(FontInfo? font, PdfArray arr,
        double fontSize, double tmScaleX, double ctmScaleX, ref double currentX)
    {
        int width = FontDecoder.CalculateTJWidth(font, arr);
        if (width >= 0)
        {
            currentX += width * fontSize * Math.Abs(tmScaleX * ctmScaleX) / 1000.0;
        }
        else
        {
            // Fallback: estimate from decoded text length
            string decoded = FontDecoder.ExtractTextFromTJ(font, arr);
            currentX += decoded.Length * fontSize * Math.Abs(tmScaleX * ctmScaleX) * 0.5;
        }
    }

    // ─── Area/Coordinate Redaction (add black rectangles) ───

    private static void ProcessAreaRedactions(PdfDocument doc, List<PdfRedaction> areaRedactions, RedactionResult result)
    {
        // Group by page
        var byPage = new Dictionary<int, List<PdfRedaction>>();
        foreach (var r in areaRedactions)
        {
            // An area with no PageNumber is added to every page's list.
            if (r.PageNumber == null)
            {
                // Apply to all pages
                foreach (var page in doc.Pages)
                {
                    if (!byPage.TryGetValue(page.PageNumber, out var list))
                    {
                        list = new List<PdfRedaction>();
                        byPage[page.PageNumber] = list;
                    }
                    list.Add(r);
                }
            }
            else
            {
                int pageNum = r.PageNumber.Value;
                if (!byPage.TryGetValue(pageNum, out var list))
                {
                    list = new List<PdfRedaction>();
                    byPage[pageNum] = list;
                }
                list.Add(r);
            }
        }

        foreach (var page in doc.Pages)
        {
            if (!byPage.TryGetValue(page.PageNumber, out var rects))
                continue;

            // Check if we already modified this page's content stream
            StreamModification? existingMod = null;
            // Takes the first modification of this page's own content; a Form XObject's (which has
            // OriginalStreamDict) is skipped, as its stream is drawn in form space. Boxes are
            // appended to that modification's data instead of to a freshly read stream, so earlier
            // text edits are kept.
            foreach (var mod in result.Modifications)
            {
                if (mod.PageNumber == page.PageNumber && mod.OriginalStreamDict == null)
                {
                    existingMod = mod;
                    break;
                }
            }

            byte[] contentData;
            if (existingMod != null)
            {
                // Builds on the rewritten bytes, not the original stream, so replacements made in
                // ProcessTextRedactions survive.
                contentData = existingMod.NewStreamData;
            }
            else
            {
                try { contentData = doc.GetPageContentStreamData(page); }
                catch (NotSupportedException ex)
                {
                    result.Warnings.Add($"Page {page.PageNumber}: unsupported content stream filter, skipped ({ex.Message}).");
                    continue;
                }
            }

            // Generate black rectangle fill operators to append
            var rectOps = new List<ContentOperator>();
            foreach (var redaction in rects)
            {
                var area = redaction.Area!;
                AddRectangleOps(rectOps, area.X, area.Y, area.Width, area.Height);
                result.RedactionsApplied++;
            }

            // Append rect ops to content stream
            var enc = System.Text.Encoding.GetEncoding("iso-8859-1");
            var appendBytes = new List<byte>();
            foreach (var op in rectOps)
            {
                var sb = new System.Text.StringBuilder();
                foreach (var opObj in op.Operands)
                {
                    sb.Append(opObj.ToPdfString());
                    sb.Append(' ');
                }
                sb.Append(op.Operator);
                sb.Append('\n');
                var bytes = enc.GetBytes(sb.ToString());
                appendBytes.AddRange(bytes);
            }

            // The rectangle operators are placed after the existing stream bytes, so they paint
            // over everything already drawn.
            var newData = new byte[contentData.Length + appendBytes.Count];
            Array.Copy(contentData, 0, newData, 0, contentData.Length);
            for (int bi = 0; bi < appendBytes.Count; bi++)
                newData[contentData.Length + bi] = appendBytes[bi];

            if (existingMod != null)
            {
                existingMod.NewStreamData = newData;
            }
            else
            {
                var contentRef = doc.GetPageContentStreamRef(page);
                if (contentRef != null)
                {
                    result.Modifications.Add(new StreamModification
                    {
                        PageNumber = page.PageNumber,
                        ContentStreamRef = contentRef,
                        NewStreamData = newData,
                        ReplacementCount = 0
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
                        ReplacementCount = 0
                    });
                }
            }

            result.PagesModified.Add(page.PageNumber);
        }
    }

    /// <summary>
    /// The q/Q pair keeps the black fill colour from leaking into later drawing.
    /// </summary>
    private static void AddRectangleOps(List<ContentOperator> ops, double x, double y, double width, double height)
    {
        // Save graphics state
        ops.Add(new ContentOperator { Operator = "q", Operands = new List<PdfObj>(), Modified = true });
        // Set fill color to black
        ops.Add(new ContentOperator
        {
            Operator = "rg",
            Operands = new List<PdfObj> { new PdfReal(0), new PdfReal(0), new PdfReal(0) },
            Modified = true
        });
        // Rectangle
        ops.Add(new ContentOperator
        {
            Operator = "re",
            Operands = new List<PdfObj> {
                new PdfReal(Math.Round(x, 2)), new PdfReal(Math.Round(y, 2)),
                new PdfReal(Math.Round(width, 2)), new PdfReal(Math.Round(height, 2))
            },
            Modified = true
        });
        // Fill
        ops.Add(new ContentOperator { Operator = "f", Operands = new List<PdfObj>(), Modified = true });
        // Restore graphics state
        ops.Add(new ContentOperator { Operator = "Q", Operands = new List<PdfObj>(), Modified = true });
    }

    // ─── Matching Logic ───

    /// <summary>
    /// Finds all occurrences of the search pattern in the text.
    /// Returns list of (startIndex, length) pairs.
    /// </summary>
    private static List<(int start, int length)> FindMatches(
        string text, string search, bool useRegex, bool caseSensitive,
        System.Text.RegularExpressions.Regex? regex,
        StringComparison comparison)
    {
        var ranges = new List<(int, int)>();
        // An empty search returns no matches, which also stops the IndexOf loop below from
        // spinning on a zero-length match.
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(search)) return ranges;

        if (useRegex && regex != null)
        {
            var matches = regex.Matches(text);
            for (int mi = 0; mi < matches.Count; mi++)
            {
                var match = matches[mi];
                // Zero-length regex matches are dropped, since there is nothing to cover or
                // replace.
                if (match.Length > 0) ranges.Add((match.Index, match.Length));
            }
        }
        else
        {
            int searchStart = 0;
            while (searchStart < text.Length)
            {
                int idx = text.IndexOf(search, searchStart, comparison);
                if (idx < 0) break;
                ranges.Add((idx, search.Length));
                // Matches do not overlap. Example: "aaa" searched for "aa" gives one match, at 0.
                searchStart = idx + search.Length;
            }
        }

        return ranges;
    }

    /// <summary>
    /// Builds a new text string with redacted portions replaced.
    /// </summary>
    private static string BuildRedactedText(string original, List<(int start, int length)> matches, string? replaceWith)
    {
        if (matches.Count == 0) return original;

        var sb = new System.Text.StringBuilder();
        int lastEnd = 0;

        foreach (var (start, length) in matches)
        {
            // Append text before this match
            if (start > lastEnd)
                sb.Append(original, lastEnd, start - lastEnd);

            // null and "" differ. An empty string removes the matched chars, while null keeps
            // their count as spaces.
            if (replaceWith != null)
            {
                // Replace with custom text
                sb.Append(replaceWith);
            }
            else
            {
                // Replace with spaces to preserve layout
                sb.Append(' ', length);
            }

            lastEnd = start + length;
        }

        // Append remaining text after last match
        if (lastEnd < original.Length)
            sb.Append(original, lastEnd, original.Length - lastEnd);

        return sb.ToString();
    }

    private static double GetOperandNumber(PdfObj obj, double defaultValue)
    {
        if (obj is PdfInt i) return i.Value;
        if (obj is PdfReal r) return r.Value;
        return defaultValue;
    }

    /// <summary>
    /// True when the matched ranges cover every character of the decoded string,
    /// i.e. nothing would be left to display (the text is redacted outright).
    /// </summary>
    private static bool IsFullyCovered(string text, List<(int start, int length)> matches)
    {
        // An empty string counts as fully covered, so it takes the single-operand replacement
        // path.
        if (text.Length == 0) return true;
        int totalMatched = 0;
        foreach (var (_, length) in matches) totalMatched += length;
        return totalMatched >= text.Length;
    }

    /// <summary>
    /// Splits a Tj string at every matched character range, replacing the matched
    /// chars with `replaceWith` — or with a plain advance when no replacement is given.
    /// Unmatched prefixes and suffixes are kept byte-exact as their own Tj operators,
    /// using the code/byte map to translate decoded char ranges into byte ranges.
    /// </summary>
    private static List<ContentOperator> SplitTjAtMatches(FontInfo? font, PdfStr strOperand,
        string decodedText, List<(int start, int length)> matches, string? replaceWith, double currentFontSize)
    {
        var result = new List<ContentOperator>();
        var allBytes = strOperand.GetBytes();
        int bytesPerChar = font != null && font.IsTwoByte ? 2 : 1;

        // Build byte-precise map; fall back to redacting the whole string
        // if the map can't be built.
        var codeByteMap = BuildCodeByteMap(font, allBytes, decodedText);

        if (codeByteMap == null || codeByteMap.Count == 0)
        {
            // Without a usable map, the whole string is treated as one redacted segment and no
            // unmatched text is kept.
            EmitRedactedSegment(result, font, allBytes, 0, allBytes.Length,
                bytesPerChar, replaceWith, strOperand.IsHex, currentFontSize);
            return result;
        }

        // Sort matches by start char offset ascending.
        var sortedMatches = new List<(int start, int length)>(matches);
        // Sorted by start so the byte cursor below only moves forward.
        sortedMatches.Sort((a, b) => a.start.CompareTo(b.start));

        int emittedBytesEnd = 0;

        foreach (var (mStartChar, mLenChar) in sortedMatches)
        {
            int decodedEnd = mStartChar + mLenChar;

            // Find byte range [firstByte..lastByteExclusive) whose decoded chars
            // overlap the match. lastByteExclusive is the end byte of the last
            // overlapping code (multi-byte codes span multiple bytes).
            int firstByte = -1, lastByteExclusive = -1;
            foreach (var (byteStart, bytesRead, decodedIdx, decodedLen) in codeByteMap)
            {
                if (decodedLen == 0) continue;
                if (decodedIdx >= decodedEnd) break;
                if (decodedIdx + decodedLen <= mStartChar) continue;
                if (firstByte < 0) firstByte = byteStart;
                lastByteExclusive = byteStart + bytesRead;
            }

            if (firstByte < 0) continue;            // no code overlaps the match
            // Overlapping matches are clamped so no byte is emitted twice.
            if (firstByte < emittedBytesEnd) firstByte = emittedBytesEnd;
            // Keeps the segment length at zero or more after clamping.
            if (lastByteExclusive < firstByte) lastByteExclusive = firstByte;

            // Unmatched prefix as its own Tj (buffer-exact).
            if (firstByte > emittedBytesEnd)
            {
                var prefixOp = ExtractPdfStrSubstring(allBytes, emittedBytesEnd,
                    firstByte - emittedBytesEnd, strOperand.IsHex);
                result.Add(new ContentOperator
                {
                    Operator = "Tj",
                    Operands = new List<PdfObj> { prefixOp },
                    Modified = true
                });
            }

            EmitRedactedSegment(result, font, allBytes, firstByte,
                lastByteExclusive - firstByte, bytesPerChar,
                replaceWith, strOperand.IsHex, currentFontSize);
            emittedBytesEnd = lastByteExclusive;
        }

        // Remaining unmatched suffix as its own Tj.
        if (emittedBytesEnd < allBytes.Length)
        {
            var suffixOp = ExtractPdfStrSubstring(allBytes, emittedBytesEnd,
                allBytes.Length - emittedBytesEnd, strOperand.IsHex);
            result.Add(new ContentOperator
            {
                Operator = "Tj",
                Operands = new List<PdfObj> { suffixOp },
                Modified = true
            });
        }

        return result;
    }

    /// <summary>
    /// Emits the redacted form of the given byte range: with replacement text, a Tj
    /// showing it followed by a TJ adjustment for the width difference to the original range;
    /// without replacement text, only a TJ adjustment advancing by the original range's width.
    /// </summary>
    private static void EmitRedactedSegment(List<ContentOperator> result, FontInfo? font,
        byte[] allBytes, int byteStart, int byteLen, int bytesPerCode,
        string? replaceWith, bool isHex, double currentFontSize)
    {
        if (replaceWith != null)
        {
            // Emit the replacement text as a new Tj and correct for the width difference.
            var newOperand = FontDecoder.Encode(font, replaceWith, isHex);
            result.Add(new ContentOperator
            {
                Operator = "Tj",
                Operands = new List<PdfObj> { newOperand },
                Modified = true
            });

            // The width is taken from the original bytes, so the TJ adjustment makes the replacement take up
            // the same advance.
            int originalWidth = CalculateByteRangeWidth(font, allBytes, byteStart, byteLen, bytesPerCode);
            int newWidth = FontDecoder.CalculateTextWidth(font, newOperand);
            if (originalWidth >= 0 && newWidth >= 0 && originalWidth != newWidth)
            {
                result.Add(new ContentOperator
                {
                    Operator = "TJ",
                    Operands = new List<PdfObj> { new PdfArray(new List<PdfObj> { new PdfReal(newWidth - originalWidth) }) },
                    Modified = true
                });
            }
        }
        else
        {
            // Full removal: emit a TJ adjustment in place of the dropped text.
            int originalWidth = CalculateByteRangeWidth(font, allBytes, byteStart, byteLen, bytesPerCode);
            // A width of zero, or −1 when there is no width data, emits nothing. Following text
            // then moves left into the removed space.
            if (originalWidth > 0)
            {
                result.Add(new ContentOperator
                {
                    Operator = "TJ",
                    Operands = new List<PdfObj> { new PdfArray(new List<PdfObj> { new PdfReal(-originalWidth) }) },
                    Modified = true
                });
            }
        }
    }

    /// <summary>
    /// Builds a byte-to-code map for precise byte-range extraction: one entry per
    /// encoded code in the source bytes. Each entry has:
    /// -  byteStart:        absolute byte offset into the bytes
    /// -  bytesRead:        1 for single-byte fonts, 2 for two-byte fonts
    ///                      (3 when an odd trailing byte is folded into the last code)
    /// -  decodedCharIndex: start char offset in the decoded string
    /// -  decodedCharLength: number of chars this code decodes to (ToUnicode length,
    ///                      1 for unmapped codes)
    /// Returns null if the decoded char count doesn't match the decoded text, or if a
    /// two-byte string holds a single byte only.
    /// </summary>
    private static List<(int byteStart, int bytesRead, int decodedCharIndex, int decodedCharLength)>?
        BuildCodeByteMap(FontInfo? font, byte[] bytes, string decodedText)
    {
        var map = new List<(int byteStart, int bytesRead, int decodedCharIndex, int decodedCharLength)>();
        int decodedCharIdx = 0;

        if (font != null && font.IsTwoByte)
        {
            // Codes are read as big-endian byte pairs.
            for (int k = 0; k + 1 < bytes.Length; k += 2)
            {
                int code = (bytes[k] << 8) | bytes[k + 1];
                int len = 1; // Unmapped — counts as one char
                if (font.HasToUnicode && font.ToUnicodeForward.TryGetValue(code, out string? cp))
                    len = cp.Length;
                map.Add((k, 2, decodedCharIdx, len));
                decodedCharIdx += len;
            }
            // Odd trailing byte: extend the last code (if any) by 1
            if (bytes.Length % 2 == 1)
            {
                // A two-byte string holding a single byte has no code to extend, so no map is
                // returned.
                if (map.Count == 0) return null;
                var last = map[map.Count - 1];
                // An odd trailing byte is folded into the last code, so all bytes stay covered by
                // the map.
                map[map.Count - 1] = (last.byteStart, last.bytesRead + 1, last.decodedCharIndex, last.decodedCharLength);
            }
        }
        else
        {
            for (int k = 0; k < bytes.Length; k++)
            {
                int code = bytes[k];
                int len = 1;
                if (font != null && font.HasToUnicode && font.ToUnicodeForward.TryGetValue(code, out string? cp))
                    len = cp.Length;
                map.Add((k, 1, decodedCharIdx, len));
                decodedCharIdx += len;
            }
        }

        // The map is returned only if its char count equals the decoded text length. Otherwise
        // char offsets could point at the wrong bytes.
        return decodedCharIdx == decodedText.Length ? map : null;
    }

    /// <summary>
    /// Constructs a new PdfStr from a byte range of the source operand. Hex sources
    /// are re-encoded as hex; literal sources stay literal.
    /// </summary>
    private static PdfStr ExtractPdfStrSubstring(byte[] allBytes, int byteStart, int byteLen, bool isHex)
    {
        if (isHex)
        {
            var sb = new System.Text.StringBuilder(byteLen * 2);
            for (int k = byteStart; k < byteStart + byteLen && k < allBytes.Length; k++)
                sb.Append(allBytes[k].ToString("X2"));
            return new PdfStr(sb.ToString(), isHex: true);
        }
        else
        {
            var sb = new System.Text.StringBuilder(byteLen);
            for (int k = byteStart; k < byteStart + byteLen && k < allBytes.Length; k++)
                sb.Append((char)allBytes[k]);
            return new PdfStr(sb.ToString(), isHex: false);
        }
    }

    /// <summary>
    /// Sums glyph widths for a byte range in steps of `bytesPerChar` (1 for simple
    /// fonts, 2 for CID/Identity-H). Returns -1 if the font has no width data,
    /// so callers can skip the TJ adjustment.
    /// </summary>
    private static int CalculateByteRangeWidth(FontInfo? font, byte[] allBytes,
        int byteStart, int byteLen, int bytesPerChar)
    {
        if (font == null || !font.HasWidthData) return -1;
        int totalWidth = 0;
        for (int k = byteStart; k < byteStart + byteLen && k < allBytes.Length; k += bytesPerChar)
        {
            // In two-byte mode, a lone last byte is read as a one-byte code.
            int code = bytesPerChar == 2 && k + 1 < allBytes.Length
                ? (allBytes[k] << 8) | allBytes[k + 1]
                : allBytes[k];
            totalWidth += font.GlyphWidths.TryGetValue(code, out int w) ? w : font.DefaultWidth;
        }
        return totalWidth;
    }

    /// <summary>
    /// Concatenates the raw bytes of every PdfStr within a TJ array into one PdfStr,
    /// hex-encoded if any element was hex.
    /// </summary>
    private static PdfStr strOperandFromTJ(FontInfo? font, PdfArray arr)
    {
        var joinedBytes = new System.Collections.Generic.List<byte>();
        bool isHex = false;
        foreach (var item in arr.Items)
        {
            if (item is PdfStr s)
            {
                var opBytes = s.GetBytes();
                joinedBytes.AddRange(opBytes);
                if (s.IsHex) isHex = true;
            }
        }
        // If any element is hex, the whole joined string is hex, so no byte has to be written as a
        // literal.
        if (isHex)
        {
            var sb = new System.Text.StringBuilder(joinedBytes.Count * 2);
            foreach (var b in joinedBytes) sb.Append(b.ToString("X2"));
            return new PdfStr(sb.ToString(), isHex: true);
        }
        else
        {
            var sb = new System.Text.StringBuilder(joinedBytes.Count);
            foreach (var b in joinedBytes) sb.Append((char)b);
            return new PdfStr(sb.ToString(), isHex: false);
        }
    }
}
