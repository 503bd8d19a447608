/*
 * Rewrites the placement matrices of images that are being replaced, so each replacement is drawn
 * at a size that suits its own pixel dimensions. For each page, AdjustContentStreams first walks
 * the Form XObjects reachable from the page resources and then the page's own content. For each
 * stream it maps resource names to object numbers and parses the operators. AdjustOperators then
 * rewrites the nearest enclosing cm before every Do of an image listed in the scaling table.
 * Nothing is written back to the document; each changed stream becomes a StreamModification in the
 * returned list, with forms listed before the page that reached them.
 */
using System;
using System.Collections.Generic;

namespace Seltevan.PdfEditor.Engine;
internal static class ImageScalingEngine
{
    /// <summary>
    /// AdjustFormsIn stops only when depth exceeds this value, so nesting levels 0 through 8 are
    /// processed.
    /// </summary>
    private const int MaxFormDepth = 8;
    /// <summary>
    /// Returns one modification per changed stream. A page is skipped if its content throws
    /// NotSupportedException, is empty, or has no Do whose cm was changed.
    /// </summary>
    public static List<StreamModification> AdjustContentStreams(
        PdfDocument doc,
        ImageScaleMode scaleMode,
        Dictionary<int, ImageScalingInfo> scalingInfoByObjNum)
    {
        List<StreamModification> modifications = new List<StreamModification>();
        // Shared across all pages, so a form drawn on several pages is rewritten once and is
        // tagged with the number of the first page that reached it.
        HashSet<int> formsDone = new HashSet<int>();
        foreach (PdfPage page in doc.Pages)
        {
            // Runs whether or not the page itself names a relevant image, because an image may be
            // drawn only from inside a form.
            AdjustFormXObjects(doc, page, scaleMode, scalingInfoByObjNum, modifications, formsDone, 0);
            Dictionary<string, int> xobjMap = BuildXObjectMap(doc, page);
            if (xobjMap.Count == 0)
            {
                continue;
            }
            // Cheap pre-check that avoids parsing content when no resource name on the page points
            // at an image being scaled.
            bool hasRelevantImages = false;
            foreach (KeyValuePair<string, int> kvp in xobjMap)
            {
                if (scalingInfoByObjNum.ContainsKey(kvp.Value))
                {
                    hasRelevantImages = true;
                    break;
                }
            }
            if (!hasRelevantImages)
            {
                continue;
            }
            byte[] contentBytes;
            try
            {
                contentBytes = doc.GetPageContentStreamData(page);
            }
            catch (NotSupportedException)
            {
                continue;
            }
            if (contentBytes.Length == 0)
            {
                continue;
            }
            List<ContentOperator> operators = ContentStreamParser.Parse(contentBytes);
            bool dirty = AdjustOperators(operators, xobjMap, scaleMode, scalingInfoByObjNum);
            if (!dirty)
            {
                continue;
            }
            byte[] newContent = TextReplacer.RebuildContentStream(operators, contentBytes);
            // When no content stream reference is returned, the modification carries the page
            // dictionary and its reference instead.
            PdfRef? contentRef = doc.GetPageContentStreamRef(page);
            if (contentRef != null)
            {
                modifications.Add(new StreamModification
                {
                    PageNumber = page.PageNumber,
                    ContentStreamRef = contentRef,
                    NewStreamData = newContent
                });
            }
            else
            {
                modifications.Add(new StreamModification
                {
                    PageNumber = page.PageNumber,
                    PageDictRef = page.PageRef,
                    OriginalPageDict = page.PageDict,
                    NewStreamData = newContent
                });
            }
        }
        return modifications;
    }
    /// <summary>
    /// Starts the form walk from the page's inherited Resources at depth 0. A Resources value that
    /// is not a dictionary becomes null, and AdjustFormsIn then returns at once.
    /// </summary>
    private static void AdjustFormXObjects(
        PdfDocument doc,
        PdfPage page,
        ImageScaleMode scaleMode,
        Dictionary<int, ImageScalingInfo> scalingInfoByObjNum,
        List<StreamModification> modifications,
        HashSet<int> formsDone,
        int depth)
    {
        PdfObj? resourcesObj = doc.GetInheritedAttribute(page.PageDict, "Resources");
        PdfDict? resources = resourcesObj as PdfDict;
        AdjustFormsIn(doc, page, resources, scaleMode, scalingInfoByObjNum, modifications, formsDone, depth);
    }
    /// <summary>
    /// For each indirectly referenced Form XObject in the resources, rewrites the form's own stream
    /// if it draws a relevant image, then recurses into the form's resources at depth + 1.
    /// </summary>
    private static void AdjustFormsIn(
        PdfDocument doc,
        PdfPage page,
        PdfDict? resources,
        ImageScaleMode scaleMode,
        Dictionary<int, ImageScalingInfo> scalingInfoByObjNum,
        List<StreamModification> modifications,
        HashSet<int> formsDone,
        int depth)
    {
        if (resources == null || depth > MaxFormDepth)
        {
            return;
        }
        PdfObj? xobjDictObj = doc.ResolveIfRef(resources.Get("XObject"));
        if (xobjDictObj is not PdfDict xobjDict)
        {
            return;
        }
        foreach (KeyValuePair<string, PdfObj> entry in xobjDict.Entries)
        {
            if (entry.Value is not PdfRef formRef)
            {
                continue;
            }
            if (doc.ResolveObject(formRef) is not PdfStream formStream)
            {
                continue;
            }
            if (formStream.Dict.GetName("Subtype") != "Form")
            {
                continue;
            }
            // Add returns false for a form already seen. Because the form is marked before the
            // recursion, a form that refers back to itself or to an ancestor is not entered twice.
            if (!formsDone.Add(formRef.ObjNum))
            {
                continue;
            }
            PdfObj? formResObj = doc.ResolveIfRef(formStream.Dict.Get("Resources"));
            PdfDict? formResources = formResObj as PdfDict;
            // Only the form's own Resources are used to resolve names inside it; the page's
            // resources are not consulted.
            Dictionary<string, int> formXObjMap = new Dictionary<string, int>();
            if (formResources != null)
            {
                PdfObj? formXObjObj = doc.ResolveIfRef(formResources.Get("XObject"));
                if (formXObjObj is PdfDict formXObjDict)
                {
                    foreach (KeyValuePair<string, PdfObj> kvp in formXObjDict.Entries)
                    {
                        if (kvp.Value is PdfRef imgRef)
                        {
                            formXObjMap[kvp.Key] = imgRef.ObjNum;
                        }
                    }
                }
            }
            bool hasRelevantImages = false;
            foreach (int objNum in formXObjMap.Values)
            {
                if (scalingInfoByObjNum.ContainsKey(objNum))
                {
                    hasRelevantImages = true;
                    break;
                }
            }
            if (hasRelevantImages)
            {
                byte[] formBytes;
                try
                {
                    formBytes = formStream.GetDecodedData();
                }
                catch (NotSupportedException)
                {
                    // A form that cannot be decoded is left unchanged, but the recursion below
                    // still visits its nested forms.
                    formBytes = Array.Empty<byte>();
                }
                if (formBytes.Length > 0)
                {
                    List<ContentOperator> formOps = ContentStreamParser.Parse(formBytes);
                    bool dirty = AdjustOperators(formOps, formXObjMap, scaleMode, scalingInfoByObjNum);
                    if (dirty)
                    {
                        byte[] newFormBytes = TextReplacer.RebuildContentStream(formOps, formBytes);
                        modifications.Add(new StreamModification
                        {
                            PageNumber = page.PageNumber,
                            ContentStreamRef = formRef,
                            NewStreamData = newFormBytes,
                            OriginalStreamDict = formStream.Dict
                        });
                    }
                }
            }
            // Recurses even when this form drew nothing relevant, since a nested form still might.
            AdjustFormsIn(doc, page, formResources, scaleMode, scalingInfoByObjNum, modifications, formsDone, depth + 1);
        }
    }
    /// <summary>
    /// Maps each resource name to an object number for indirect XObject entries only. Returns an
    /// empty map when Resources or its XObject entry is not a dictionary.
    /// </summary>
    private static Dictionary<string, int> BuildXObjectMap(
        PdfDocument doc,
        PdfPage page)
    {
        Dictionary<string, int> map = new Dictionary<string, int>();
        PdfObj? resourcesObj = doc.GetInheritedAttribute(page.PageDict, "Resources");
        if (resourcesObj is not PdfDict resourcesDict)
        {
            return map;
        }
        PdfObj? xobjDictObj = doc.ResolveIfRef(resourcesDict.Get("XObject"));
        if (xobjDictObj is not PdfDict xobjDict)
        {
            return map;
        }
        foreach (KeyValuePair<string, PdfObj> entry in xobjDict.Entries)
        {
            if (entry.Value is PdfRef r)
            {
                map[entry.Key] = r.ObjNum;
            }
        }
        return map;
    }

    /// <summary>
    /// Changes the operator list in place and returns true if any cm was changed. Only a Do whose
    /// name operand maps to an object in the scaling table is acted on.
    /// </summary>
    private static bool AdjustOperators(
        List<ContentOperator> operators,
        Dictionary<string, int> nameToObjNum,
        ImageScaleMode scaleMode,
        Dictionary<int, ImageScalingInfo> scalingInfoByObjNum)
    {
        bool anyModified = false;
        for (int i = 0; i < operators.Count; i++)
        {
            ContentOperator currentOp = operators[i];
            if (currentOp.Operator != "Do" || currentOp.Operands.Count < 1)
            {
                continue;
            }
            if (currentOp.Operands[0] is not PdfName nameOp)
            {
                continue;
            }
            string xobjName = nameOp.Value;
            if (!nameToObjNum.TryGetValue(xobjName, out int objNum))
            {
                continue;
            }
            if (!scalingInfoByObjNum.TryGetValue(objNum, out ImageScalingInfo? scaleInfo))
            {
                continue;
            }
            int cmIndex = FindNearestCm(operators, i);
            // A cm already rewritten for an earlier Do in this scope is not rewritten again, since
            // that would compound the scale and offsets.
            if (cmIndex < 0 || operators[cmIndex].Modified)
            {
                continue;
            }
            ContentOperator prevOp = operators[cmIndex];
            if (prevOp.Operands.Count < 6)
            {
                continue;
            }
            // Any operand that is not PdfInt or PdfReal reads as 0.
            double ma = GetNumericValue(prevOp.Operands[0]);
            double mb = GetNumericValue(prevOp.Operands[1]);
            double mc = GetNumericValue(prevOp.Operands[2]);
            double md = GetNumericValue(prevOp.Operands[3]);
            double me = GetNumericValue(prevOp.Operands[4]);
            double mf = GetNumericValue(prevOp.Operands[5]);
            // The matrix has no rotation or skew when b and c are both under 0.001. In that case
            // only a and d carry the width and height.
            bool isRectilinear = Math.Abs(mb) < 0.001 && Math.Abs(mc) < 0.001;
            // Scales the drawn size by the ratio of replacement pixels to original pixels, keeping
            // the origin at e, f. Example: cm 200 0 0 100 50 50 with an 400x200 original and an
            // 800x200 replacement gives xScale 0.5 and yScale 0.5, so the result is cm 400 0 0 100
            // 50 50.
            if (scaleMode == ImageScaleMode.KeepReplacementSize)
            {
                if (scaleInfo.OriginalPixelWidth <= 0 || scaleInfo.OriginalPixelHeight <= 0)
                {
                    continue;
                }
                if (isRectilinear)
                {
                    double origDisplayW = ma;
                    double origDisplayH = md;
                    double xScale = origDisplayW / scaleInfo.OriginalPixelWidth;
                    double yScale = origDisplayH / scaleInfo.OriginalPixelHeight;
                    double repDisplayW = scaleInfo.ReplacementPixelWidth * xScale;
                    double repDisplayH = scaleInfo.ReplacementPixelHeight * yScale;
                    prevOp.Operands[0] = MakeNumeric(repDisplayW);
                    prevOp.Operands[3] = MakeNumeric(repDisplayH);
                    prevOp.Modified = true;
                    anyModified = true;
                }
                else
                {
                    // These lengths are used only to reject a degenerate matrix. Each axis column
                    // is then multiplied by its pixel ratio, so any rotation is kept.
                    double origWidth = Math.Sqrt(ma * ma + mb * mb);
                    double origHeight = Math.Sqrt(mc * mc + md * md);
                    if (origWidth <= 0 || origHeight <= 0)
                    {
                        continue;
                    }
                    double xRatio = (double)scaleInfo.ReplacementPixelWidth / scaleInfo.OriginalPixelWidth;
                    double yRatio = (double)scaleInfo.ReplacementPixelHeight / scaleInfo.OriginalPixelHeight;
                    prevOp.Operands[0] = MakeNumeric(ma * xRatio);
                    prevOp.Operands[1] = MakeNumeric(mb * xRatio);
                    prevOp.Operands[2] = MakeNumeric(mc * yRatio);
                    prevOp.Operands[3] = MakeNumeric(md * yRatio);
                    prevOp.Modified = true;
                    anyModified = true;
                }
            }
            else if (scaleMode == ImageScaleMode.ScaleToFit)
            {
                // Fits the replacement inside the original placement box at its own aspect ratio,
                // letterboxed and centred. Example: cm 200 0 0 100 10 20 with a 300x300
                // replacement gives an aspect of 1, which is less than the box aspect of 2. So
                // drawH is 100, drawW is 100, offsetX is 50, and the result is cm 100 0 0 100 60
                // 20.
                if (scaleInfo.ReplacementPixelWidth <= 0 || scaleInfo.ReplacementPixelHeight <= 0)
                {
                    continue;
                }
                double replacementAspect = (double)scaleInfo.ReplacementPixelWidth / scaleInfo.ReplacementPixelHeight;
                if (isRectilinear)
                {
                    double boxW = Math.Abs(ma);
                    double boxH = Math.Abs(md);
                    if (boxW <= 0 || boxH <= 0)
                    {
                        continue;
                    }
                    double boxAspect = boxW / boxH;
                    double drawW, drawH;
                    if (replacementAspect > boxAspect)
                    {
                        drawW = boxW;
                        drawH = boxW / replacementAspect;
                    }
                    else
                    {
                        drawH = boxH;
                        drawW = boxH * replacementAspect;
                    }
                    // The signs keep any mirroring. The centring offset is applied in the axis
                    // direction, so a flipped box (negative a or d) is still centred within its
                    // own extent.
                    double signX = ma >= 0 ? 1.0 : -1.0;
                    double signY = md >= 0 ? 1.0 : -1.0;
                    prevOp.Operands[0] = MakeNumeric(drawW * signX);
                    prevOp.Operands[3] = MakeNumeric(drawH * signY);
                    double tx = me;
                    double ty = mf;
                    double offsetX = (boxW - drawW) / 2.0;
                    double offsetY = (boxH - drawH) / 2.0;
                    double newTx = tx + offsetX * signX;
                    double newTy = ty + offsetY * signY;
                    prevOp.Operands[4] = MakeNumeric(newTx);
                    prevOp.Operands[5] = MakeNumeric(newTy);
                    prevOp.Modified = true;
                    anyModified = true;
                }
                else
                {
                    // The same fit is done along the image's axis vectors. (a, b) is the x axis
                    // with length colLen and (c, d) is the y axis with length rowLen. The centring
                    // offsets are added to e, f along the unit vector of each axis.
                    double colLen = Math.Sqrt(ma * ma + mb * mb);
                    double rowLen = Math.Sqrt(mc * mc + md * md);
                    if (colLen <= 0 || rowLen <= 0)
                    {
                        continue;
                    }
                    double boxAspect = colLen / rowLen;
                    double drawColLen, drawRowLen;
                    if (replacementAspect > boxAspect)
                    {
                        drawColLen = colLen;
                        drawRowLen = colLen / replacementAspect;
                    }
                    else
                    {
                        drawRowLen = rowLen;
                        drawColLen = rowLen * replacementAspect;
                    }
                    double colScale = drawColLen / colLen;
                    double rowScale = drawRowLen / rowLen;
                    double newMa = ma * colScale;
                    double newMb = mb * colScale;
                    double newMc = mc * rowScale;
                    double newMd = md * rowScale;
                    double offsetCol = (colLen - drawColLen) / 2.0;
                    double offsetRow = (rowLen - drawRowLen) / 2.0;
                    double newMe = me + offsetCol * (ma / colLen) + offsetRow * (mc / rowLen);
                    double newMf = mf + offsetCol * (mb / colLen) + offsetRow * (md / rowLen);
                    prevOp.Operands[0] = MakeNumeric(newMa);
                    prevOp.Operands[1] = MakeNumeric(newMb);
                    prevOp.Operands[2] = MakeNumeric(newMc);
                    prevOp.Operands[3] = MakeNumeric(newMd);
                    prevOp.Operands[4] = MakeNumeric(newMe);
                    prevOp.Operands[5] = MakeNumeric(newMf);
                    prevOp.Modified = true;
                    anyModified = true;
                }
            }
        }
        return anyModified;
    }

    /// <summary>
    /// Scans backwards from the Do for a cm in the same graphics state scope. qqDepth counts Q
    /// operators, so a cm inside a q…Q block that closed before the Do is skipped. Reaching an
    /// unmatched q returns -1, because anything before it lies outside the scope. Example: for "q A
    /// cm q B cm Q /Im Do Q", the scan passes Q (depth 1), skips B, reaches q (depth 0), and
    /// returns A.
    /// </summary>
    private static int FindNearestCm(
        List<ContentOperator> operators,
        int doIndex)
    {
        int qqDepth = 0;
        for (int j = doIndex - 1; j >= 0; j--)
        {
            string op = operators[j].Operator;
            if (op == "Q")
            {
                qqDepth++;
            }
            else if (op == "q")
            {
                if (qqDepth == 0)
                {
                    return -1;
                }
                qqDepth--;
            }
            else if (op == "cm" && qqDepth == 0)
            {
                return j;
            }
        }
        return -1;
    }
    private static double GetNumericValue(PdfObj obj)
    {
        if (obj is PdfInt i)
        {
            return i.Value;
        }
        if (obj is PdfReal r)
        {
            return r.Value;
        }
        return 0;
    }
    /// <summary>
    /// A value within 0.0001 of its truncation toward zero becomes a PdfInt; anything else is
    /// rounded to 4 decimals. Example: 100.00003 becomes PdfInt 100, and 12.345678 becomes PdfReal
    /// 12.3457.
    /// </summary>
    private static PdfObj MakeNumeric(double value)
    {
        long rounded = (long)value;
        if (Math.Abs(value - rounded) < 0.0001)
        {
            return new PdfInt(rounded);
        }
        return new PdfReal(Math.Round(value, 4));
    }
}
