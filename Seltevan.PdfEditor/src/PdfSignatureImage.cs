using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Seltevan.PdfEditor.Engine;
using Seltevan.PdfEditor.Licensing;

namespace Seltevan.PdfEditor
{
    /// <summary>
    /// Options controlling how a signature image is fitted inside the target widget rectangle.
    /// </summary>
    public class PdfSignatureImageOptions
    {
        /// <summary>
        /// Fully qualified name of the signature field to fill (case-insensitive).
        /// When null, the first unsigned signature field (in AcroForm order) is filled.
        /// </summary>
        public string FieldName { get; set; }

        /// <summary>How the image scales inside the field rectangle.</summary>
        public PdfSignatureScaleMode ScaleMode { get; set; }

        /// <summary>Horizontal alignment of the image inside the field rectangle.</summary>
        public PdfSignatureHorizontalAlignment HorizontalAlignment { get; set; }

        /// <summary>Vertical alignment of the image inside the field rectangle.</summary>
        public PdfSignatureVerticalAlignment VerticalAlignment { get; set; }

        /// <summary>Inset, in points, between the edges of the field rectangle and the drawable area (default 1).</summary>
        public double Padding { get; set; } = 1d;

        /// <summary>
        /// When true, after the signature appearance is added the document is flattened so the
        /// image becomes part of the page content rather than a live form field. Default false
        /// because flattening modifies page content, which invalidates any pre-existing digital
        /// signature.
        /// </summary>
        public bool FlattenAfterFill { get; set; }
    }

    /// <summary>Result of a fill or field-listing operation.</summary>
    public class PdfSignatureImageResult
    {
        /// <summary>Number of signature fields whose appearance was filled by this operation.</summary>
        public int FieldsFilled { get; set; }

        /// <summary>Fully qualified names of the filled signature fields.</summary>
        public List<string> FilledFieldNames { get; set; } = new List<string>();

        /// <summary>Non-fatal diagnostics (e.g. second signature field ignored, NeedAppearances in effect).</summary>
        public List<string> Warnings { get; set; } = new List<string>();
    }

    /// <summary>
    /// A signature field discovered in a document, for building a signature-picker UI.
    /// </summary>
    public class PdfSignatureFieldInfo
    {
        /// <summary>Fully qualified field name (dotted, e.g. "form1.sig1[0]").</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>Page the widget lives on (-1 if unknown).</summary>
        public int PageNumber { get; set; } = -1;

        /// <summary>Widget rectangle in default user space (left-bottom page coordinates).</summary>
        public PdfSignatureRectangle Rect { get; set; }

        /// <summary>True when /V exists – the field is already digitally signed.</summary>
        public bool IsSigned { get; set; }

        /// <summary>True when the field carries the ReadOnly flag (Ff bit 1). <see cref="PdfSignatureImage.Fill"/> still writes the appearance; this is informational.</summary>
        public bool IsReadOnly { get; set; }

        /// <summary>Number of widget annotations with a valid rectangle (0 when none was found).</summary>
        public int WidgetCount { get; set; }
    }

    /// <summary>
    /// "Imzalama ekranı" (signature picker): place an existing hand-signature image into a
    /// signature field of an existing PDF without digitally signing it.
    ///
    /// The appended revision contains: the image XObject (+ /SMask when the image has alpha),
    /// a Form XObject appearance stream (AP /N) fitted to each widget rectangle, and the
    /// updated widget annotation dictionaries. Fields that are already digitally signed are
    /// never overwritten.
    /// </summary>
    public static class PdfSignatureImage
    {
        #region Enumerate

        /// <summary>Lists every signature field in the file, without modifying it.</summary>
        public static List<PdfSignatureFieldInfo> GetSignatureFields(string path)
        {
            EnsureReady();
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException("path");
            // The whole file is read into memory; parsing works on a byte array.
            return GetSignatureFieldsCore(File.ReadAllBytes(path));
        }

        /// <summary>Lists every signature field in the stream, without modifying it.</summary>
        public static List<PdfSignatureFieldInfo> GetSignatureFields(Stream stream)
        {
            EnsureReady();
            if (stream == null) throw new ArgumentNullException("stream");
            byte[] data;
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                data = ms.ToArray();
            }
            return GetSignatureFieldsCore(data);
        }

        /// <summary>Lists every signature field in the byte array, without modifying it.</summary>
        public static List<PdfSignatureFieldInfo> GetSignatureFields(byte[] data)
        {
            EnsureReady();
            if (data == null) throw new ArgumentNullException("data");
            return GetSignatureFieldsCore(data);
        }

        /// <summary>Asynchronous <see cref="GetSignatureFields(string)"/>.</summary>
        public static Task<List<PdfSignatureFieldInfo>> GetSignatureFieldsAsync(string path, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token only stops the work if it fires before the task starts; the read itself
            // does not observe it.
            return Task.Run(() => GetSignatureFields(path), cancellationToken);
        }
        #endregion

        #region Fill

        /// <summary>Fills a signature field with the image and saves the result to a new file path.</summary>
        public static PdfSignatureImageResult Fill(string inputPath, string outputPath, byte[] imageBytes, PdfSignatureImageOptions options = null)
        {
            EnsureReady();
            if (string.IsNullOrEmpty(inputPath)) throw new ArgumentNullException("inputPath");
            if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException("outputPath");
            if (imageBytes == null) throw new ArgumentNullException("imageBytes");

            byte[] output;
            var result = FillCore(File.ReadAllBytes(inputPath), imageBytes, options, out output);
            File.WriteAllBytes(outputPath, output);
            return result;
        }

        /// <summary>Fills a signature field with the image, reading from and writing to streams.</summary>
        public static PdfSignatureImageResult Fill(Stream input, Stream output, byte[] imageBytes, PdfSignatureImageOptions options = null)
        {
            EnsureReady();
            if (input == null) throw new ArgumentNullException("input");
            if (output == null) throw new ArgumentNullException("output");
            if (imageBytes == null) throw new ArgumentNullException("imageBytes");

            byte[] data, outputData;
            using (var ms = new MemoryStream())
            {
                input.CopyTo(ms);
                data = ms.ToArray();
            }
            var result = FillCore(data, imageBytes, options, out outputData);
            output.Write(outputData, 0, outputData.Length);
            return result;
        }

        /// <summary>Fills a signature field with the image and returns the result as a byte array.</summary>
        public static byte[] Fill(byte[] inputData, byte[] imageBytes, PdfSignatureImageOptions options = null)
        {
            EnsureReady();
            if (inputData == null) throw new ArgumentNullException("inputData");
            if (imageBytes == null) throw new ArgumentNullException("imageBytes");

            byte[] output;
            FillCore(inputData, imageBytes, options, out output);
            return output;
        }

        /// <summary>Asynchronous <see cref="Fill(string,string,byte[],PdfSignatureImageOptions)"/>.</summary>
        public static Task<PdfSignatureImageResult> FillAsync(string inputPath, string outputPath, byte[] imageBytes, PdfSignatureImageOptions options = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Run(() => Fill(inputPath, outputPath, imageBytes, options), cancellationToken);
        }

        /// <summary>Asynchronous byte-array overload of <see cref="Fill(byte[],byte[],PdfSignatureImageOptions)"/>.</summary>
        public static Task<byte[]> FillAsync(byte[] inputData, byte[] imageBytes, PdfSignatureImageOptions options = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Run(() => Fill(inputData, imageBytes, options), cancellationToken);
        }
        #endregion

        #region Core

        private static List<PdfSignatureFieldInfo> GetSignatureFieldsCore(byte[] data)
        {
            var doc = PdfDocument.Load(data);
            // Checked before the page limit so encrypted files fail with a clear message rather
            // than a limit error.
            if (doc.IsEncrypted) throw new NotSupportedException("Encrypted PDF files are not supported. Remove the password protection and try again.");
            LicenseGuard.EnforcePageLimit(doc.PageCount);

            var result = new List<PdfSignatureFieldInfo>();
            var widgetPages = DuplicateWidgetDetector.BuildWidgetPageMap(doc);

            foreach (var field in FormFieldParser.Parse(doc))
            {
                if (field.FieldType != "Sig") continue;

                var info = new PdfSignatureFieldInfo
                {
                    Name = field.FullName,
                    PageNumber = -1,
                    IsSigned = field.FieldDict.Get("V") != null,
                    IsReadOnly = field.IsReadOnly,
                    WidgetCount = 0
                };

                // Widget rectangle: the field dict itself may be a merged field+widget.
                var rectArr = doc.ResolveIfRef(field.FieldDict.Get("Rect")) as PdfArray;
                // Fewer than four entries cannot describe a box, so such a /Rect is treated as
                // absent and the kids are checked.
                if (rectArr != null && rectArr.Count >= 4)
                {
                    info.WidgetCount = 1;
                    info.Rect = ToRectangle(rectArr);
                    // The page map is keyed by object number; a widget missing from it keeps
                    // PageNumber -1.
                    int pn; if (widgetPages.TryGetValue(field.FieldRef.ObjNum, out pn)) info.PageNumber = pn;
                }
                else
                {
                    var kids = doc.ResolveIfRef(field.FieldDict.Get("Kids")) as PdfArray;
                    if (kids != null)
                    {
                        foreach (var kidObj in kids.Items)
                        {
                            var kidDict = doc.ResolveIfRef(kidObj) as PdfDict; if (kidDict == null) continue;
                            var r = doc.ResolveIfRef(kidDict.Get("Rect")) as PdfArray; if (r == null || r.Count < 4) continue;
                            info.WidgetCount++;
                            // Only the first valid kid supplies the rectangle and page, while
                            // every valid kid is counted.
                            if (info.Rect == null)
                            {
                                info.Rect = ToRectangle(r);
                                var kr = kidObj as PdfRef; int pn;
                                if (kr != null && widgetPages.TryGetValue(kr.ObjNum, out pn)) info.PageNumber = pn;
                            }
                        }
                    }
                }
                result.Add(info);
            }
            return result;
        }

        private static PdfSignatureImageResult FillCore(byte[] data, byte[] imageBytes, PdfSignatureImageOptions options, out byte[] outputData)
        {
            options = options ?? new PdfSignatureImageOptions();

            var doc = PdfDocument.Load(data);
            if (doc.IsEncrypted) throw new NotSupportedException("Encrypted PDF files are not supported. Remove the password protection and try again.");
            LicenseGuard.EnforcePageLimit(doc.PageCount);

            var result = new PdfSignatureImageResult();

            // ---- Select the signature field ----
            var sigFields = new List<FormFieldInfo>();
            foreach (var f in FormFieldParser.Parse(doc))
                if (f.FieldType == "Sig") sigFields.Add(f);

            if (sigFields.Count == 0)
            {
                throw new InvalidOperationException("The document contains no signature fields (/FT /Sig). Add a signature field first, or use PdfStamper/PdfWatermark to place content at a fixed position.");
            }

            FormFieldInfo target = null;
            if (!string.IsNullOrEmpty(options.FieldName))
            {
                foreach (var f in sigFields)
                {
                    if (string.Equals(f.FullName, options.FieldName, StringComparison.OrdinalIgnoreCase)) { target = f; break; }
                }
                if (target == null)
                {
                    // Distinguish "not found" from "found but not a signature field".
                    foreach (var f in FormFieldParser.Parse(doc))
                        if (string.Equals(f.FullName, options.FieldName, StringComparison.OrdinalIgnoreCase))
                            throw new ArgumentException("Field '" + options.FieldName + "' is not a signature field (type: " + f.FieldType + ").");
                    throw new ArgumentException("Signature field '" + options.FieldName + "' was not found in the document.");
                }
                // A field with /V already carries a signature value; replacing its widget would
                // change bytes that signature may cover.
                if (target.FieldDict.Get("V") != null)
                    throw new InvalidOperationException("Signature field '" + target.FullName + "' is already digitally signed. Overwriting its appearance would invalidate the signature.");
            }
            else
            {
                foreach (var f in sigFields)
                {
                    // With no name given, the first unsigned field in parser order is chosen and
                    // every other signature field is listed in a warning.
                    if (f.FieldDict.Get("V") == null) { target = f; break; }
                }
                if (target == null)
                    throw new InvalidOperationException("All signature fields in the document are already digitally signed. Overwriting a signed field's appearance would invalidate its signature.");

                var otherNames = new List<string>();
                foreach (var f in sigFields) { if (!ReferenceEquals(f, target)) otherNames.Add(f.FullName); }
                if (otherNames.Count > 0)
                    result.Warnings.Add("Multiple signature fields found; filled '" + target.FullName + "'. Not filled: " + string.Join(", ", otherNames.ToArray()) + ". Use FieldName to target a specific field.");
            }

            // Object number 0 cannot be the target of a replacement, so the widget could not be
            // rewritten.
            if (target.FieldRef.ObjNum == 0)
                throw new InvalidOperationException("Signature field '" + target.FullName + "' has no valid object reference and cannot be modified.");
            if (target.IsReadOnly)
                result.Warnings.Add("Field '" + target.FullName + "' is read-only; the appearance was set anyway.");

            // ---- Build image XObjects ----
            var image = ImageXObjectBuilder.Build(imageBytes);

            // New objects take numbers above the highest in the cross-reference table, so they
            // cannot collide with existing objects.
            int maxObjNum = 0;
            foreach (var e in doc.XrefTable) { if (e.Key > maxObjNum) maxObjNum = e.Key; }
            int next = maxObjNum + 1;

            var modifications = new List<ObjectModification>();
            if (image.SMask != null)
            {
                // The soft mask gets its number first so the image dictionary can reference it
                // before the image object is added.
                int smaskObj = next++;
                modifications.Add(new ObjectModification { ObjNum = smaskObj, GenNum = 0, NewObject = image.SMask });
                image.Image.Dict.Set("SMask", new PdfRef(smaskObj, 0));
            }
            int imgObj = next++;
            modifications.Add(new ObjectModification { ObjNum = imgObj, GenNum = 0, NewObject = image.Image });

            // ---- Widget rectangle(s) ----
            int filled = 0;
            // A /Rect on the field itself means a merged field and widget, and that dictionary is
            // the one replaced; /Kids are then not visited.
            var rectArr = doc.ResolveIfRef(target.FieldDict.Get("Rect")) as PdfArray;
            if (rectArr != null && rectArr.Count >= 4)
            {
                var ap = BuildImageAppearance(rectArr, imgObj, image.PixelWidth, image.PixelHeight, options);
                if (ap == null)
                {
                    result.Warnings.Add("Field '" + target.FullName + "' has a degenerate rectangle; skipped.");
                }
                else
                {
                    int apObj = next++;
                    modifications.Add(new ObjectModification { ObjNum = apObj, GenNum = 0, NewObject = ap });
                    // The clone is written under the original object number, so the incremental
                    // revision replaces the widget while the parsed document stays untouched.
                    var widget = CloneDict(target.FieldDict);
                    ApplyWidgetAppearance(widget, apObj);
                    modifications.Add(new ObjectModification { ObjNum = target.FieldRef.ObjNum, GenNum = target.FieldRef.GenNum, NewObject = widget });
                    filled++;
                }
            }
            else
            {
                var kidsObj = doc.ResolveIfRef(target.FieldDict.Get("Kids"));
                var seenWidgets = new HashSet<int>();
                var kidsArr = kidsObj as PdfArray;
                if (kidsArr != null)
                {
                    foreach (var kidObj in kidsArr.Items)
                    {
                        var kidRef = kidObj as PdfRef;
                        // An inline widget has no object number to replace in an incremental
                        // update, so it cannot be changed.
                        if (kidRef == null)
                        {
                            result.Warnings.Add("Field '" + target.FullName + "' has an inline widget annotation that cannot be modified; skipped.");
                            continue;
                        }
                        // Guards against the same widget reference appearing twice in /Kids, which
                        // would create two replacements for one object.
                        if (seenWidgets.Contains(kidRef.ObjNum)) continue;
                        var kidDict = doc.ResolveObject(kidRef) as PdfDict;
                        if (kidDict == null) continue;
                        var rect = doc.ResolveIfRef(kidDict.Get("Rect")) as PdfArray;
                        if (rect == null || rect.Count < 4) continue;
                        var ap = BuildImageAppearance(rect, imgObj, image.PixelWidth, image.PixelHeight, options);
                        // A degenerate kid rectangle or empty image is skipped silently, unlike
                        // the merged-widget case which adds a warning.
                        if (ap == null) continue;
                        int apObj = next++;
                        modifications.Add(new ObjectModification { ObjNum = apObj, GenNum = 0, NewObject = ap });
                        var widget = CloneDict(kidDict);
                        ApplyWidgetAppearance(widget, apObj);
                        modifications.Add(new ObjectModification { ObjNum = kidRef.ObjNum, GenNum = kidRef.GenNum, NewObject = widget });
                        seenWidgets.Add(kidRef.ObjNum);
                        filled++;
                    }
                }

                if (filled == 0)
                    result.Warnings.Add("Field '" + target.FullName + "' has no widget annotation with a valid rectangle; nothing was filled.");
            }

            // With nothing filled, the input bytes are returned as-is, with no revision appended
            // and FieldsFilled left at 0.
            if (filled == 0)
            {
                outputData = data; // unchanged
                return result;
            }

            // NeedAppearances lets viewers regenerate field appearances; report that conflict in the result.
            var acroForm = FormFieldParser.GetAcroForm(doc);
            if (acroForm != null)
            {
                var needAppearances = acroForm.Get("NeedAppearances") as PdfBool;
                if (needAppearances != null && needAppearances.Value)
                    result.Warnings.Add("The document's AcroForm has /NeedAppearances true; some viewers may regenerate field appearances and hide the signature image.");
            }

            outputData = PdfRewriter.WriteIncrementalWithObjectMods(doc, new List<StreamModification>(), modifications);
            // Always 1 here because exactly one field is targeted, even when several of its
            // widgets received appearances.
            result.FieldsFilled = 1;
            result.FilledFieldNames.Add(target.FullName);

            // Flattening runs on the already-written revision, so the flattened output contains
            // the new appearance.
            if (options.FlattenAfterFill)
            {
                outputData = PdfFormFiller.Flatten(outputData);
                result.Warnings.Add("FlattenAfterFill removed all interactive form fields; the signature image is now part of the page content.");
            }
            return result;
        }

        private static void ApplyWidgetAppearance(PdfDict widgetDict, int apObjNum)
        {
            var apDict = new PdfDict();
            apDict.Set("N", new PdfRef(apObjNum, 0));
            widgetDict.Set("AP", apDict);

            // Print flag on, Hidden flag off.
            long f = widgetDict.GetInt("F") ?? 0L;
            // Bit value 4 is Print and 2 is Hidden; for example F=2 becomes 4 and F=6 becomes 4,
            // so the image shows on screen and prints.
            f = (f | 4L) & ~2L;
            // The cast keeps only the low 32 bits, which holds every flag value defined for
            // annotations.
            widgetDict.Set("F", new PdfInt((int)f));
        }

        private static PdfStream BuildImageAppearance(PdfArray rectArray, int imgObjNum, int pixelWidth, int pixelHeight, PdfSignatureImageOptions options)
        {
            double ax = GetNumber(rectArray[0]), ay = GetNumber(rectArray[1]), bx = GetNumber(rectArray[2]), by = GetNumber(rectArray[3]);
            double width = Math.Abs(bx - ax), height = Math.Abs(by - ay);
            if (width <= 0 || height <= 0) return null;
            if (pixelWidth <= 0 || pixelHeight <= 0) return null;

            double padding = options.Padding;
            if (padding < 0) padding = 0;
            // Padding that would leave no drawable area is dropped, e.g. padding 10 on a
            // 15-point-high field becomes 0 instead of a negative inner height.
            if (padding * 2 >= width || padding * 2 >= height) padding = 0;

            double innerW = width - 2 * padding, innerH = height - 2 * padding;

            // ---- Paint size ----
            double paintW, paintH;
            // Any mode other than Stretch falls through to aspect-preserving fit, so unknown enum
            // values behave like fit.
            if (options.ScaleMode == PdfSignatureScaleMode.Stretch)
            {
                paintW = innerW;
                paintH = innerH;
            }
            else
            {
                // Fit keeps the aspect ratio: a 400x100 image in a 198x48 inner box gives scale
                // min(0.495, 0.48) = 0.48, painting 192x48.
                double scale = Math.Min(innerW / pixelWidth, innerH / pixelHeight);
                paintW = pixelWidth * scale;
                paintH = pixelHeight * scale;
            }

            // ---- Paint offset inside the widget's own coordinate space ----
            double hx;
            switch (options.HorizontalAlignment)
            {
                case PdfSignatureHorizontalAlignment.Left: hx = padding; break;
                case PdfSignatureHorizontalAlignment.Right: hx = width - padding - paintW; break;
                // Center ignores padding, since equal insets on both sides cancel out; (200 - 192)
                // / 2 = 4.
                default: hx = (width - paintW) / 2; break;
            }
            double hy;
            switch (options.VerticalAlignment)
            {
                case PdfSignatureVerticalAlignment.Bottom: hy = padding; break;
                case PdfSignatureVerticalAlignment.Top: hy = height - padding - paintH; break;
                // Any value other than Bottom or Top centers vertically, the same as the
                // horizontal default.
                default: hy = (height - paintH) / 2; break;
            }

            var sb = new StringBuilder();
            sb.Append("q\n");
            // The image XObject occupies the unit square, so this matrix scales it to paintW by
            // paintH and moves it to (hx, hy).
            sb.Append(FormatNumber(paintW)); sb.Append(" 0 0 "); sb.Append(FormatNumber(paintH)); sb.Append(' ');
            sb.Append(FormatNumber(hx)); sb.Append(' '); sb.Append(FormatNumber(hy)); sb.Append(" cm\n");
            sb.Append("/Img0 Do\nQ");

            // Content holds only ASCII operators and invariant-culture numbers, so Latin-1
            // encoding maps each char to one byte.
            var content = Encoding.GetEncoding("iso-8859-1").GetBytes(sb.ToString());

            var xobjects = new PdfDict();
            xobjects.Set("Img0", new PdfRef(imgObjNum, 0));
            var resources = new PdfDict();
            resources.Set("XObject", xobjects);

            var apDict = new PdfDict();
            apDict.Set("Type", new PdfName("XObject"));
            apDict.Set("Subtype", new PdfName("Form"));
            // BBox is the widget's own space; scale and offset are applied in the content stream.
            apDict.Set("BBox", new PdfArray(new List<PdfObj> { new PdfReal(0), new PdfReal(0), new PdfReal(width), new PdfReal(height) }));
            apDict.Set("Resources", resources);

            return new PdfStream(apDict, content);
        }
        #endregion

        #region Helpers
        /// <summary>Normalized page-space rectangle in default user space (lower-left origin), from an /Rect array (which may be reversed).</summary>
        private static PdfSignatureRectangle ToRectangle(PdfArray rect)
        {
            double x1 = GetNumber(rect[0]), y1 = GetNumber(rect[1]), x2 = GetNumber(rect[2]), y2 = GetNumber(rect[3]);
            // /Rect corners may be given in either order; min and abs make, for example, [200 50
            // 100 10] into X=100, Y=10, W=100, H=40.
            return new PdfSignatureRectangle(Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1));
        }

        private static double GetNumber(PdfObj obj)
        {
            var i = obj as PdfInt; if (i != null) return i.Value;
            var r = obj as PdfReal; if (r != null) return r.Value;
            // Anything that is not a numeric object, including null, reads as 0, which can make a
            // rectangle degenerate and skip the widget.
            return 0;
        }

        private static string FormatNumber(double value)
        {
            // Invariant culture keeps the decimal point a dot; a comma-decimal locale would
            // produce tokens a PDF parser reads as two numbers.
            return Math.Round(value, 4).ToString("G", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static PdfDict CloneDict(PdfDict original)
        {
            var d = new PdfDict();
            // Shallow copy: values are shared with the loaded document, so only top-level keys may
            // be replaced on the clone.
            foreach (var kv in original.Entries) d.Set(kv.Key, kv.Value);
            return d;
        }

        private static void EnsureReady() { LicenseGuard.EnsureInitialized(); }
        #endregion
    }
}
