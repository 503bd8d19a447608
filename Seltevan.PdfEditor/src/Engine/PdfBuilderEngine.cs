/*
 * Turns a builder's page models into a complete PDF byte array, writing every object through one
 * PdfDocumentWriter. Build first gathers the distinct fonts and images used across all pages. It
 * then reserves object numbers for the catalog, the page tree, fonts, images, optional alpha
 * masks, each page and its content stream, and an optional info dictionary. Because the numbers
 * exist before anything is written, objects can refer forward to ones written later. Text, image,
 * line, rectangle and raw items become content-stream operators. JPEG data is embedded unchanged,
 * while PNG data is parsed, inflated, unfiltered and split into colour and alpha before being
 * recompressed.
 */
using System.Globalization;
using System.Text;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// High-level PDF building engine. Converts a <see cref="PdfBuilder"/> specification
/// into a complete PDF byte array.
/// </summary>
internal static class PdfBuilderEngine
{
    private static readonly HashSet<string> BuiltInFonts = new(StringComparer.OrdinalIgnoreCase)
    {
        "Helvetica", "Helvetica-Bold", "Helvetica-Oblique", "Helvetica-BoldOblique",
        "Times-Roman", "Times-Bold", "Times-Italic", "Times-BoldItalic",
        "Courier", "Courier-Bold", "Courier-Oblique", "Courier-BoldOblique",
        "Symbol", "ZapfDingbats",
    };

    /// <summary>Builds a PDF byte array from the provided builder specification.</summary>
    public static byte[] Build(PdfBuilder builder)
    {
        // All objects go through this one writer, and the numbers it allocates are what every
        // PdfRef below points at; Finalize turns everything written plus the trailer into the
        // returned bytes.
        var writer = new PdfDocumentWriter();

        // Collect all fonts and images used across all pages
        var fonts = CollectFonts(builder.PageModels);
        // Images are de-duplicated by item equality, and an image's position in this list later
        // becomes both its Im resource index and its key in imageObjNums.
        var images = CollectImages(builder.PageModels);

        // --- Pre-allocate object numbers ---
        int catalogObjNum = writer.AllocateObjectNumber();
        // Every number is reserved before any object is written, because the catalog refers to the
        // page tree and the page tree refers to pages that are only written further down.
        int pagesObjNum = writer.AllocateObjectNumber();

        // Font objects
        var fontObjNums = new Dictionary<string, int>(StringComparer.Ordinal);
        // There is one font object per distinct resolved base name, and all pages share these
        // objects.
        foreach (string font in fonts)
            fontObjNums[font] = writer.AllocateObjectNumber();

        // Image objects (image + optional alpha mask)
        var imageObjNums = new Dictionary<int, int>();          // image index -> PDF image obj num
        var imageAlphaMaskObjNums = new Dictionary<int, int>(); // image index -> alpha mask obj num (if alpha)

        // Determine which images have alpha and pre-allocate
        var imageList = images;
        int imgIdx = 0;
        foreach (var img in imageList)
        {
            imageObjNums[imgIdx] = writer.AllocateObjectNumber();
            // Only PNGs whose IHDR colour type is 4 or 6 get a second number for a soft mask; for
            // every other image WritePngImage receives -1 and writes no mask.
            if (img.Format == PdfImageFormat.Png && PngHasAlpha(img.ImageData))
                imageAlphaMaskObjNums[imgIdx] = writer.AllocateObjectNumber();
            imgIdx++;
        }

        // Page and content objects
        var pageObjNums = new List<int>();
        var contentObjNums = new List<int>();
        // Each page gets a page object and a content stream object, kept at the same index p in
        // both lists.
        for (int p = 0; p < builder.PageModels.Count; p++)
        {
            pageObjNums.Add(writer.AllocateObjectNumber());
            contentObjNums.Add(writer.AllocateObjectNumber());
        }

        // Info object (optional)
        int infoObjNum = -1;
        // The info object is reserved only when at least one of the five metadata strings is set,
        // and -1 then marks it as absent for the later write and the trailer.
        if (HasMetadata(builder.Metadata))
            infoObjNum = writer.AllocateObjectNumber();

        // --- Write Catalog ---
        var catalogDict = new PdfDict();
        catalogDict.Set("Type", new PdfName("Catalog"));
        catalogDict.Set("Pages", new PdfRef(pagesObjNum));
        // The catalog holds only the page-tree reference; no outlines, names or other entries are
        // written.
        writer.WriteObject(catalogObjNum, catalogDict);

        // --- Write Pages root ---
        var kidsArr = new PdfArray();
        foreach (int pn in pageObjNums)
            kidsArr.Items.Add(new PdfRef(pn));

        var pagesDict = new PdfDict();
        pagesDict.Set("Type", new PdfName("Pages"));
        pagesDict.Set("Kids", kidsArr);
        // The tree is flat, with every page a direct kid of this single Pages node, so Count
        // equals the number of kids.
        pagesDict.Set("Count", new PdfInt(builder.PageModels.Count));
        writer.WriteObject(pagesObjNum, pagesDict);

        // --- Write Font objects ---
        foreach (var kv in fontObjNums)
        {
            var fontDict = new PdfDict();
            fontDict.Set("Type", new PdfName("Font"));
            fontDict.Set("Subtype", new PdfName("Type1"));
            // BaseFont is the resolved name, so a name outside the Helvetica, Times and Courier
            // families is written exactly as the text item gave it.
            fontDict.Set("BaseFont", new PdfName(kv.Key));
            // Use WinAnsiEncoding for standard fonts except Symbol/ZapfDingbats
            if (kv.Key != "Symbol" && kv.Key != "ZapfDingbats")
                fontDict.Set("Encoding", new PdfName("WinAnsiEncoding"));
            writer.WriteObject(kv.Value, fontDict);
        }

        // --- Write Image objects ---
        imgIdx = 0;
        foreach (var img in imageList)
        {
            // imgIdx is recomputed in the same list order as during allocation, so it finds the
            // number reserved for this same image.
            int imgObjNum = imageObjNums[imgIdx];
            if (img.Format == PdfImageFormat.Png)
            {
                // -1 tells WritePngImage that no mask object was reserved for this image.
                int alphaObjNum = imageAlphaMaskObjNums.ContainsKey(imgIdx)
                    ? imageAlphaMaskObjNums[imgIdx]
                    : -1;
                // Anything not marked as PNG takes the JPEG path, whatever its actual bytes are.
                WritePngImage(writer, imgObjNum, alphaObjNum, img);
            }
            else
            {
                WriteJpegImage(writer, imgObjNum, img);
            }
            imgIdx++;
        }

        // --- Build content streams and page objects ---
        // Map each image item to its resource name (/Im0, etc.)
        var imageResourceNames = new Dictionary<PdfImageItem, string>(); // item -> resource name (/Im0, etc.)
        imgIdx = 0;
        foreach (var img in imageList)
        {
            // The resource name is "Im" plus the list index, so the third collected image becomes
            // Im2 on every page that draws it.
            imageResourceNames[img] = $"Im{imgIdx}";
            imgIdx++;
        }

        for (int p = 0; p < builder.PageModels.Count; p++)
        {
            var pageModel = builder.PageModels[p];

            // Build per-page resources
            var pageResources = new PdfDict();

            // Font resources for this page
            if (fontObjNums.Count > 0)
            {
                var fontResDict = new PdfDict();
                int fi = 0;
                foreach (var kv in fontObjNums)
                {
                    // F names follow the enumeration order of fontObjNums; BuildContentStream
                    // builds its own mapping by enumerating the same unmodified dictionary, so the
                    // Tf operators match these resource entries.
                    string fontResourceName = $"F{fi}";
                    fontResDict.Set(fontResourceName, new PdfRef(kv.Value));
                    fi++;
                }
                // Every page lists every font in the document, whether or not its own text uses
                // it.
                pageResources.Set("Font", fontResDict);
            }

            // Image XObject resources for this page
            var pageImages = GetPageImages(pageModel);
            if (pageImages.Count > 0)
            {
                var xobjDict = new PdfDict();
                foreach (var img in pageImages)
                {
                    string resName = imageResourceNames[img];
                    // The digits after the two-letter prefix give back the list index:
                    // "Im12".Substring(2) is "12", which keys imageObjNums.
                    int imgIdx2 = int.Parse(resName.Substring(2), System.Globalization.CultureInfo.InvariantCulture);
                    xobjDict.Set(resName, new PdfRef(imageObjNums[imgIdx2]));
                }
                pageResources.Set("XObject", xobjDict);
            }

            // Build content stream
            var contentBytes = BuildContentStream(pageModel, fontObjNums, imageResourceNames);

            var contentDict = new PdfDict();
            // The content stream's dictionary starts empty; compression is requested from the
            // writer through the compress flag.
            writer.WriteStream(contentObjNums[p], contentDict, contentBytes, compress: true);

            // Write page object
            var pageDict = new PdfDict();
            pageDict.Set("Type", new PdfName("Page"));
            pageDict.Set("Parent", new PdfRef(pagesObjNum));
            pageDict.Set("MediaBox", BuildMediaBox(pageModel.Width, pageModel.Height));
            pageDict.Set("Contents", new PdfRef(contentObjNums[p]));
            pageDict.Set("Resources", pageResources);

            // The page is written after its content stream, but both numbers were reserved
            // earlier, so the order of these two writes does not affect the references.
            writer.WriteObject(pageObjNums[p], pageDict);
        }

        // --- Write Info dict ---
        if (infoObjNum >= 0)
        {
            // The info dictionary is built only now, so its CreationDate reflects the time of
            // writing.
            var infoDict = BuildInfoDict(builder.Metadata);
            writer.WriteObject(infoObjNum, infoDict);
        }

        // --- Trailer ---
        var trailer = new PdfDict();
        trailer.Set("Root", new PdfRef(catalogObjNum));
        // Info is referenced from the trailer, not from the catalog, and only when the object was
        // reserved.
        if (infoObjNum >= 0)
            trailer.Set("Info", new PdfRef(infoObjNum));

        return writer.Finalize(trailer);
    }

    // ========================================================
    // Font collection
    // ========================================================

    private static HashSet<string> CollectFonts(List<PdfPageModel> pages)
    {
        // Names are compared ordinally, so two non-family names that differ only in case become
        // two separate font objects.
        var fonts = new HashSet<string>(StringComparer.Ordinal);
        foreach (var page in pages)
        {
            foreach (var item in page.Items)
            {
                if (item is PdfTextItem text)
                {
                    string baseName = ResolveFontName(text.FontName, text.Bold, text.Italic);
                    fonts.Add(baseName);
                }
            }
        }

        // Always include at least Helvetica as a fallback
        if (fonts.Count == 0)
            fonts.Add("Helvetica");

        // Helvetica is added only when no text item exists at all, so the font dictionary, and
        // with it every page's Font resources, is never empty.
        return fonts;
    }

    private static List<PdfImageItem> CollectImages(List<PdfPageModel> pages)
    {
        var result = new List<PdfImageItem>();
        var seen = new HashSet<PdfImageItem>();
        foreach (var page in pages)
        {
            foreach (var item in page.Items)
            {
                if (item is PdfImageItem img && seen.Add(img))
                    result.Add(img);
            }
        }
        return result;
    }

    private static List<PdfImageItem> GetPageImages(PdfPageModel page) =>
        page.Items.OfType<PdfImageItem>().Distinct().ToList();

    /// <summary>
    /// The family comes from a case-insensitive prefix and the variant only from the flags; for
    /// example "helvetica-bold" with bold false and italic true resolves to "Helvetica-Oblique", so
    /// any style suffix in the given name is ignored.
    /// </summary>
    private static string ResolveFontName(string baseName, bool bold, bool italic)
    {
        // For Helvetica family
        if (baseName.StartsWith("Helvetica", StringComparison.OrdinalIgnoreCase))
        {
            if (bold && italic) return "Helvetica-BoldOblique";
            if (bold) return "Helvetica-Bold";
            if (italic) return "Helvetica-Oblique";
            return "Helvetica";
        }
        if (baseName.StartsWith("Times", StringComparison.OrdinalIgnoreCase))
        {
            if (bold && italic) return "Times-BoldItalic";
            if (bold) return "Times-Bold";
            if (italic) return "Times-Italic";
            return "Times-Roman";
        }
        if (baseName.StartsWith("Courier", StringComparison.OrdinalIgnoreCase))
        {
            if (bold && italic) return "Courier-BoldOblique";
            if (bold) return "Courier-Bold";
            if (italic) return "Courier-Oblique";
            return "Courier";
        }
        // For other fonts, just use the base name (bold/italic variants may not be available)
        return baseName;
    }

    // ========================================================
    // Content stream generation
    // ========================================================

    private static byte[] BuildContentStream(
        PdfPageModel page,
        Dictionary<string, int> fontObjNums,
        Dictionary<PdfImageItem, string> imageResourceNames)
    {
        // Operators are gathered as text and converted to bytes only once, at the end.
        var sb = new StringBuilder();

        // Build font name mapping for this font set (font key -> /F0, /F1, etc.)
        var fontKeyToResourceName = new Dictionary<string, string>(StringComparer.Ordinal);
        // This mapping is rebuilt per page in the same order Build uses for the Font resource
        // entries, so resolved names map to the same F numbers on both sides.
        int fi = 0;
        foreach (var kv in fontObjNums)
        {
            fontKeyToResourceName[kv.Key] = $"F{fi}";
            fi++;
        }

        // Items are emitted in list order, so later items paint over earlier ones on the page.
        foreach (var item in page.Items)
        {
            switch (item)
            {
                case PdfTextItem text:
                    WriteTextOperators(sb, text, fontKeyToResourceName);
                    break;
                case PdfImageItem img:
                    WriteImageOperators(sb, img, imageResourceNames);
                    break;
                case PdfLineItem line:
                    WriteLineOperators(sb, line);
                    break;
                case PdfRectangleItem rect:
                    WriteRectangleOperators(sb, rect);
                    break;
                // Raw content is copied verbatim with no escaping, and a newline is added only
                // when it is missing, so the next operator starts on its own line.
                case PdfRawContentItem raw:
                    sb.Append(raw.Content);
                    if (!raw.Content.EndsWith("\n", StringComparison.Ordinal))
                        sb.Append('\n');
                    break;
            }
        }

        // Latin-1 maps each char below 256 to one byte; other characters are replaced by the
        // encoding's fallback rather than raising an error.
        return Encoding.GetEncoding("iso-8859-1").GetBytes(sb.ToString());
    }

    private static void WriteTextOperators(
        StringBuilder sb,
        PdfTextItem text,
        Dictionary<string, string> fontResourceNames)
    {
        // The name is resolved the same way CollectFonts resolved it, so it matches a key
        // allocated for this item; Helvetica is used only when the lookup misses.
        string resolvedFont = ResolveFontName(text.FontName, text.Bold, text.Italic);
        string fontResName = fontResourceNames.ContainsKey(resolvedFont)
            ? fontResourceNames[resolvedFont]
            : fontResourceNames["Helvetica"];

        sb.Append("BT\n");
        // Tf selects the page resource name, not the base font name, with the size in text-space
        // units.
        sb.Append($"/{fontResName} {Fmt(text.FontSize)} Tf\n");
        sb.Append($"{Fmt(text.Red)} {Fmt(text.Green)} {Fmt(text.Blue)} rg\n");
        // A fresh BT starts from the identity text matrix, so Td here places the text at absolute
        // page coordinates (X, Y).
        sb.Append($"{Fmt(text.X)} {Fmt(text.Y)} Td\n");
        // The string is written as a literal with only parentheses and backslashes escaped, and it
        // is shown as one run with no line breaking or wrapping.
        sb.Append($"({EscapePdfString(text.Text)}) Tj\n");
        // Text is not wrapped in q/Q, so a non-black fill would carry over to later items; it is
        // reset here, and only when some component is above zero.
        if (text.Red > 0 || text.Green > 0 || text.Blue > 0)
        {
            // Reset fill color to black after text
            sb.Append("0 0 0 rg\n");
        }
        sb.Append("ET\n");
    }

    private static void WriteImageOperators(
        StringBuilder sb,
        PdfImageItem img,
        Dictionary<PdfImageItem, string> imageResourceNames)
    {
        string resName = imageResourceNames[img];
        // q/Q saves and restores the graphics state, so this cm scaling does not affect items
        // drawn later.
        sb.Append("q\n");
        // CTM for image: [width 0 0 height x y cm]
        sb.Append($"{Fmt(img.Width)} 0 0 {Fmt(img.Height)} {Fmt(img.X)} {Fmt(img.Y)} cm\n");
        sb.Append($"/{resName} Do\n");
        sb.Append("Q\n");
    }

    private static void WriteLineOperators(StringBuilder sb, PdfLineItem line)
    {
        // q/Q keeps this line's stroke colour and width from leaking into later items.
        sb.Append("q\n");
        // RG sets the stroking colour, which is the one S uses, unlike the rg fill colour used for
        // text.
        sb.Append($"{Fmt(line.Red)} {Fmt(line.Green)} {Fmt(line.Blue)} RG\n");
        sb.Append($"{Fmt(line.StrokeWidth)} w\n");
        sb.Append($"{Fmt(line.X1)} {Fmt(line.Y1)} m\n");
        sb.Append($"{Fmt(line.X2)} {Fmt(line.Y2)} l\n");
        sb.Append("S\n");
        sb.Append("Q\n");
    }

    private static void WriteRectangleOperators(StringBuilder sb, PdfRectangleItem rect)
    {
        // As with lines, the q/Q pair keeps the colour and width set here local to this rectangle.
        sb.Append("q\n");
        // Stroke color
        sb.Append($"{Fmt(rect.StrokeRed)} {Fmt(rect.StrokeGreen)} {Fmt(rect.StrokeBlue)} RG\n");
        // The fill colour is set only when filling; B then fills with it and strokes the outline
        // with the RG colour.
        if (rect.Fill)
            sb.Append($"{Fmt(rect.FillRed)} {Fmt(rect.FillGreen)} {Fmt(rect.FillBlue)} rg\n");
        sb.Append($"{Fmt(rect.StrokeWidth)} w\n");
        // re takes the lower-left corner followed by width and height, not a second corner.
        sb.Append($"{Fmt(rect.X)} {Fmt(rect.Y)} {Fmt(rect.Width)} {Fmt(rect.Height)} re\n");
        if (rect.Fill)
            sb.Append("B\n"); // fill and stroke
        else
            sb.Append("S\n"); // stroke only
        sb.Append("Q\n");
    }

    // ========================================================
    // Image embedding
    // ========================================================

    private static void WriteJpegImage(PdfDocumentWriter writer, int objNum, PdfImageItem img)
    {
        // Parse JPEG to get dimensions and component count
        ParseJpegDimensions(img.ImageData, out var width, out var height, out var components);

        // One component is DeviceGray, four are DeviceCMYK, and any other count is DeviceRGB.
        string colorSpace = components == 1 ? "DeviceGray" : components == 4 ? "DeviceCMYK" : "DeviceRGB";

        // Width and height come from the first baseline or progressive SOF marker, and they fall
        // back to 1 when none is found.
        var dict = new PdfDict();
        dict.Set("Type", new PdfName("XObject"));
        dict.Set("Subtype", new PdfName("Image"));
        dict.Set("Width", new PdfInt(width));
        dict.Set("Height", new PdfInt(height));
        // BitsPerComponent is always declared as 8, whatever sample precision the SOF segment
        // states.
        dict.Set("BitsPerComponent", new PdfInt(8));
        dict.Set("ColorSpace", new PdfName(colorSpace));
        dict.Set("Filter", new PdfName("DCTDecode"));
        // Length is the byte count of the unchanged file because the stream goes through
        // WriteRawStream with no further encoding.
        dict.Set("Length", new PdfInt(img.ImageData.Length));

        // The JPEG bytes are embedded as they are, and DCTDecode tells the reader to decode them
        // itself.
        writer.WriteRawStream(objNum, dict, img.ImageData);
    }

    private static void ParseJpegDimensions(byte[] data, out int width, out int height, out int components)
    {
        // These defaults are what the caller gets when the data is not a JPEG or holds no
        // supported SOF marker: a 1 by 1 image with three components.
        width = 1;
        height = 1;
        components = 3;

        // Quick JPEG SOF marker scan
        if (data.Length < 2 || data[0] != 0xFF || data[1] != 0xD8) return;

        // Scanning starts after the two-byte SOI marker FF D8.
        int pos = 2;
        // The pos + 4 bound leaves room to read the marker byte and its two-byte segment length.
        while (pos + 4 < data.Length)
        {
            // Bytes that do not start a marker, such as fill or stray data, are skipped one at a
            // time.
            if (data[pos] != 0xFF) { pos++; continue; }
            byte marker = data[pos + 1];

            // SOF0, SOF1, SOF2
            if (marker == 0xC0 || marker == 0xC1 || marker == 0xC2)
            {
                // An SOF segment holds a length (2 bytes), precision (1), height (2), width (2)
                // and component count (1) after the marker, so those fields sit at pos+5 through
                // pos+9; for example bytes 01 E0 at pos+5 give a height of 480.
                if (pos + 9 < data.Length)
                {
                    height = (data[pos + 5] << 8) | data[pos + 6];
                    width = (data[pos + 7] << 8) | data[pos + 8];
                    components = data[pos + 9];
                }
                // The scan stops at the first SOF marker, even when the segment is too short to
                // read and the defaults remain.
                return;
            }

            // Skip to next marker
            if (marker == 0xD8 || marker == 0xD9) { pos += 2; continue; }
            // A segment's length counts its own two length bytes but not the marker, hence the 2 +
            // segLen step.
            if (pos + 3 < data.Length)
            {
                int segLen = (data[pos + 2] << 8) | data[pos + 3];
                pos += 2 + segLen;
            }
            else break;
        }
    }

    private static bool PngHasAlpha(byte[] data)
    {
        // Only the colour type is used, and data without a readable IHDR reports type 2, so it is
        // never treated as having alpha.
        ParsePngIHDR(data, out _, out _, out int _, out int colorType);
        return colorType == 4 || colorType == 6; // GrayAlpha or RGBA
    }

    private static void ParsePngIHDR(byte[] data, out int width, out int height, out int bitDepth, out int colorType)
    {
        // The defaults describe a 1 by 1, 8-bit RGB image and are returned unchanged when the
        // header is missing or too short.
        width = 1; height = 1; bitDepth = 8; colorType = 2;
        // 29 bytes reach the interlace byte at offset 28: an 8-byte signature, 4 length bytes, 4
        // type bytes and 13 header bytes.
        if (data.Length < 29) return;
        // IHDR chunk starts at offset 8 (after 8-byte PNG signature): [length(4)][type(4)][data(13)]
        int offset = 8 + 4; // skip length; now at type
        if (Encoding.ASCII.GetString(data, offset, 4) != "IHDR") return;
        int dataStart = offset + 4;
        // Values above int.MaxValue turn negative in this cast, which the dimension check in
        // WritePngImage rejects.
        width = (int)ReadPngUint32(data, dataStart);
        height = (int)ReadPngUint32(data, dataStart + 4);
        bitDepth = data[dataStart + 8];
        colorType = data[dataStart + 9];
    }

    private static byte[] ExtractPngIdatData(byte[] data)
    {
        // A PNG's compressed stream may be split across several IDAT chunks, and they must be
        // joined in file order before inflating.
        var idatChunks = new List<byte[]>();
        int offset = 8; // skip PNG signature
        // Each chunk is a 4-byte length, a 4-byte type, the data and a 4-byte CRC; the CRC is
        // skipped without being checked.
        while (offset + 8 <= data.Length)
        {
            uint length = ReadPngUint32(data, offset);
            string chunkType = Encoding.ASCII.GetString(data, offset + 4, 4);
            if (chunkType == "IDAT")
            {
                int dataStart = offset + 8;
                // An IDAT whose declared data runs past the end of the buffer is left out, and the
                // bounds check below then ends the scan.
                if (dataStart + length <= data.Length)
                {
                    var chunkData = new byte[(int)length];
                    Array.Copy(data, dataStart, chunkData, 0, (int)length);
                    idatChunks.Add(chunkData);
                }
            }
            else if (chunkType == "IEND")
            {
                break;
            }
            // 12 = 4 (length) + 4 (type) + 4 (CRC after data)
            long remaining = data.Length - offset - 12L;
            // A length larger than what is left in the buffer ends the scan, so a corrupt length
            // cannot move the offset out of range.
            if (remaining < 0 || length > remaining) break;
            offset += 8 + (int)length + 4;
        }

        // The result is the concatenation of the collected chunks, and it is empty when no IDAT
        // chunk was found.
        int totalLength = 0;
        foreach (byte[] c in idatChunks) totalLength += c.Length;
        var result = new byte[totalLength];
        int pos = 0;
        foreach (byte[] c in idatChunks)
        {
            Array.Copy(c, 0, result, pos, c.Length);
            pos += c.Length;
        }
        return result;
    }

    /// <summary>
    /// PNG stores integers big-endian, so the first byte is the most significant; bytes 00 00 01 00
    /// read as 256.
    /// </summary>
    private static uint ReadPngUint32(byte[] data, int offset) =>
        (uint)((data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3]);

    /// <summary>Applies PNG row-filter reconstruction to decompressed IDAT data.</summary>
    private static byte[] PngUnfilter(byte[] rawData, int width, int height, int bytesPerPixel)
    {
        // Each input row is one filter-type byte followed by stride bytes, while the output drops
        // the filter bytes.
        int stride = width * bytesPerPixel;
        int rowStride = stride + 1; // 1 filter byte per row
        // The output starts zeroed, so rows or bytes that are missing from truncated input stay 0.
        var result = new byte[height * stride];

        for (int row = 0; row < height; row++)
        {
            int rowOffset = row * rowStride;
            // Reconstruction stops at the end of the input instead of failing, leaving the rest of
            // the image zeroed.
            if (rowOffset >= rawData.Length) break;
            byte filterType = rawData[rowOffset];
            int inputOffset = rowOffset + 1;
            int outputRowStart = row * stride;

            for (int col = 0; col < stride; col++)
            {
                if (inputOffset + col >= rawData.Length) break;
                byte curByte = rawData[inputOffset + col];
                // The neighbour bytes read already reconstructed output, one pixel to the left and
                // one row up, which is why rows are processed in order.
                byte leftByte = col >= bytesPerPixel ? result[outputRowStart + col - bytesPerPixel] : (byte)0;
                byte upByte = row > 0 ? result[outputRowStart - stride + col] : (byte)0;
                byte upLeftByte = (row > 0 && col >= bytesPerPixel)
                    ? result[outputRowStart - stride + col - bytesPerPixel]
                    : (byte)0;

                // Filter types 0 to 4 are None, Sub, Up, Average and Paeth, with byte arithmetic
                // wrapping mod 256: for Sub, 10 plus a left byte of 250 gives 260, stored as 4.
                // Unknown types pass their bytes through unchanged.
                byte reconstructed = filterType switch
                {
                    0 => curByte,
                    1 => (byte)(curByte + leftByte),
                    2 => (byte)(curByte + upByte),
                    3 => (byte)(curByte + (byte)((leftByte + upByte) / 2)),
                    4 => (byte)(curByte + PaethPredictor(leftByte, upByte, upLeftByte)),
                    _ => curByte
                };
                result[outputRowStart + col] = reconstructed;
            }
        }

        return result;
    }

    private static byte PaethPredictor(byte a, byte b, byte c)
    {
        // The predictor picks whichever neighbour is closest to left + up - upLeft; for a=10,
        // b=20, c=15, p is 15 with distances 5, 5 and 0, so c wins.
        int p = a + b - c;
        int pa = Math.Abs(p - a);
        int pb = Math.Abs(p - b);
        int pc = Math.Abs(p - c);
        // Ties prefer left over up and up over up-left, which is the order PNG requires.
        if (pa <= pb && pa <= pc) return a;
        if (pb <= pc) return b;
        return c;
    }

    /// <summary>Unfilters the seven Adam7 passes and places their pixels into full-size rows.</summary>
    private static byte[] PngDeinterlace(byte[] data, int width, int height, int bitsPerPixel, int bytesPerPixel)
    {
        // These arrays give each Adam7 pass's starting column and row and its column and row step,
        // so pass 0 takes every 8th pixel of every 8th row starting at (0, 0).
        int[] xs = { 0, 4, 0, 2, 0, 1, 0 }, ys = { 0, 0, 4, 0, 2, 0, 1 };
        int[] dx = { 8, 8, 4, 4, 2, 2, 1 }, dy = { 8, 8, 8, 4, 4, 2, 2 };
        // Output rows are packed to whole bytes without filter bytes; for example a width of 10 at
        // 1 bit per pixel needs (10 + 7) / 8 = 2 bytes per row.
        int rowBytes = (int)(((long)width * bitsPerPixel + 7) / 8);
        var result = new byte[(long)height * rowBytes];
        int offset = 0;
        for (int pass = 0; pass < 7; pass++)
        {
            // This counts the columns the pass covers: for a width of 10, pass 0 has (10 + 7) / 8
            // = 2 (columns 0 and 8) and pass 1, starting at 4, has (10 - 4 + 7) / 8 = 1.
            int pw = (width - xs[pass] + dx[pass] - 1) / dx[pass];
            int ph = (height - ys[pass] + dy[pass] - 1) / dy[pass];
            // Small images can leave a pass empty; an empty pass takes no bytes in the stream, so
            // the offset does not advance.
            if (pw <= 0 || ph <= 0) continue;
            int passRowBytes = (int)(((long)pw * bitsPerPixel + 7) / 8);
            // Passes are stored one after another, each as its own filtered sub-image with one
            // filter byte per row.
            int passLength = ph * (passRowBytes + 1);
            var passData = new byte[passLength];
            // A pass cut short by the end of the data is zero-padded instead of being rejected.
            if (offset < data.Length)
                Array.Copy(data, offset, passData, 0, Math.Min(passLength, data.Length - offset));
            offset += passLength;
            // The pass is unfiltered as a standalone image, and passRowBytes / bytesPerPixel gives
            // a width whose stride equals passRowBytes, which also holds for pixels under 8 bits,
            // where bytesPerPixel is 1.
            byte[] pixels = PngUnfilter(passData, passRowBytes / bytesPerPixel, ph, bytesPerPixel);
            for (int py = 0; py < ph; py++)
            {
                for (int px = 0; px < pw; px++)
                {
                    long srcBit = (long)py * passRowBytes * 8 + (long)px * bitsPerPixel;
                    // A pass pixel (px, py) lands at column xs + px·dx and row ys + py·dy of the
                    // full image, measured in bits so that packed sub-byte pixels are placed
                    // correctly.
                    long dstBit = (long)(ys[pass] + py * dy[pass]) * rowBytes * 8 + (long)(xs[pass] + px * dx[pass]) * bitsPerPixel;
                    for (int b = 0; b < bitsPerPixel; b++)
                    {
                        // Bits are copied most significant first and only set bits are ORed in,
                        // which works because the result array starts zeroed.
                        if ((pixels[(int)((srcBit + b) >> 3)] & (0x80 >> (int)((srcBit + b) & 7))) != 0)
                            result[(int)((dstBit + b) >> 3)] |= (byte)(0x80 >> (int)((dstBit + b) & 7));
                    }
                }
            }
        }
        return result;
    }

    /// <summary>Returns the PLTE chunk data, or an empty array when there is none.</summary>
    private static byte[] ExtractPngPalette(byte[] data)
    {
        int offset = 8;
        // This is the same chunk walk as for IDAT, but it returns on the first PLTE chunk.
        while (offset + 12 <= data.Length)
        {
            uint length = ReadPngUint32(data, offset);
            // A length that runs past the buffer ends the search, and the empty array is returned.
            if (length > data.Length - offset - 12L) break;
            if (Encoding.ASCII.GetString(data, offset + 4, 4) == "PLTE")
            {
                var palette = new byte[(int)length];
                Array.Copy(data, offset + 8, palette, 0, (int)length);
                return palette;
            }
            // 12 skips the length, type and CRC fields around the chunk data.
            offset += 12 + (int)length;
        }
        return Array.Empty<byte>();
    }

    private static void WritePngImage(PdfDocumentWriter writer, int objNum, int sMaskObjNum, PdfImageItem img)
    {
        // Invalid or missing header fields fall back to the IHDR parser's defaults before the
        // checks below.
        ParsePngIHDR(img.ImageData, out int width, out int height, out int bitDepth, out int colorType);
        // Offset 28 is the IHDR interlace byte, where 1 means Adam7 interlacing.
        bool interlaced = img.ImageData.Length >= 29 && img.ImageData[28] == 1;

        // The joined IDAT stream is inflated in one piece; the result is still filtered, with a
        // filter byte at the start of each row.
        byte[] rawIdat = ExtractPngIdatData(img.ImageData);
        byte[] decompressed = FlateCodec.Decompress(rawIdat);

        // Determine bytes per pixel based on color type
        // 0=Gray, 2=RGB, 3=Palette, 4=GrayAlpha, 6=RGBA
        int channels = colorType switch
        {
            0 => 1,   // Grayscale
            2 => 3,   // RGB
            3 => 1,   // Palette index
            4 => 2,   // Grayscale + Alpha
            6 => 4,   // RGBA
            _ => 3
        };
        // 16-bit samples take two bytes each. For example, RGBA at 16 bits gives 4 x 2 = 8 bytes
        // per pixel. Pixels under 8 bits count as one byte for filtering.
        int bytesPerPixel = Math.Max(1, channels * bitDepth / 8);

        // The declared dimensions must be covered by the decompressed image data
        if (width <= 0 || height <= 0)
            throw new InvalidDataException("PNG image has invalid dimensions.");
        // This is the packed row size in bytes before the filter byte; a 4-bit palette image 5
        // pixels wide needs (5 × 4 + 7) / 8 = 3 bytes.
        long minRowBytes = ((long)width * channels * Math.Max(bitDepth, 1) + 7) / 8;
        // The check rejects data too short to hold every filtered row, and sizes too large for one
        // array, before any buffer is allocated.
        if ((long)height * (minRowBytes + 1) > decompressed.Length ||
            (long)width * height * bytesPerPixel > Array.MaxLength)
            throw new InvalidDataException("PNG image dimensions do not match its image data.");

        // Both paths return packed rows of minRowBytes with no filter bytes; for a non-interlaced
        // 8-bit RGB image 100 pixels wide, 300 / 3 gives a unit width of 100 and a stride of 300.
        byte[] pixelData = interlaced
            ? PngDeinterlace(decompressed, width, height, channels * bitDepth, bytesPerPixel)
            : PngUnfilter(decompressed, (int)(minRowBytes / bytesPerPixel), height, bytesPerPixel);
        // 16-bit samples keep their high byte, so every image below is written at 8 bits
        // (BitsPerComponent 16 needs PDF 1.5; the writer declares 1.4).
        if (bitDepth == 16)
        {
            var high = new byte[pixelData.Length / 2];
            // PNG samples are big-endian, so each even byte is a sample's high byte, and halving
            // the buffer keeps one byte per sample.
            for (int i = 0; i < high.Length; i++) high[i] = pixelData[i * 2];
            pixelData = high;
        }

        // Colour types 6 and 4 are split into separate colour and alpha planes, because PDF
        // carries transparency in a separate soft-mask image.
        if (colorType == 6)
        {
            // RGBA: separate color and alpha
            int pixelCount = width * height;
            // This assumes pixelData holds 4 bytes per pixel, which is the layout after 16-bit
            // samples have been reduced to 8.
            var colorData = new byte[pixelCount * 3];
            var alphaData = new byte[pixelCount];
            for (int i = 0; i < pixelCount; i++)
            {
                colorData[i * 3] = pixelData[i * 4];
                colorData[i * 3 + 1] = pixelData[i * 4 + 1];
                colorData[i * 3 + 2] = pixelData[i * 4 + 2];
                alphaData[i] = pixelData[i * 4 + 3];
            }

            // Write alpha mask first (if object was pre-allocated)
            if (sMaskObjNum >= 0)
            {
                // Build reserves the mask number exactly when the colour type is 4 or 6, so within
                // these branches it is present when called from Build.
                var alphaCompressed = FlateCodec.Compress(alphaData);
                var alphaDict = new PdfDict();
                alphaDict.Set("Type", new PdfName("XObject"));
                alphaDict.Set("Subtype", new PdfName("Image"));
                alphaDict.Set("Width", new PdfInt(width));
                alphaDict.Set("Height", new PdfInt(height));
                alphaDict.Set("BitsPerComponent", new PdfInt(8));
                alphaDict.Set("ColorSpace", new PdfName("DeviceGray"));
                alphaDict.Set("Filter", new PdfName("FlateDecode"));
                alphaDict.Set("Length", new PdfInt(alphaCompressed.Length));
                writer.WriteRawStream(sMaskObjNum, alphaDict, alphaCompressed);
            }

            var colorCompressed = FlateCodec.Compress(colorData);
            var colorDict = new PdfDict();
            colorDict.Set("Type", new PdfName("XObject"));
            colorDict.Set("Subtype", new PdfName("Image"));
            colorDict.Set("Width", new PdfInt(width));
            colorDict.Set("Height", new PdfInt(height));
            colorDict.Set("BitsPerComponent", new PdfInt(8));
            colorDict.Set("ColorSpace", new PdfName("DeviceRGB"));
            colorDict.Set("Filter", new PdfName("FlateDecode"));
            colorDict.Set("Length", new PdfInt(colorCompressed.Length));
            // SMask ties the alpha plane to the colour image so the reader blends it; the mask
            // object itself carries no SMask.
            if (sMaskObjNum >= 0)
                colorDict.Set("SMask", new PdfRef(sMaskObjNum));

            writer.WriteRawStream(objNum, colorDict, colorCompressed);
        }
        else if (colorType == 4)
        {
            // GrayAlpha: separate gray and alpha
            int pixelCount = width * height;
            // Gray and alpha alternate byte by byte once samples are 8 bits, so even bytes are
            // gray and odd bytes are alpha.
            var grayData = new byte[pixelCount];
            var alphaData = new byte[pixelCount];
            for (int i = 0; i < pixelCount; i++)
            {
                grayData[i] = pixelData[i * 2];
                alphaData[i] = pixelData[i * 2 + 1];
            }

            if (sMaskObjNum >= 0)
            {
                var alphaCompressed = FlateCodec.Compress(alphaData);
                var alphaDict = new PdfDict();
                alphaDict.Set("Type", new PdfName("XObject"));
                alphaDict.Set("Subtype", new PdfName("Image"));
                alphaDict.Set("Width", new PdfInt(width));
                alphaDict.Set("Height", new PdfInt(height));
                alphaDict.Set("BitsPerComponent", new PdfInt(8));
                alphaDict.Set("ColorSpace", new PdfName("DeviceGray"));
                alphaDict.Set("Filter", new PdfName("FlateDecode"));
                alphaDict.Set("Length", new PdfInt(alphaCompressed.Length));
                writer.WriteRawStream(sMaskObjNum, alphaDict, alphaCompressed);
            }

            var grayCompressed = FlateCodec.Compress(grayData);
            var grayDict = new PdfDict();
            grayDict.Set("Type", new PdfName("XObject"));
            grayDict.Set("Subtype", new PdfName("Image"));
            grayDict.Set("Width", new PdfInt(width));
            grayDict.Set("Height", new PdfInt(height));
            grayDict.Set("BitsPerComponent", new PdfInt(8));
            grayDict.Set("ColorSpace", new PdfName("DeviceGray"));
            grayDict.Set("Filter", new PdfName("FlateDecode"));
            grayDict.Set("Length", new PdfInt(grayCompressed.Length));
            if (sMaskObjNum >= 0)
                grayDict.Set("SMask", new PdfRef(sMaskObjNum));

            writer.WriteRawStream(objNum, grayDict, grayCompressed);
        }
        else if (colorType == 0)
        {
            // Plain grayscale
            var compressed = FlateCodec.Compress(pixelData);
            var dict = new PdfDict();
            dict.Set("Type", new PdfName("XObject"));
            dict.Set("Subtype", new PdfName("Image"));
            dict.Set("Width", new PdfInt(width));
            dict.Set("Height", new PdfInt(height));
            // PDF image rows are also padded to whole bytes, so the packed minRowBytes rows can be
            // passed as they are.
            dict.Set("BitsPerComponent", new PdfInt(bitDepth > 8 ? 8 : bitDepth));
            dict.Set("ColorSpace", new PdfName("DeviceGray"));
            dict.Set("Filter", new PdfName("FlateDecode"));
            dict.Set("Length", new PdfInt(compressed.Length));
            writer.WriteRawStream(objNum, dict, compressed);
        }
        else
        {
            // RGB or other color type — write as DeviceRGB. Palette indices are expanded to
            // their RGB entries from the PLTE chunk.
            byte[] rgbData = pixelData;
            // Palette images become 8-bit RGB because each index is replaced by its three PLTE
            // bytes.
            if (colorType == 3)
            {
                byte[] palette = ExtractPngPalette(img.ImageData);
                // Pixels whose index falls past the end of the palette keep the array's zero value
                // and come out black.
                rgbData = new byte[width * height * 3];
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        int bit = x * bitDepth;
                        // For example, at 2 bits and x = 5 the bit offset is 10, so byte 1 of the
                        // row is used, shifted right by 8 - 2 - 2 = 4 and masked with 3; at 8 bits
                        // the shift is 0 and the mask is 255.
                        int index = (pixelData[y * (int)minRowBytes + (bit >> 3)] >> (8 - bitDepth - (bit & 7))) & ((1 << bitDepth) - 1);
                        for (int k = 0; k < 3 && index * 3 + k < palette.Length; k++)
                            rgbData[(y * width + x) * 3 + k] = palette[index * 3 + k];
                    }
                }
            }

            // Colour type 2 and any unlisted type reach this point with pixelData used unchanged
            // as DeviceRGB samples.
            var compressed = FlateCodec.Compress(rgbData);
            var dict = new PdfDict();
            dict.Set("Type", new PdfName("XObject"));
            dict.Set("Subtype", new PdfName("Image"));
            dict.Set("Width", new PdfInt(width));
            dict.Set("Height", new PdfInt(height));
            dict.Set("BitsPerComponent", new PdfInt(8));
            dict.Set("ColorSpace", new PdfName("DeviceRGB"));
            dict.Set("Filter", new PdfName("FlateDecode"));
            dict.Set("Length", new PdfInt(compressed.Length));
            writer.WriteRawStream(objNum, dict, compressed);
        }
    }

    // ========================================================
    // Shared helpers
    // ========================================================

    private static PdfArray BuildMediaBox(double width, double height) =>
        new(new List<PdfObj>
        {
            new PdfInt(0), new PdfInt(0),
            new PdfReal(width), new PdfReal(height)
        });

    /// <summary>
    /// Only the metadata fields that are set become entries, while Producer and CreationDate are
    /// always added.
    /// </summary>
    private static PdfDict BuildInfoDict(PdfMetadataModel meta)
    {
        var dict = new PdfDict();
        if (meta.Title != null) dict.Set("Title", new PdfStr(meta.Title));
        if (meta.Author != null) dict.Set("Author", new PdfStr(meta.Author));
        if (meta.Subject != null) dict.Set("Subject", new PdfStr(meta.Subject));
        if (meta.Creator != null) dict.Set("Creator", new PdfStr(meta.Creator));
        if (meta.Keywords != null) dict.Set("Keywords", new PdfStr(meta.Keywords));
        dict.Set("Producer", new PdfStr("Seltevan.PdfEditor"));
        // The date uses PDF's D: prefix with a UTC timestamp and a trailing Z, formatted with the
        // invariant culture so digits and separators do not depend on the machine.
        dict.Set("CreationDate", new PdfStr(string.Format(CultureInfo.InvariantCulture, "D:{0:yyyyMMddHHmmss}Z", DateTime.UtcNow)));
        return dict;
    }

    /// <summary>
    /// This must test the same five fields BuildInfoDict writes; otherwise an Info object could be
    /// reserved with nothing to put in it, or metadata could be skipped.
    /// </summary>
    private static bool HasMetadata(PdfMetadataModel meta) =>
        meta.Title != null || meta.Author != null || meta.Subject != null ||
        meta.Creator != null || meta.Keywords != null;

    /// <summary>Escapes special characters inside a PDF string literal.</summary>
    private static string EscapePdfString(string text)
    {
        // Each parenthesis and backslash gets a leading backslash, so "a(b)" becomes "a\(b\)" and
        // the literal stays balanced; all other characters are copied unchanged.
        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            if (c == '(' || c == ')' || c == '\\')
                sb.Append('\\');
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>Formats a double for use in PDF content streams (invariant culture, max 4 decimals).</summary>
    private static string Fmt(double v)
    {
        // Use invariant culture, strip trailing zeros
        if (v == Math.Floor(v) && Math.Abs(v) < 1e15)
            return ((long)v).ToString(CultureInfo.InvariantCulture);
        // Integral values below 1e15 are written as plain integers, so 12.0 becomes "12"; other
        // values get at most four decimals with trailing zeros dropped, so 2.25 stays "2.25" and
        // 1/3 becomes "0.3333".
        return v.ToString("0.####", CultureInfo.InvariantCulture);
    }
}
