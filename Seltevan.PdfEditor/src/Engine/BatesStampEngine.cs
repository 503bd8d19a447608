/*
 * Computes a Bates label for each selected page and describes the stamped pages as modifications
 * rather than editing the document. Apply picks the zero-padding width and rejects signed input
 * unless allowed. It adds one shared Helvetica font object, then for each stamped page appends an
 * overlay that draws the label and any confidentiality label, and rebuilds the page dictionary so
 * its font resources point at that font. It can also record the Bates range in XMP metadata.
 * ComputeNumbers and StampedPages use the same page-selection and counter rules without building
 * any content.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Seltevan.PdfEditor.Models;

namespace Seltevan.PdfEditor.Engine
{
    internal static class BatesStampEngine
    {
        /// <summary>
        /// Returns the stream and object changes for the caller to apply, along with the number
        /// range and any warnings.
        /// </summary>
        public static BatesStampEngineResult Apply(PdfDocument doc, BatesStampOptions options)
        {
            var result = new BatesStampEngineResult();

            // The width is fixed before any page is stamped, so every label has the same number of
            // digits.
            int pagesStampable = CountStampablePages(doc, options);
            int maxCounter = ComputeMaxCounter(options, doc.PageCount, pagesStampable);
            int digitsNeeded = DigitCount(maxCounter);
            // Digits is only a minimum. For example, StartNumber 995 on 10 pages gives a maximum
            // of 1004, so a requested width of 3 grows to 4 and a warning is added.
            result.DigitsUsed = Math.Max(options.Digits, digitsNeeded);
            if (result.DigitsUsed > options.Digits)
                result.Warnings.Add($"Digit width auto-expanded from {options.Digits} to {result.DigitsUsed} " +
                    $"because the Bates range would reach {maxCounter}.");

            // This check comes before the signature check, so a document with nothing to stamp
            // returns with zeroed numbers even when it is signed.
            if (pagesStampable == 0)
            {
                result.FirstNumber = 0;
                result.LastNumber = 0;
                return result;
            }

            if (IsSigned(doc))
            {
                if (!options.AllowSignedInput)
                    throw new NotSupportedException(
                        "Input PDF carries digital signatures. Stamping will invalidate them. " +
                        "Set BatesStampOptions.AllowSignedInput = true to proceed anyway.");
                result.Warnings.Add("Input PDF was signed; signatures will be invalidated by the Bates stamp overlay.");
            }

            // The font takes the number after the highest object number in the cross-reference
            // table, so it cannot collide with an existing object.
            int nextObjNum = 0;
            foreach (var kvp in doc.XrefTable)
                if (kvp.Key > nextObjNum) nextObjNum = kvp.Key;
            nextObjNum += 1;

            // Helvetica is one of the standard Type1 fonts, so the dictionary needs no embedded
            // font data or width table.
            var helveticaDict = new PdfDict();
            helveticaDict.Set("Type", new PdfName("Font"));
            helveticaDict.Set("Subtype", new PdfName("Type1"));
            helveticaDict.Set("BaseFont", new PdfName("Helvetica"));
            helveticaDict.Set("Encoding", new PdfName("WinAnsiEncoding"));

            result.ObjectModifications.Add(new ObjectModification
            {
                ObjNum = nextObjNum,
                GenNum = 0,
                NewObject = helveticaDict
            });

            var fontRef = new PdfRef(nextObjNum, 0);

            int counter = options.StartNumber;
            int firstStampedNumber = 0;
            int lastStampedNumber = 0;

            // The counter keeps the same rules as ComputeNumbers. When
            // CounterAdvancesOnSkippedPages is set, a skipped page still uses up a number, so
            // pages keep their position in the sequence.
            foreach (var page in doc.Pages)
            {
                if (!ShouldStampPage(page.PageNumber, options))
                {
                    if (options.CounterAdvancesOnSkippedPages)
                        counter++;
                    continue;
                }

                byte[] origContent;
                try
                {
                    // A page whose content cannot be read is left unstamped with a warning, and
                    // the run continues.
                    origContent = doc.GetPageContentStreamData(page);
                }
                catch (NotSupportedException ex)
                {
                    result.Warnings.Add($"Page {page.PageNumber}: content stream could not be read ({ex.Message}); " +
                        "page left unstamped.");
                    if (options.CounterAdvancesOnSkippedPages)
                        counter++;
                    continue;
                }

                string stampText = FormatNumber(options.Prefix, counter, result.DigitsUsed, options.Suffix);
                byte[] overlay = BuildOverlayBytes(stampText, options, page, doc);

                // The overlay is appended after the original content, so it is painted on top. Its
                // leading newline and its q/Q wrapper keep it separate from the page's own
                // operators and graphics state.
                byte[] combinedContent = new byte[origContent.Length + overlay.Length];
                Array.Copy(origContent, 0, combinedContent, 0, origContent.Length);
                Array.Copy(overlay, 0, combinedContent, origContent.Length, overlay.Length);

                var newPageDict = BuildPageDictWithFont(doc, page, fontRef);

                result.StreamModifications.Add(new StreamModification
                {
                    PageNumber = page.PageNumber,
                    PageDictRef = page.PageRef,
                    OriginalPageDict = newPageDict,
                    NewStreamData = combinedContent,
                    ReplacementCount = 0
                });

                // The first number is taken only while PagesStamped is still zero. This makes it
                // the label of the first page actually stamped, not StartNumber.
                if (result.PagesStamped == 0)
                    firstStampedNumber = counter;
                lastStampedNumber = counter;
                result.PagesStamped++;

                counter++;
            }

            result.FirstNumber = firstStampedNumber;
            result.LastNumber = lastStampedNumber;

            // Bates range recorded as custom XMP properties, only when requested.
            if (result.PagesStamped > 0 && options.WriteXmpMetadata)
                WriteXmpMetadata(doc, options, result);

            return result;
        }

        /// <summary>
        /// Returns without changes if there is no catalog or no Root reference in the trailer. The
        /// existing Metadata entry is read both as a raw reference and as a resolved stream, to
        /// decide whether to replace that object or create a new one.
        /// </summary>
        private static void WriteXmpMetadata(PdfDocument doc, BatesStampOptions options, BatesStampEngineResult result)
        {
            var catalog = doc.GetCatalogDict();
            if (catalog == null) return;

            var rootRef = doc.Trailer.GetRef("Root");
            if (rootRef == null) return;

            PdfRef existingMetadataRef = catalog.Get("Metadata") as PdfRef;
            PdfStream existingMetadata = doc.ResolveIfRef(catalog.Get("Metadata")) as PdfStream;

            byte[] mergedXmp;
            if (existingMetadata != null)
            {
                byte[] existingBytes;
                // Undecodable metadata is treated as empty, which makes MergeBatesIntoXmp build a
                // fresh packet instead.
                try { existingBytes = existingMetadata.GetDecodedData(); }
                catch { existingBytes = Array.Empty<byte>(); }
                mergedXmp = MergeBatesIntoXmp(existingBytes, options, result);
            }
            else
            {
                mergedXmp = Encoding.UTF8.GetBytes(BuildFreshBatesXmp(options, result));
            }

            var metadataDict = new PdfDict();
            metadataDict.Set("Type", new PdfName("Metadata"));
            metadataDict.Set("Subtype", new PdfName("XML"));
            var newMetadataStream = new PdfStream(metadataDict, mergedXmp);

            // An indirect Metadata object is replaced in place, and the catalog is left unchanged.
            if (existingMetadataRef != null)
            {
                result.ObjectModifications.Add(new ObjectModification
                {
                    ObjNum = existingMetadataRef.ObjNum,
                    GenNum = existingMetadataRef.GenNum,
                    NewObject = newMetadataStream
                });
                return;
            }

            // The new number also takes ObjectModifications into account, so it skips past the
            // font object Apply has already claimed.
            int nextObjNum = 0;
            foreach (var kvp in doc.XrefTable)
                if (kvp.Key > nextObjNum) nextObjNum = kvp.Key;
            foreach (var m in result.ObjectModifications)
                if (m.ObjNum > nextObjNum) nextObjNum = m.ObjNum;
            nextObjNum += 1;

            result.ObjectModifications.Add(new ObjectModification
            {
                ObjNum = nextObjNum,
                GenNum = 0,
                NewObject = newMetadataStream
            });

            // The catalog is copied entry by entry and its Metadata entry pointed at the new
            // stream. Any inline metadata stream is replaced by this reference.
            var newCatalog = new PdfDict();
            foreach (var kvp in catalog.Entries)
                newCatalog.Set(kvp.Key, kvp.Value);
            newCatalog.Set("Metadata", new PdfRef(nextObjNum, 0));

            result.ObjectModifications.Add(new ObjectModification
            {
                ObjNum = rootRef.ObjNum,
                GenNum = rootRef.GenNum,
                NewObject = newCatalog
            });
        }

        /// <summary>
        /// Builds a minimal XMP packet holding only the Bates description.
        /// </summary>
        private static string BuildFreshBatesXmp(BatesStampOptions options, BatesStampEngineResult result)
        {
            var sb = new StringBuilder();
            sb.Append("<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n");
            sb.Append("<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">\n");
            sb.Append("<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n");
            AppendBatesDescription(sb, options, result);
            sb.Append("</rdf:RDF>\n");
            sb.Append("</x:xmpmeta>\n");
            sb.Append("<?xpacket end=\"w\"?>");
            return sb.ToString();
        }

        /// <summary>
        /// Falls back to a fresh packet when the data is empty, cannot be converted to text, or has
        /// no closing RDF tag.
        /// </summary>
        private static byte[] MergeBatesIntoXmp(byte[] existing, BatesStampOptions options, BatesStampEngineResult result)
        {
            if (existing == null || existing.Length == 0)
                return Encoding.UTF8.GetBytes(BuildFreshBatesXmp(options, result));

            string xmp;
            try { xmp = Encoding.UTF8.GetString(existing); }
            catch { return Encoding.UTF8.GetBytes(BuildFreshBatesXmp(options, result)); }

            // The description goes just before the first closing RDF tag, so existing properties
            // are kept. A run on already-stamped metadata adds another description block instead
            // of updating the old one.
            int insertPos = xmp.IndexOf("</rdf:RDF>", StringComparison.Ordinal);
            if (insertPos < 0)
                return Encoding.UTF8.GetBytes(BuildFreshBatesXmp(options, result));

            var sb = new StringBuilder();
            AppendBatesDescription(sb, options, result);
            string merged = xmp.Substring(0, insertPos) + sb.ToString() + xmp.Substring(insertPos);
            return Encoding.UTF8.GetBytes(merged);
        }

        /// <summary>
        /// The numeric values are written with invariant culture. Prefix and suffix are XML-escaped
        /// and written only when they are non-empty.
        /// </summary>
        private static void AppendBatesDescription(StringBuilder sb, BatesStampOptions options, BatesStampEngineResult result)
        {
            sb.Append("<rdf:Description rdf:about=\"\"\n");
            sb.Append("  xmlns:seltevanBates=\"http://www.pdftools.example/ns/bates/1.0/\">\n");
            sb.AppendFormat(CultureInfo.InvariantCulture, "  <seltevanBates:firstNumber>{0}</seltevanBates:firstNumber>\n", result.FirstNumber);
            sb.AppendFormat(CultureInfo.InvariantCulture, "  <seltevanBates:lastNumber>{0}</seltevanBates:lastNumber>\n", result.LastNumber);
            sb.AppendFormat(CultureInfo.InvariantCulture, "  <seltevanBates:digitsUsed>{0}</seltevanBates:digitsUsed>\n", result.DigitsUsed);
            sb.AppendFormat(CultureInfo.InvariantCulture, "  <seltevanBates:pagesStamped>{0}</seltevanBates:pagesStamped>\n", result.PagesStamped);
            if (!string.IsNullOrEmpty(options.Prefix))
                sb.AppendFormat("  <seltevanBates:prefix>{0}</seltevanBates:prefix>\n", EscapeXml(options.Prefix));
            if (!string.IsNullOrEmpty(options.Suffix))
                sb.AppendFormat("  <seltevanBates:suffix>{0}</seltevanBates:suffix>\n", EscapeXml(options.Suffix));
            sb.Append("</rdf:Description>\n");
        }

        /// <summary>
        /// Replaces the five characters that XML predefines as entities. For example, A&amp;B
        /// becomes A&amp;amp;B.
        /// </summary>
        private static string EscapeXml(string text)
        {
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '<': sb.Append("&lt;"); break;
                    case '>': sb.Append("&gt;"); break;
                    case '&': sb.Append("&amp;"); break;
                    case '"': sb.Append("&quot;"); break;
                    case '\'': sb.Append("&apos;"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        // ----- Helpers -----

        internal static Dictionary<int, string> ComputeNumbers(PdfDocument doc, BatesStampOptions options)
        {
            var map = new Dictionary<int, string>();

            int pagesStampable = CountStampablePages(doc, options);
            int maxCounter = ComputeMaxCounter(options, doc.PageCount, pagesStampable);
            int digits = Math.Max(options.Digits, DigitCount(maxCounter));

            int counter = options.StartNumber;
            foreach (var page in doc.Pages)
            {
                if (!ShouldStampPage(page.PageNumber, options))
                {
                    if (options.CounterAdvancesOnSkippedPages)
                        counter++;
                    continue;
                }

                map[page.PageNumber] = FormatNumber(options.Prefix, counter, digits, options.Suffix);
                counter++;
            }
            return map;
        }

        /// <summary>
        /// Page numbers come back in document order.
        /// </summary>
        internal static int[] StampedPages(PdfDocument doc, BatesStampOptions options)
        {
            var list = new List<int>();
            foreach (var page in doc.Pages)
            {
                if (ShouldStampPage(page.PageNumber, options))
                    list.Add(page.PageNumber);
            }
            return list.ToArray();
        }

        /// <summary>
        /// A non-null PageRange takes precedence over SkipFirstPage, and an empty PageRange selects
        /// no pages.
        /// </summary>
        private static bool ShouldStampPage(int pageNumber, BatesStampOptions options)
        {
            if (options.PageRange != null)
            {
                foreach (int p in options.PageRange)
                    if (p == pageNumber) return true;
                return false;
            }
            if (options.SkipFirstPage && pageNumber == 1) return false;
            return true;
        }

        private static int CountStampablePages(PdfDocument doc, BatesStampOptions options)
        {
            int n = 0;
            foreach (var page in doc.Pages)
                if (ShouldStampPage(page.PageNumber, options)) n++;
            return n;
        }

        /// <summary>
        /// Gives the highest number the counter can reach. With 10 pages, page 1 skipped and
        /// StartNumber 1, it is 10 when skipped pages advance the counter and 9 when they do not.
        /// </summary>
        private static int ComputeMaxCounter(BatesStampOptions options, int pageCount, int pagesStampable)
        {
            if (pagesStampable == 0) return options.StartNumber;
            int count = options.CounterAdvancesOnSkippedPages ? pageCount : pagesStampable;
            return options.StartNumber + count - 1;
        }

        /// <summary>
        /// Zero and negative values count as one digit. For example, 1004 gives 4.
        /// </summary>
        private static int DigitCount(int n)
        {
            if (n <= 0) return 1;
            int digits = 0;
            while (n > 0) { digits++; n /= 10; }
            return digits;
        }

        /// <summary>
        /// PadLeft only adds digits, so a value wider than the width is never cut off.
        /// </summary>
        private static string FormatNumber(string prefix, int value, int digits, string suffix)
        {
            string padded = value.ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0');
            return prefix + padded + suffix;
        }

        /// <summary>
        /// Returns the overlay as Latin-1 bytes. Text positions come from a rough width estimate,
        /// and all drawing happens inside one q/Q pair.
        /// </summary>
        private static byte[] BuildOverlayBytes(string text, BatesStampOptions options, PdfPage page, PdfDocument doc)
        {
            double fontSize = options.FontSize;
            double r = 0, g = 0, b = 0;
            if (options.TextColor != null)
            {
                r = options.TextColor.R;
                g = options.TextColor.G;
                b = options.TextColor.B;
            }

            string escaped = EscapePdfString(text);
            double textWidth = EstimateHelveticaWidth(text, fontSize);

            // A margin of 0.5 inch becomes 36 points.
            double marginPoints = options.MarginInches * 72.0;

            // Positioning runs in the *visual* frame — what the reader sees after /Rotate
            // and /MediaBox origin. The PDF operators we emit run in the *content* frame,
            // so we wrap everything in a single q ... Q block whose initial cm maps content
            // to visual; no per-emit cm is needed.
            var geom = StampGeometry.For(doc, page);
            double pageWidth = geom.VisualWidth;
            double pageHeight = geom.VisualHeight;

            var pos = ComputePosition(options.Position, pageWidth, pageHeight, fontSize, textWidth, marginPoints);
            double x = pos.x;
            double y = pos.y;

            // The text moves aside to make room for the code's footprint. With a 36-point margin,
            // a 72-point code and 10-point text, the gap is max(4, 5) = 5, so left-side text
            // starts at x = 36 + 72 + 5 = 113. Center positions shift the text vertically instead.
            if (options.QrCode != null)
            {
                var (qrW, qrH) = QrFootprint(options.QrCode);
                double qrGap = Math.Max(4.0, fontSize * 0.5);
                switch (options.Position)
                {
                    case BatesPosition.TopLeft:
                    case BatesPosition.BottomLeft:
                        x = marginPoints + qrW + qrGap;
                        break;
                    case BatesPosition.TopRight:
                    case BatesPosition.BottomRight:
                        x = pageWidth - marginPoints - qrW - qrGap - textWidth;
                        break;
                    case BatesPosition.BottomCenter:
                        y = marginPoints + qrH + qrGap;
                        break;
                    case BatesPosition.TopCenter:
                        y = pageHeight - marginPoints - qrH - qrGap - fontSize;
                        break;
                }
            }

            var sb = new StringBuilder();
            sb.Append("\nq\n");
            sb.Append(geom.VisualToContentCm());
            EmitStamp(sb, escaped, x, y, fontSize, textWidth, r, g, b, options.BackgroundColor);

            if (!string.IsNullOrEmpty(options.ConfidentialityLabel))
            {
                string labelText = options.ConfidentialityLabel!;
                double labelFontSize = options.ConfidentialityFontSize ?? options.FontSize;
                string labelEscaped = EscapePdfString(labelText);
                double labelWidth = EstimateHelveticaWidth(labelText, labelFontSize);

                var labelPos = options.ConfidentialityPosition ?? options.Position;
                var labelCorner = ComputePosition(labelPos, pageWidth, pageHeight, labelFontSize, labelWidth, marginPoints);
                double labelX = labelCorner.x;
                double labelY = labelCorner.y;

                // With no position of its own, the label stacks next to the Bates text. It goes
                // above the text for bottom positions and below it for top positions. For 10-point
                // text and a 12-point label, the gap is 3.6, so a bottom label sits at y + 13.6.
                if (options.ConfidentialityPosition == null)
                {
                    double labelGap = Math.Max(fontSize, labelFontSize) * 0.3;
                    if (options.Position == BatesPosition.BottomLeft ||
                        options.Position == BatesPosition.BottomCenter ||
                        options.Position == BatesPosition.BottomRight)
                    {
                        labelY = y + fontSize + labelGap;
                    }
                    else
                    {
                        labelY = y - labelFontSize - labelGap;
                    }

                    // Alongside a code, the label lines up with the Bates text's left or right
                    // edge. Center positions keep the label's own centred x.
                    if (options.QrCode != null)
                    {
                        if (options.Position == BatesPosition.TopLeft || options.Position == BatesPosition.BottomLeft)
                            labelX = x;
                        else if (options.Position == BatesPosition.TopRight || options.Position == BatesPosition.BottomRight)
                            labelX = x + textWidth - labelWidth;
                    }
                }

                EmitStamp(sb, labelEscaped, labelX, labelY, labelFontSize, labelWidth, r, g, b, options.BackgroundColor);
            }

            sb.Append("Q\n");
            // Characters outside Latin-1 cannot be kept in this encoding.
            return Encoding.GetEncoding("iso-8859-1").GetBytes(sb.ToString());
        }

        /// <summary>
        /// The optional background rectangle extends a quarter of the font size past the text on
        /// the left, right and bottom, and reaches the top of the font size. For 10-point text at y
        /// = 36, it covers y 33.5 to 46.
        /// </summary>
        private static void EmitStamp(StringBuilder sb, string escapedText, double x, double y, double fontSize, double textWidth, double r, double g, double b, PdfColor background)
        {
            if (background != null)
            {
                double padX = fontSize * 0.25;
                double padTopBottom = fontSize * 0.25;
                double textHeight = fontSize;

                double bgX = x - padX;
                double bgY = y - padTopBottom;
                double bgWidth = textWidth + padX * 2;
                double bgHeight = textHeight + padTopBottom;

                sb.AppendFormat(CultureInfo.InvariantCulture,
                    "{0} {1} {2} rg\n{3} {4} {5} {6} re\nf\n",
                    Fmt(background.R), Fmt(background.G), Fmt(background.B),
                    Fmt(bgX), Fmt(bgY), Fmt(bgWidth), Fmt(bgHeight));
            }

            sb.AppendFormat(CultureInfo.InvariantCulture, "{0} {1} {2} rg\n", Fmt(r), Fmt(g), Fmt(b));
            sb.Append("BT\n");
            // _BatF is the name that BuildPageDictWithFont adds to each stamped page's font
            // resources.
            sb.AppendFormat(CultureInfo.InvariantCulture, "/_BatF {0} Tf\n", Fmt(fontSize));
            // 1 0 0 1 x y Tm anchors the text in whatever frame the enclosing cm sets up.
            sb.AppendFormat(CultureInfo.InvariantCulture, "1 0 0 1 {0} {1} Tm\n", Fmt(x), Fmt(y));
            sb.AppendFormat("({0}) Tj\n", escapedText);
            sb.Append("ET\n");
        }

        /// <summary>
        /// For Code128 the default height is a quarter of the width, but at least 18 points. For
        /// example, a size of 100 gives 25. A caption adds 1.35 times its font size.
        /// </summary>
        private static (double width, double height) QrFootprint(QrStampOptions qr)
        {
            double barcodeW = qr.SizePoints;
            double barcodeH = qr.BarcodeType == BarcodeType.Code128
                ? qr.BarHeightPoints ?? Math.Max(qr.SizePoints * 0.25, 18.0)
                : qr.SizePoints;
            double totalH = barcodeH;
            if (!string.IsNullOrEmpty(qr.Caption))
                totalH += qr.CaptionFontSize * 1.35;
            return (barcodeW, totalH);
        }

        /// <summary>
        /// The y value is the text baseline, so the top row is placed one font size below the top
        /// margin. Any unlisted position falls back to bottom-right.
        /// </summary>
        private static (double x, double y) ComputePosition(BatesPosition position, double pageWidth, double pageHeight, double fontSize, double textWidth, double marginPoints)
        {
            double left = marginPoints;
            double center = (pageWidth - textWidth) / 2.0;
            double right = pageWidth - marginPoints - textWidth;
            double bottom = marginPoints;
            double top = pageHeight - marginPoints - fontSize;

            switch (position)
            {
                case BatesPosition.TopLeft: return (left, top);
                case BatesPosition.TopCenter: return (center, top);
                case BatesPosition.TopRight: return (right, top);
                case BatesPosition.BottomLeft: return (left, bottom);
                case BatesPosition.BottomCenter: return (center, bottom);
                case BatesPosition.BottomRight:
                default: return (right, bottom);
            }
        }

        /// <summary>
        /// A fixed average of 0.52 em per character. Labels with many wide or narrow glyphs will be
        /// positioned slightly off.
        /// </summary>
        private static double EstimateHelveticaWidth(string text, double fontSize)
        {
            return text.Length * 0.52 * fontSize;
        }

        /// <summary>
        /// Builds a replacement page dictionary without Contents. Resources are copied from the
        /// page or an ancestor, and a Font dictionary local to this page is added. The original
        /// font entries are copied into it, so an indirect or shared font dictionary used by other
        /// pages is not changed.
        /// </summary>
        private static PdfDict BuildPageDictWithFont(PdfDocument doc, PdfPage page, PdfRef fontRef)
        {
            var newDict = new PdfDict();
            foreach (var kvp in page.PageDict.Entries)
            {
                if (kvp.Key == "Resources" || kvp.Key == "Contents")
                    continue;
                newDict.Set(kvp.Key, kvp.Value);
            }

            // Resources are read from the page itself or, when absent there, from the nearest
            // ancestor in the page tree that defines them.
            var existingResources = doc.GetInheritedAttribute(page.PageDict, "Resources") as PdfDict;
            var newResources = new PdfDict();
            if (existingResources != null)
            {
                foreach (var kvp in existingResources.Entries)
                {
                    if (kvp.Key == "Font") continue;
                    newResources.Set(kvp.Key, kvp.Value);
                }
            }

            var newFont = new PdfDict();
            if (existingResources != null)
            {
                var existingFont = doc.ResolveIfRef(existingResources.Get("Font")) as PdfDict;
                if (existingFont != null)
                {
                    foreach (var f in existingFont.Entries)
                        newFont.Set(f.Key, f.Value);
                }
            }
            // If the page already has a font named _BatF, this entry replaces it.
            newFont.Set("_BatF", fontRef);

            newResources.Set("Font", newFont);
            newDict.Set("Resources", newResources);
            return newDict;
        }

        /// <summary>
        /// Checks the SignaturesExist bit, the lowest bit of the AcroForm SigFlags value. Fields
        /// that are not set or are missing count as unsigned.
        /// </summary>
        internal static bool IsSigned(PdfDocument doc)
        {
            var catalog = doc.GetCatalogDict();
            if (catalog == null) return false;
            var acroForm = doc.ResolveIfRef(catalog.Get("AcroForm")) as PdfDict;
            if (acroForm == null) return false;
            var sigFlags = acroForm.Get("SigFlags") as PdfInt;
            return sigFlags != null && (sigFlags.Value & 0x1) != 0;
        }

        /// <summary>
        /// Backslash-escapes parentheses and backslashes, as PDF literal strings require.
        /// </summary>
        private static string EscapePdfString(string text)
        {
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (c == '(' || c == ')' || c == '\\')
                    sb.Append('\\');
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Whole numbers are written without a decimal point, for example 36. Other values keep up
        /// to four decimals, so 1/3 becomes 0.3333. The 1e15 bound keeps the cast to long in range.
        /// </summary>
        private static string Fmt(double v)
        {
            if (v == Math.Floor(v) && Math.Abs(v) < 1e15)
                return ((long)v).ToString(CultureInfo.InvariantCulture);
            return v.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }
}
