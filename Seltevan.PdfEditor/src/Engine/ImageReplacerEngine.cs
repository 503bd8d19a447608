/*
 * Lists the image XObjects of a parsed PDF and builds new stream contents for chosen ones.
 * FindImages walks each page's XObject resources breadth-first, descending into Form XObjects. It
 * records each distinct image once, with its page numbers, a byte array for thumbnails and mask
 * links between images. JPEG and JPEG2000 images keep their stored bytes; other images are decoded
 * and, where their sizes allow, wrapped into a BMP. ReplaceImages takes one JPEG or PNG byte array
 * and builds an ImageStreamReplacement for each target object number that resolves to a stream.
 * JPEG bytes stay encoded under DCTDecode, while a PNG is decoded to 8-bit gray or RGB and given
 * white rows at the bottom.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Seltevan.PdfEditor.Engine
{
    /// <summary>
    /// Finds image XObjects in PDF page resources and replaces image XObject stream data
    /// with user-provided image bytes (JPEG or PNG).
    /// </summary>
    internal static class ImageReplacerEngine
    {
        /// <summary>
        /// Number of white rows added below every PNG replacement. DecodePngToRgb counts these rows
        /// in its size limit, so both places depend on this one value.
        /// </summary>
        private const int BottomPaddingRows = 2;

        /// <summary>
        /// Scans all pages for Image XObjects and returns metadata + decoded pixel data for thumbnail display.
        /// </summary>
        public static List<PdfImageInfo> FindImages(PdfDocument doc)
        {
            // Keyed by image object number. The tuple read back by TryGetValue is a copy, but its
            // page list is the same list object, so adding to it updates the stored entry.
            var seenRefs = new Dictionary<int, (PdfImageInfo info, List<int> pages)>();
            // Object numbers in first-seen order. This order fixes each image's Index.
            var orderedObjNums = new List<int>();
            // Maps the object number of an owning image to the object numbers its SMask and Mask
            // entries point at.
            var maskRefs = new Dictionary<int, List<int>>();

            foreach (var page in doc.Pages)
            {
                PdfObj resObj = doc.GetInheritedAttribute(page.PageDict, "Resources");
                // A page without a Resources dictionary contributes no images.
                if (!(resObj is PdfDict resDict)) continue;

                // Queue of XObject dictionaries still to scan, each with its form nesting depth (0
                // for the page's own XObject dictionary).
                var pending = new Queue<(PdfDict dict, int depth)>();
                // Created anew for each page. Within a page it stops a form, including a
                // self-referencing one, from being entered twice. A form shared by several pages
                // is walked once per page, so its images collect every page number.
                var visitedForms = new HashSet<int>();

                if (doc.ResolveIfRef(resDict.Get("XObject")) is PdfDict rootXObjs)
                    pending.Enqueue((rootXObjs, 0));

                while (pending.Count > 0)
                {
                    var (xObjs, depth) = pending.Dequeue();
                    foreach (var kv in xObjs.Entries)
                    {
                        // Direct (non-reference) entries are skipped because images are identified
                        // by object number.
                        if (!(kv.Value is PdfRef r)) continue;
                        var obj = doc.ResolveObject(r);
                        if (!(obj is PdfStream stream)) continue;

                        var subtype = stream.Dict.GetName("Subtype");
                        if (subtype == "Form")
                        {
                            // Forms found at depth 8 or deeper are not opened. The root dictionary
                            // is depth 0, a form inside it queues depth 1, and so on, so at most
                            // eight levels of nested form dictionaries are scanned.
                            if (depth >= 8 || !visitedForms.Add(r.ObjNum)) continue;
                            var formRes = doc.ResolveIfRef(stream.Dict.Get("Resources")) as PdfDict;
                            var innerXObjs = formRes != null
                                ? doc.ResolveIfRef(formRes.Get("XObject")) as PdfDict
                                : null;
                            if (innerXObjs != null)
                            {
                                pending.Enqueue((innerXObjs, depth + 1));
                            }
                        }
                        else if (subtype == "Image")
                        {
                            // An image already met, on an earlier page or earlier on this page,
                            // only gains a page number. Its metadata and mask links come from the
                            // first sighting.
                            if (seenRefs.TryGetValue(r.ObjNum, out var existing))
                            {
                                existing.pages.Add(page.PageNumber);
                                continue;
                            }

                            // Missing Width, Height or BitsPerComponent become 0. BuildBmpBytes
                            // then returns the decoded bytes without a BMP header.
                            int w = (int)(stream.Dict.GetInt("Width") ?? 0);
                            int h = (int)(stream.Dict.GetInt("Height") ?? 0);
                            int bpc = (int)(stream.Dict.GetInt("BitsPerComponent") ?? 0);
                            string colorSpace = MapColorSpace(stream.Dict, doc);
                            string format = MapFilter(stream.Dict);

                            byte[] pixelData;
                            // JPEG and JPEG2000 data is handed on still encoded.
                            if (format == "JPEG") pixelData = stream.RawData;
                            else if (format == "JPEG2000") pixelData = stream.RawData;
                            else
                            {
                                // Any exception while decoding or wrapping falls back to the raw
                                // stream bytes, so one unreadable image does not stop the scan.
                                try { pixelData = BuildBmpBytes(stream.GetDecodedData(), w, h, bpc, colorSpace); }
                                catch { pixelData = stream.RawData; }
                            }

                            var imgInfo = new PdfImageInfo
                            {
                                PixelWidth = w, PixelHeight = h,
                                ColorSpace = colorSpace, Format = format,
                                BitsPerComponent = bpc, Data = pixelData
                            };
                            seenRefs[r.ObjNum] = (imgInfo, new List<int> { page.PageNumber });
                            orderedObjNums.Add(r.ObjNum);

                            // Track explicit /SMask and /Mask references.
                            if (stream.Dict.Get("SMask") is PdfRef smaskRef)
                                AddMaskRef(maskRefs, r.ObjNum, smaskRef.ObjNum);
                            if (stream.Dict.Get("Mask") is PdfRef maskRef)
                                AddMaskRef(maskRefs, r.ObjNum, maskRef.ObjNum);
                        }
                    }
                }
            }

            // Assign sequential 0-based indices
            var result = new List<PdfImageInfo>();
            // Indices follow first sighting across pages in page order. An image first met on page
            // 3 gets a higher index than every image first met on pages 1 and 2.
            for (int i = 0; i < orderedObjNums.Count; i++)
            {
                var data = seenRefs[orderedObjNums[i]];
                data.info.Index = i;
                data.info.PageNumbers = data.pages.ToArray();
                data.info.ObjectNumber = orderedObjNums[i];
                result.Add(data.info);
            }

            // Determine IsMask — flag any image that has an exact match among the maskRefs.
            // maskRefs maps an object number → list of referenced (mask) object numbers.
            FlagMasks(result, orderedObjNums, maskRefs);

            return result;
        }

        /// <summary>
        /// Records that ownerObjNum has an SMask/Mask of maskObjNum.
        /// </summary>
        private static void AddMaskRef(
            Dictionary<int, List<int>> maskRefs, int ownerObjNum, int maskObjNum)
        {
            // The list is created on first use, with capacity 2 because an image has at most one
            // SMask and one Mask entry.
            if (!maskRefs.TryGetValue(ownerObjNum, out var list))
            {
                list = new List<int>(2);
                maskRefs[ownerObjNum] = list;
            }
            list.Add(maskObjNum);
        }

        /// <summary>
        /// Walk result and mark any image whose ObjNum is referenced as an SMask/Mask by
        /// another image. Only flags images that have explicit mask references in the PDF.
        /// </summary>
        private static void FlagMasks(
            List<PdfImageInfo> result, List<int> indexOrder,
            Dictionary<int, List<int>> maskRefs)
        {
            // With no recorded mask references, no image can be flagged.
            if (maskRefs.Count == 0) return;

            // Build a fast lookup: objNum → result index
            var objNumToIndex = new Dictionary<int, int>(indexOrder.Count);
            for (int i = 0; i < indexOrder.Count; i++)
                objNumToIndex[indexOrder[i]] = i;

            // Owners are visited in index order. Together with the IsMask check below, this means
            // a mask shared by two images keeps the lower owner index in MaskOfIndex.
            for (int idx = 0; idx < indexOrder.Count; idx++)
            {
                if (!maskRefs.TryGetValue(indexOrder[idx], out var refs)) continue;
                foreach (var maskObjNum in refs)
                {
                    // A mask object that never appeared in any XObject dictionary has no index in
                    // result and is skipped. maskIdx != idx stops an image that names itself as
                    // its mask from being flagged.
                    if (objNumToIndex.TryGetValue(maskObjNum, out var maskIdx) && maskIdx != idx)
                    {
                        var info = result[maskIdx];
                        if (!info.IsMask)
                        {
                            info.IsMask = true;
                            info.MaskOfIndex = idx;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces matching image XObject stream data with user-provided image bytes.
        /// </summary>
        public static List<ImageStreamReplacement> ReplaceImages(
            PdfDocument doc, byte[] replacement, HashSet<int> targetObjNums)
        {
            var result = new List<ImageStreamReplacement>();

            // The format is decided once from the leading bytes (JPEG start-of-image, PNG
            // signature) and applies to every target.
            bool isJpeg = replacement.Length >= 2 && replacement[0] == 0xFF && replacement[1] == 0xD8;
            bool isPng = replacement.Length >= 4 && replacement[0] == 0x89 && replacement[1] == 0x50 &&
                         replacement[2] == 0x4E && replacement[3] == 0x47;

            foreach (var targetObjNum in targetObjNums)
            {
                // Targets missing from the xref table, or not resolving to a stream, are skipped.
                // Because the format check only throws inside the loop, bytes of an unknown format
                // produce an empty list when no target is valid.
                if (!doc.XrefTable.ContainsKey(targetObjNum)) continue;
                if (!(doc.ResolveObject(new PdfRef(targetObjNum, 0)) is PdfStream)) continue;

                ImageStreamReplacement streamReplacement;

                if (isJpeg)
                {
                    // Every JPEG replacement refers to the same replacement array as its
                    // NewStreamData.
                    streamReplacement = BuildJpegReplacement(targetObjNum, replacement);
                }
                else if (isPng)
                {
                    // A PNG is decoded again for each target, and each target gets its own padded
                    // pixel buffer.
                    streamReplacement = BuildPngReplacementWithPadding(targetObjNum, replacement);
                }
                else
                {
                    throw new ArgumentException(
                        "Replacement image must be JPEG (FF D8) or PNG (89 50 4E 47) format.");
                }

                result.Add(streamReplacement);
            }

            return result;
        }

        /// <summary>
        /// Builds a JPEG replacement: store raw JPEG bytes with DCTDecode filter.
        /// </summary>
        private static ImageStreamReplacement BuildJpegReplacement(int objNum, byte[] jpegData)
        {
            // When no SOF0–SOF2 marker is found, the defaults from ParseJpegDimensions apply: 1×1
            // with 3 components.
            ParseJpegDimensions(jpegData, out int w, out int h, out int components);

            // The component count from the SOF header chooses the colour space. 1 gives gray, 4
            // gives CMYK, and any other count, including 3, gives RGB.
            string colorSpace = components == 1 ? "DeviceGray"
                : components == 4 ? "DeviceCMYK"
                : "DeviceRGB";

            var dict = new PdfDict();
            dict.Set("Type", new PdfName("XObject"));
            dict.Set("Subtype", new PdfName("Image"));
            dict.Set("Width", new PdfInt(w));
            dict.Set("Height", new PdfInt(h));
            // Set to 8 whatever the precision byte of the SOF header holds.
            dict.Set("BitsPerComponent", new PdfInt(8));
            dict.Set("ColorSpace", new PdfName(colorSpace));
            dict.Set("Filter", new PdfName("DCTDecode"));
            // Length is the size of the encoded JPEG, since the bytes are stored as they are.
            dict.Set("Length", new PdfInt(jpegData.Length));

            return new ImageStreamReplacement
            {
                ObjNum = objNum,
                NewDict = dict,
                NewStreamData = jpegData,
                IsRawStream = true
            };
        }

        /// <summary>
        /// Builds a PNG replacement: decompress PNG, unfilter, and store as pixel data.
        /// </summary>
        private static ImageStreamReplacement BuildPngReplacement(int objNum, byte[] pngData)
        {
            // Same decoding as the padded variant, but the image keeps its own height.
            DecodePngToRgb(pngData, out int w, out int h, out byte[] pixels, out string colorSpace);
            return BuildRawPixelReplacement(objNum, pixels, w, h, colorSpace);
        }

        /// <summary>
        /// Builds a PNG replacement with BottomPaddingRows rows of white padding at the bottom.
        /// </summary>
        private static ImageStreamReplacement BuildPngReplacementWithPadding(int objNum, byte[] pngData)
        {
            DecodePngToRgb(pngData, out int w, out int h, out byte[] pixels, out string colorSpace);

            // Resize pixels to include BottomPaddingRows at the bottom.
            // New height = h + BottomPaddingRows; the bottom BottomPaddingRows rows are white (fill border).
            // Pixel count per row: w * (1 for Gray, 3 for RGB)
            // DecodePngToRgb only yields DeviceGray or DeviceRGB, so 1 or 3 bytes per pixel covers
            // every case. Example: 100x50 RGB gives 300-byte rows and 52*300 = 15600 bytes.
            int bpp = colorSpace == "DeviceGray" ? 1 : 3;
            int newH = h + BottomPaddingRows;
            int rowBytes = w * bpp;
            var padded = new byte[newH * rowBytes];
            // Copy original pixels at top
            System.Array.Copy(pixels, 0, padded, 0, pixels.Length);
            // Fill padding rows with white (0xFF)
            for (int i = pixels.Length; i < padded.Length; i++)
                padded[i] = 0xFF;

            return BuildRawPixelReplacement(objNum, padded, w, newH, colorSpace);
        }

        /// <summary>
        /// Flattens RGBA pixel data to 3-channel RGB by alpha-blending against white.
        /// </summary>
        internal static byte[] FlattenAlpha(byte[] rgba, int width, int height)
        {
            // Expects 4 bytes per pixel in R, G, B, A order. The cast truncates instead of
            // rounding. Alpha 0 gives white, alpha 255 keeps the colour, and alpha 51 with a
            // channel value of 100 gives about 0.2·100 + 0.8·255 = 224.
            int pixelCount = width * height;
            var rgb = new byte[pixelCount * 3];
            for (int i = 0; i < pixelCount; i++)
            {
                double a = rgba[i * 4 + 3] / 255.0;
                rgb[i * 3]     = (byte)(a * rgba[i * 4]     + (1.0 - a) * 255.0);
                rgb[i * 3 + 1] = (byte)(a * rgba[i * 4 + 1] + (1.0 - a) * 255.0);
                rgb[i * 3 + 2] = (byte)(a * rgba[i * 4 + 2] + (1.0 - a) * 255.0);
            }
            return rgb;
        }

        /// <summary>
        /// Flatten grayscale+alpha (colorType 4) against white background →
        /// grayscale-only bytes (one per pixel).
        /// </summary>
        private static byte[] FlattenGrayAlpha(byte[] grayAlpha, int width, int height)
        {
            int pixelCount = width * height;
            var gray = new byte[pixelCount];
            for (int i = 0; i < pixelCount; i++)
            {
                // Expects 2 bytes per pixel, gray then alpha, and blends each pixel toward white
                // the same way FlattenAlpha does.
                double a = grayAlpha[i * 2 + 1] / 255.0;
                gray[i] = (byte)(a * grayAlpha[i * 2] + (1.0 - a) * 255.0);
            }
            return gray;
        }

        /// <summary>
        /// Decodes a PNG file to raw RGB or Grayscale pixel data.
        /// Handles colorType 0 (Gray), colorType 2 (RGB), colorType 3 (Indexed/Palette),
        /// colorType 4 (GrayAlpha), and colorType 6 (RGBAlpha).
        /// Palette-indexed images are expanded to RGB; alpha is flattened against white.
        /// </summary>
        /// <param name="pngData">PNG file bytes</param>
        /// <param name="width">Output width in pixels</param>
        /// <param name="height">Output height in pixels</param>
        /// <param name="pixels">Decoded pixel data</param>
        /// <param name="colorSpace">"DeviceGray" or "DeviceRGB"</param>
        private static void DecodePngToRgb(
            byte[] pngData, out int width, out int height,
            out byte[] pixels, out string colorSpace)
        {
            // ParsePngIHDR falls back to 1×1, 8-bit, colour type 2 when the file is too short or
            // has no IHDR at byte 8. Such input passes the checks below and must then satisfy the
            // size check.
            ParsePngIHDR(pngData, out width, out height, out int bitDepth, out int colorType, out int interlace);

            if (interlace != 0)
                throw new NotSupportedException(
                    "Interlaced (Adam7) PNG replacement images are not supported. " +
                    "Re-save the PNG without interlacing.");

            // Only 8-bit samples are accepted; 1-, 2-, 4- and 16-bit PNGs are rejected instead of
            // converted.
            if (bitDepth != 8)
                throw new NotSupportedException(
                    $"PNG replacement images with bit depth {bitDepth} are not supported. " +
                    "Only 8-bit-per-channel PNGs are supported.");

            if (colorType != 0 && colorType != 2 && colorType != 3 && colorType != 4 && colorType != 6)
                throw new ArgumentException($"Unsupported PNG color type {colorType} in replacement image.");

            // The IDAT chunks are joined before inflating because one zlib stream may be split
            // across several IDAT chunks.
            byte[] compressedData = ExtractPngIdatData(pngData);
            byte[] rawData = FlateCodec.Decompress(compressedData);

            // Bytes per pixel for 8-bit samples. PngUnfilter also uses it as the distance to the
            // left neighbour.
            int bytesPerPixel;
            switch (colorType)
            {
                case 0: bytesPerPixel = 1; break; // Grayscale: 1 byte
                case 2: bytesPerPixel = 3; break; // RGB: R, G, B
                case 3: bytesPerPixel = 1; break; // Indexed: 1 byte per pixel (palette index)
                case 4: bytesPerPixel = 2; break; // Grayscale+Alpha: 2 bytes per pixel
                case 6: bytesPerPixel = 4; break; // RGBA: R, G, B, A
                default: throw new ArgumentException($"Unsupported PNG color type {colorType}.");
            }

            // Each scanline carries one leading filter byte, hence the +1. A 10×4 RGB image needs
            // at least 4·(30+1) = 124 inflated bytes. The last test checks that the padded output
            // at 3 bytes per pixel fits in one array, and the long casts keep these products from
            // overflowing.
            if (width <= 0 || height <= 0 ||
                (long)height * ((long)width * bytesPerPixel + 1) > rawData.Length ||
                ((long)height + BottomPaddingRows) * width * 3 > Array.MaxLength)
                throw new ArgumentException(
                    "PNG replacement image dimensions do not match its image data.");

            // The samples stay in the PNG's own layout (gray, gray+alpha, index, RGB or RGBA).
            byte[] unfiltered = PngUnfilter(rawData, width, height, bytesPerPixel);

            // Every branch leaves 1 byte per pixel (DeviceGray) or 3 bytes per pixel (DeviceRGB),
            // which is the layout BuildPngReplacementWithPadding relies on.
            if (colorType == 6)
            {
                pixels = FlattenAlpha(unfiltered, width, height);
                colorSpace = "DeviceRGB";
            }
            else if (colorType == 4)
            {
                // Grayscale + alpha: flatten per pixel → 1-byte grayscale
                pixels = FlattenGrayAlpha(unfiltered, width, height);
                colorSpace = "DeviceGray";
            }
            else if (colorType == 3)
            {
                // Indexed: expand palette indices to RGB
                pixels = ExpandPaletteToRgb(pngData, unfiltered, width, height);
                colorSpace = "DeviceRGB";
            }
            else if (colorType == 0)
            {
                // Grayscale: pass through as DeviceGray, no expansion needed
                pixels = unfiltered;
                colorSpace = "DeviceGray";
            }
            else
            {
                // Colour type 2 is already 8-bit RGB.
                pixels = unfiltered;
                colorSpace = "DeviceRGB";
            }
        }

        /// <summary>
        /// Expands palette-indexed PNG pixel data (1 byte per pixel = palette index)
        /// to 3-bytes-per-pixel RGB using the PLTE chunk. Also applies tRNS transparency
        /// by flattening against white.
        /// </summary>
        private static byte[] ExpandPaletteToRgb(
            byte[] pngData, byte[] indices, int width, int height)
        {
            // PLTE stores 3 bytes (R, G, B) per entry, so fewer than 3 bytes means no usable
            // colour.
            byte[] plte = FindPngChunk(pngData, "PLTE");
            if (plte == null || plte.Length < 3)
                throw new ArgumentException(
                    "Palette-indexed PNG replacement image is missing its PLTE chunk.");

            // tRNS is optional and may have fewer entries than the palette. Entries without a tRNS
            // value are treated as opaque.
            byte[] trns = FindPngChunk(pngData, "tRNS");
            int paletteEntries = plte.Length / 3;
            int pixelCount = width * height;
            var rgb = new byte[pixelCount * 3];

            for (int i = 0; i < pixelCount; i++)
            {
                // Missing indices and indices past the palette's end both fall back to entry 0
                // instead of throwing.
                int idx = i < indices.Length ? indices[i] : 0;
                if (idx >= paletteEntries) idx = 0; // safety clamp

                byte r = plte[idx * 3];
                byte g = plte[idx * 3 + 1];
                byte b = plte[idx * 3 + 2];

                // Blends the palette colour toward white with the entry's alpha, truncating like
                // FlattenAlpha.
                if (trns != null && idx < trns.Length && trns[idx] < 255)
                {
                    double alpha = trns[idx] / 255.0;
                    r = (byte)(alpha * r + (1.0 - alpha) * 255.0);
                    g = (byte)(alpha * g + (1.0 - alpha) * 255.0);
                    b = (byte)(alpha * b + (1.0 - alpha) * 255.0);
                }

                rgb[i * 3]     = r;
                rgb[i * 3 + 1] = g;
                rgb[i * 3 + 2] = b;
            }

            return rgb;
        }

        /// <summary>
        /// Bilinear-interpolation resampling for row-major 8-bit-per-channel
        /// pixel buffers (RGB = 3 channels per pixel, Gray = 1).
        /// Output dimensions are dstW × dstH.
        /// </summary>
        internal static byte[] BilinearResize(
            byte[] src, int srcW, int srcH, int dstW, int dstH, int channels)
        {
            var dst = new byte[dstW * dstH * channels];
            // Each destination pixel maps to source position x·srcW/dstW, aligned at the top-left
            // corner. With srcW 4 and dstW 3, x = 2 maps to 2.667, so it blends columns 2 and 3
            // with weight 0.667 on column 3.
            double xRatio = (double)srcW / dstW;
            double yRatio = (double)srcH / dstH;

            for (int y = 0; y < dstH; y++)
            {
                double srcY = y * yRatio;
                int y0 = (int)srcY;
                int y1 = System.Math.Min(y0 + 1, srcH - 1);
                double yFrac = srcY - y0;

                for (int x = 0; x < dstW; x++)
                {
                    double srcX = x * xRatio;
                    int x0 = (int)srcX;
                    int x1 = System.Math.Min(x0 + 1, srcW - 1);
                    double xFrac = srcX - x0;

                    int dstOff = (y * dstW + x) * channels;

                    for (int c = 0; c < channels; c++)
                    {
                        double v00 = src[(y0 * srcW + x0) * channels + c];
                        double v01 = src[(y0 * srcW + x1) * channels + c];
                        double v10 = src[(y1 * srcW + x0) * channels + c];
                        double v11 = src[(y1 * srcW + x1) * channels + c];

                        double top = v00 + (v01 - v00) * xFrac;
                        double bot = v10 + (v11 - v10) * xFrac;
                        double val = top + (bot - top) * yFrac;

                        // Rounds half up and clamps to the 0–255 range of a byte.
                        dst[dstOff + c] = (byte)System.Math.Max(0, System.Math.Min(255, (int)(val + 0.5)));
                    }
                }
            }

            return dst;
        }

        /// <summary>
        /// Builds a replacement for raw RGB or Grayscale pixel data.
        /// </summary>
        private static ImageStreamReplacement BuildRawPixelReplacement(
            int objNum, byte[] pixelData, int width, int height, string colorSpace)
        {
            // Unlike the JPEG path, this dictionary sets no Filter and no Length. The data is
            // uncompressed 8-bit samples and IsRawStream is false.
            var dict = new PdfDict();
            dict.Set("Type", new PdfName("XObject"));
            dict.Set("Subtype", new PdfName("Image"));
            dict.Set("Width", new PdfInt(width));
            dict.Set("Height", new PdfInt(height));
            dict.Set("BitsPerComponent", new PdfInt(8));
            dict.Set("ColorSpace", new PdfName(colorSpace));

            return new ImageStreamReplacement
            {
                ObjNum = objNum,
                NewDict = dict,
                NewStreamData = pixelData,
                IsRawStream = false
            };
        }

        #region PDF Metadata Helpers

        /// <summary>
        /// Turns the ColorSpace entry into the label used by PdfImageInfo and BuildBmpBytes. Device
        /// spaces shorten to RGB, Gray or CMYK; other names pass through unchanged, and a missing
        /// or unrecognised entry gives "Unknown".
        /// </summary>
        private static string MapColorSpace(PdfDict dict, PdfDocument doc)
        {
            var csObj = dict.Get("ColorSpace");
            if (csObj == null) return "Unknown";

            var resolved = doc.ResolveIfRef(csObj);
            if (resolved is PdfName name)
            {
                if (name.Value == "DeviceRGB") return "RGB";
                if (name.Value == "DeviceGray") return "Gray";
                if (name.Value == "DeviceCMYK") return "CMYK";
                return name.Value;
            }
            // For array colour spaces the first element names the family, such as ICCBased or
            // Indexed.
            if (resolved is PdfArray arr && arr.Count > 0 && arr[0] is PdfName first)
            {
                // ICCBased spaces are labelled by the /N component count of their profile stream,
                // defaulting to RGB when it is missing.
                if (first.Value == "ICCBased")
                {
                    var icc = arr.Count > 1 ? doc.ResolveIfRef(arr[1]) as PdfStream : null;
                    var n = icc?.Dict.GetInt("N");
                    if (n == 1) return "Gray";
                    if (n == 4) return "CMYK";
                    return "RGB";
                }
                if (first.Value == "Indexed") return "Indexed";
                return first.Value;
            }
            return "Unknown";
        }

        /// <summary>
        /// For a filter array only the first filter counts. [/FlateDecode /DCTDecode] gives
        /// "Flate", so FindImages decodes that stream instead of passing its bytes on as JPEG.
        /// </summary>
        private static string MapFilter(PdfDict dict)
        {
            var filter = dict.GetName("Filter");
            if (filter == null)
            {
                var arr = dict.GetArray("Filter");
                if (arr != null && arr.Count > 0)
                    filter = (arr[0] as PdfName)?.Value;
            }

            if (filter == null) return "Raw";
            if (filter == "DCTDecode") return "JPEG";
            if (filter == "FlateDecode") return "Flate";
            if (filter == "JPXDecode") return "JPEG2000";
            return filter;
        }

        /// <summary>
        /// Gets the width and height of the replacement image from its raw bytes.
        /// </summary>
        internal static void GetReplacementDimensions(byte[] replacementImage,
            out int width, out int height)
        {
            // Uses the same signature tests as ReplaceImages. Input that is neither JPEG nor PNG
            // reports 1×1.
            bool isJpeg = replacementImage.Length >= 2 &&
                          replacementImage[0] == 0xFF && replacementImage[1] == 0xD8;
            bool isPng = replacementImage.Length >= 4 &&
                         replacementImage[0] == 0x89 && replacementImage[1] == 0x50 &&
                         replacementImage[2] == 0x4E && replacementImage[3] == 0x47;

            width = 1;
            height = 1;

            if (isJpeg)
            {
                ParseJpegDimensions(replacementImage, out width, out height, out _);
            }
            else if (isPng)
            {
                ParsePngIHDR(replacementImage, out width, out height, out _, out _, out _);
            }
        }

        /// <summary>
        /// Parses JPEG dimensions from SOF marker.
        /// </summary>
        internal static void ParseJpegDimensions(byte[] data, out int width, out int height, out int components)
        {
            // Defaults returned when the data is not a JPEG or no frame header is reached.
            width = 1; height = 1; components = 3;

            if (data.Length < 2 || data[0] != 0xFF || data[1] != 0xD8)
                return;

            int i = 2;
            // The bound keeps the marker byte and the two length bytes inside the array.
            while (i + 4 < data.Length)
            {
                // Bytes other than 0xFF are stepped over one at a time until a marker is found
                // again.
                if (data[i] != 0xFF) { i++; continue; }

                byte marker = data[i + 1];

                // SOF0, SOF1 and SOF2 frame headers. After the marker come length (2 bytes),
                // precision (1), height (2), width (2) and component count (1), hence offsets 5 to
                // 9. A truncated header leaves the defaults.
                if (marker == 0xC0 || marker == 0xC1 || marker == 0xC2)
                {
                    if (i + 9 < data.Length)
                    {
                        height = (data[i + 5] << 8) | data[i + 6];
                        width = (data[i + 7] << 8) | data[i + 8];
                        components = data[i + 9];
                    }
                    return;
                }

                // SOI and EOI markers carry no length field.
                if (marker == 0xD8 || marker == 0xD9)
                {
                    i += 2;
                    continue;
                }

                // The big-endian segment length counts its own two bytes, so 2 + segLen moves past
                // the marker and the whole segment. A segment of length 16 at i = 2 moves i to 20.
                int segLen = (data[i + 2] << 8) | data[i + 3];
                i += 2 + segLen;
            }
        }

        /// <summary>
        /// Parses PNG IHDR chunk for dimensions, depth, and interlace.
        /// </summary>
        internal static void ParsePngIHDR(byte[] data,
            out int width, out int height, out int bitDepth, out int colorType, out int interlace)
        {
            // Defaults returned when the data is too short or IHDR is not the first chunk.
            width = 1; height = 1; bitDepth = 8; colorType = 2; interlace = 0;

            // 29 bytes covers the 8-byte signature, chunk length (4), chunk type (4) and the
            // 13-byte IHDR body.
            if (data.Length < 29) return;
            int ihdrStart = 8;
            string tag = Encoding.ASCII.GetString(data, ihdrStart + 4, 4);
            if (tag != "IHDR") return;

            // IHDR data starts at byte 16. Compression and filter method (p+10, p+11) are not
            // read, and interlace is the last byte at p+12.
            int p = ihdrStart + 8;
            // Casting uint to int turns widths or heights above int.MaxValue negative, which the
            // width <= 0 / height <= 0 check in DecodePngToRgb rejects.
            width = (int)ReadPngUint32(data, p);
            height = (int)ReadPngUint32(data, p + 4);
            bitDepth = data[p + 8];
            colorType = data[p + 9];
            interlace = data[p + 12];
        }

        /// <summary>
        /// Extracts a PNG chunk by its 4-letter type string (e.g. "PLTE", "tRNS").
        /// Returns the chunk data bytes (excluding length/type/CRC), or null if not found.
        /// </summary>
        internal static byte[] FindPngChunk(byte[] data, string type)
        {
            // The walk starts after the 8-byte signature. Each chunk is 4 length bytes, 4 type
            // bytes, its data and 4 CRC bytes.
            int offset = 8;
            while (offset + 8 <= data.Length)
            {
                uint chunkLength = ReadPngUint32(data, offset);
                string chunkType = Encoding.ASCII.GetString(data, offset + 4, 4);

                if (chunkType == type)
                {
                    int dataStart = offset + 8;
                    // Adding an int and a uint gives a long, so this bound cannot overflow. A
                    // matching chunk cut short by the end of the file yields null.
                    if (dataStart + chunkLength <= data.Length)
                    {
                        byte[] chunkData = new byte[(int)chunkLength];
                        Array.Copy(data, dataStart, chunkData, 0, (int)chunkLength);
                        return chunkData;
                    }
                    return null;
                }

                if (chunkType == "IEND") break;
                // Stops the walk unless the whole chunk, including its 12 framing bytes, fits
                // before the end of the file.
                long remaining = data.Length - offset - 12;
                if (remaining < 0 || chunkLength > remaining) break;
                offset += 8 + (int)chunkLength + 4;
            }
            return null;
        }

        /// <summary>
        /// Extracts and concatenates all IDAT chunk data from PNG.
        /// </summary>
        internal static byte[] ExtractPngIdatData(byte[] data)
        {
            // Uses the same chunk walk as FindPngChunk but keeps every IDAT body in file order.
            var parts = new List<byte[]>();
            int offset = 8;
            while (offset + 8 <= data.Length)
            {
                uint length = ReadPngUint32(data, offset);
                string type = Encoding.ASCII.GetString(data, offset + 4, 4);

                if (type == "IDAT")
                {
                    int dataStart = offset + 8;
                    // An IDAT cut short by the end of the file is dropped, and the bound check
                    // below then ends the walk.
                    if (dataStart + length <= data.Length)
                    {
                        var part = new byte[(int)length];
                        Array.Copy(data, dataStart, part, 0, (int)length);
                        parts.Add(part);
                    }
                }
                else if (type == "IEND")
                {
                    break;
                }
                long remainingIdat = data.Length - offset - 12;
                if (remainingIdat < 0 || length > remainingIdat) break;
                offset += 8 + (int)length + 4;
            }

            // With no IDAT chunks the result is an empty array.
            int total = 0;
            foreach (var p in parts) total += p.Length;
            var result = new byte[total];
            int pos = 0;
            foreach (var p in parts)
            {
                Array.Copy(p, 0, result, pos, p.Length);
                pos += p.Length;
            }
            return result;
        }

        /// <summary>
        /// PNG stores integers big-endian.
        /// </summary>
        private static uint ReadPngUint32(byte[] data, int offset)
        {
            return ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) |
                   ((uint)data[offset + 2] << 8) | data[offset + 3];
        }

        /// <summary>
        /// Removes PNG filters from decompressed scanline data.
        /// </summary>
        internal static byte[] PngUnfilter(byte[] rawData, int width, int height, int bytesPerPixel)
        {
            // stride is the width of one output row; each input row is one filter byte longer.
            int stride = width * bytesPerPixel;
            int rowLen = stride + 1;
            var result = new byte[height * stride];

            for (int row = 0; row < height; row++)
            {
                int inOffset = row * rowLen;
                if (inOffset >= rawData.Length) break;

                byte filterType = rawData[inOffset];
                int scanStart = inOffset + 1;
                int outOffset = row * stride;

                for (int col = 0; col < stride; col++)
                {
                    if (scanStart + col >= rawData.Length) break;
                    byte raw = rawData[scanStart + col];

                    // a, b and c are the reconstructed left, above and upper-left bytes, taken
                    // bytesPerPixel apart. They count as 0 outside the image, as the PNG filter
                    // rules require.
                    byte a = col >= bytesPerPixel ? result[outOffset + col - bytesPerPixel] : (byte)0;
                    byte b = row > 0 ? result[outOffset - stride + col] : (byte)0;
                    byte c = (row > 0 && col >= bytesPerPixel)
                        ? result[outOffset - stride + col - bytesPerPixel] : (byte)0;

                    byte recon;
                    switch (filterType)
                    {
                        case 0: recon = raw; break;
                        // The byte casts wrap modulo 256, which is how PNG filter arithmetic is
                        // defined.
                        case 1: recon = (byte)(raw + a); break;
                        case 2: recon = (byte)(raw + b); break;
                        // a + b is summed as an int before halving, so a = 200 and b = 100 give
                        // 150 instead of wrapping.
                        case 3: recon = (byte)(raw + ((a + b) / 2)); break;
                        case 4: recon = (byte)(raw + PaethPredictor(a, b, c)); break;
                        // Unknown filter types copy the byte unchanged.
                        default: recon = raw; break;
                    }
                    result[outOffset + col] = recon;
                }
            }

            return result;
        }

        private static byte PaethPredictor(byte a, byte b, byte c)
        {
            // Picks whichever of left, above or upper-left is closest to a + b − c, with ties
            // going to a then b. With a = 10, b = 20, c = 15, p = 15 and the distances are 5, 5
            // and 0, so c is returned.
            int p = a + b - c;
            int pa = Math.Abs(p - a);
            int pb = Math.Abs(p - b);
            int pc = Math.Abs(p - c);
            if (pa <= pb && pa <= pc) return a;
            if (pb <= pc) return b;
            return c;
        }

        /// <summary>
        /// Wraps raw pixel data in a BMP file for thumbnail display.
        /// </summary>
        internal static byte[] BuildBmpBytes(byte[] pixelData, int width, int height,
            int bitsPerComponent, string colorSpace)
        {
            // With unusable dimensions the bytes are returned unchanged, without a BMP header.
            if (width <= 0 || height <= 0 || bitsPerComponent <= 0)
                return pixelData;

            if (bitsPerComponent < 8)
            {
                int packedChannels = colorSpace == "RGB" ? 3 : colorSpace == "CMYK" ? 4 : 1;
                long packedBitsPerRow = (long)width * packedChannels * bitsPerComponent;
                // Checks that bits per row fit in an int, that the packed data holds every
                // byte-aligned row, and that the expanded buffer fits in one array. A
                // 10-pixel-wide gray 1-bit image uses 2 bytes per row, so 3 rows need 6 bytes.
                if (packedBitsPerRow > int.MaxValue ||
                    (packedBitsPerRow + 7) / 8 * height > pixelData.Length ||
                    (long)width * height * packedChannels > Array.MaxLength)
                    return pixelData;
                pixelData = ExpandSubByteSamples(pixelData, width, height, bitsPerComponent, colorSpace);
                bitsPerComponent = 8;
                // After expansion, every label other than RGB and CMYK is treated as one-channel
                // gray.
                if (colorSpace != "RGB" && colorSpace != "CMYK")
                    colorSpace = "Gray";
            }

            byte[] rgbData;
            int channels;

            if (colorSpace == "CMYK")
            {
                // CMYK is converted to 3-channel RGB. For example, c = 100 and k = 50 give red 255
                // − 150 = 105, and k = 255 gives black.
                channels = 3;
                // Naive CMYK to RGB with K added to each ink; no colour profile is applied.
                if (pixelData.Length < (long)width * height * 4)
                    return pixelData;
                int cmykPixels = width * height;
                rgbData = new byte[cmykPixels * 3];
                for (int i = 0; i < cmykPixels; i++)
                {
                    int c = pixelData[i * 4], m = pixelData[i * 4 + 1], y = pixelData[i * 4 + 2], k = pixelData[i * 4 + 3];
                    rgbData[i * 3]     = (byte)(255 - Math.Min(255, c + k));
                    rgbData[i * 3 + 1] = (byte)(255 - Math.Min(255, m + k));
                    rgbData[i * 3 + 2] = (byte)(255 - Math.Min(255, y + k));
                }
            }
            else if (colorSpace == "Gray")
            {
                // Gray keeps one channel. Every other label, including Indexed or Unknown, is
                // handled as 3-channel RGB below.
                channels = 1;
                rgbData = pixelData;
            }
            else
            {
                channels = 3;
                rgbData = pixelData;
            }

            // If too few bytes remain, the caller gets back pixelData, which by now may be the
            // expanded samples instead of a BMP.
            long expectedSize = (long)width * height * channels;
            if (rgbData.Length < expectedSize)
                return pixelData;

            if (channels == 1)
                return BuildBmp8bppGrayscale(rgbData, width, height);
            return BuildBmp24bppRgb(rgbData, width, height);
        }

        private static byte[] BuildBmp24bppRgb(byte[] rgbData, int width, int height)
        {
            // BMP rows are padded to a multiple of 4 bytes; a width of 5 gives 15 bytes padded to
            // 16.
            int rowSizeNoPad = width * 3;
            int rowPadded = (rowSizeNoPad + 3) & ~3;
            int pixelArrayLen = rowPadded * height;
            // 54 is the 14-byte file header plus the 40-byte info header.
            int fileLen = 54 + pixelArrayLen;

            var bmp = new byte[fileLen];
            bmp[0] = (byte)'B'; bmp[1] = (byte)'M';
            // Header fields at fixed offsets: file size at 2, pixel-data offset at 10, header size
            // at 14, width and height at 18 and 22, planes and bit count at 26 and 28. Compression
            // at 30 stays 0, meaning uncompressed.
            WriteInt32LE(bmp, 2, fileLen);
            WriteInt32LE(bmp, 10, 54);
            WriteInt32LE(bmp, 14, 40);
            WriteInt32LE(bmp, 18, width);
            WriteInt32LE(bmp, 22, height);
            WriteInt16LE(bmp, 26, 1);
            WriteInt16LE(bmp, 28, 24);
            WriteInt32LE(bmp, 34, pixelArrayLen);

            for (int row = 0; row < height; row++)
            {
                int srcRow = row * rowSizeNoPad;
                // A positive height makes the BMP bottom-up, so source row 0 is written as the
                // last row in the file.
                int dstRow = (height - 1 - row) * rowPadded + 54;
                for (int col = 0; col < width; col++)
                {
                    int srcIdx = srcRow + col * 3;
                    int dstIdx = dstRow + col * 3;
                    // BMP stores pixels as blue, green, red.
                    bmp[dstIdx]     = rgbData[srcIdx + 2];
                    bmp[dstIdx + 1] = rgbData[srcIdx + 1];
                    bmp[dstIdx + 2] = rgbData[srcIdx];
                }
            }
            return bmp;
        }

        private static byte[] BuildBmp8bppGrayscale(byte[] grayData, int width, int height)
        {
            // Rows are one byte per pixel, padded to a multiple of 4; a width of 5 gives 8.
            int rowPadded = (width + 3) & ~3;
            // Colour table of 256 entries at 4 bytes each, placed before the pixels.
            int paletteSize = 1024;
            int pixelArrayLen = rowPadded * height;
            int fileLen = 54 + paletteSize + pixelArrayLen;
            int pixelDataOffset = 54 + paletteSize;

            var bmp = new byte[fileLen];
            bmp[0] = (byte)'B'; bmp[1] = (byte)'M';
            WriteInt32LE(bmp, 2, fileLen);
            WriteInt32LE(bmp, 10, pixelDataOffset);
            WriteInt32LE(bmp, 14, 40);
            WriteInt32LE(bmp, 18, width);
            WriteInt32LE(bmp, 22, height);
            WriteInt16LE(bmp, 26, 1);
            WriteInt16LE(bmp, 28, 8);
            WriteInt32LE(bmp, 34, pixelArrayLen);
            // Colours used (offset 46) and colours important (offset 50) both give the full
            // 256-entry table.
            WriteInt32LE(bmp, 46, 256);
            WriteInt32LE(bmp, 50, 256);

            int palOffset = 54;
            // Entry i is the gray (i, i, i), so each pixel byte shows as its own gray level.
            for (int i = 0; i < 256; i++)
            {
                bmp[palOffset + i * 4]     = (byte)i;
                bmp[palOffset + i * 4 + 1] = (byte)i;
                bmp[palOffset + i * 4 + 2] = (byte)i;
                bmp[palOffset + i * 4 + 3] = 0;
            }

            for (int row = 0; row < height; row++)
            {
                int srcRow = row * width;
                int dstRow = (height - 1 - row) * rowPadded + pixelDataOffset;
                for (int col = 0; col < width; col++)
                    bmp[dstRow + col] = grayData[srcRow + col];
            }
            return bmp;
        }

        /// <summary>
        /// Unpacks 1-, 2- or 4-bit samples into one byte each, stretched to the 0–255 range.
        /// </summary>
        private static byte[] ExpandSubByteSamples(byte[] packed, int width, int height, int bpc, string colorSpace)
        {
            int channels = colorSpace == "RGB" ? 3 : colorSpace == "CMYK" ? 4 : 1;
            int rowBytes = width * channels;
            int maxSrcBytesPerRow = (rowBytes * bpc + 7) / 8;
            int maxValue = (1 << bpc) - 1;
            // The scale maps the largest sample to 255: 1 bit gives 255, 2 bits give 85 and 4 bits
            // give 17. A 2-bit value of 2 becomes 170.
            int scale = 255 / maxValue;
            var expanded = new byte[width * height * channels];

            for (int row = 0; row < height; row++)
            {
                // Each packed row starts on a byte boundary, so rows whose bit count is not a
                // multiple of 8 leave unused bits at their end.
                int srcRowStart = row * maxSrcBytesPerRow;
                int dstRowStart = row * rowBytes;
                if (srcRowStart >= packed.Length) break;
                for (int ch = 0; ch < rowBytes; ch++)
                {
                    int bitOffset = ch * bpc;
                    int srcByteIdx = srcRowStart + bitOffset / 8;
                    // Samples are read from the most significant bit first. With bpc 2, sample 5
                    // sits at bit offset 10, which is byte 1 with shift 8 − 2 − 2 = 4.
                    int shift = 8 - bpc - (bitOffset % 8);
                    if (srcByteIdx >= packed.Length) break;
                    int value = (packed[srcByteIdx] >> shift) & maxValue;
                    expanded[dstRowStart + ch] = (byte)(value * scale);
                }
            }
            return expanded;
        }

        /// <summary>
        /// Writes the value little-endian, as BMP headers require.
        /// </summary>
        private static void WriteInt32LE(byte[] buf, int offset, int value)
        {
            buf[offset]     = (byte)(value);
            buf[offset + 1] = (byte)(value >> 8);
            buf[offset + 2] = (byte)(value >> 16);
            buf[offset + 3] = (byte)(value >> 24);
        }

        private static void WriteInt16LE(byte[] buf, int offset, int value)
        {
            buf[offset]     = (byte)(value);
            buf[offset + 1] = (byte)(value >> 8);
        }
        #endregion
    }
}
