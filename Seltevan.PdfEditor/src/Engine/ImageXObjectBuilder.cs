/*
 * Converts JPEG or PNG bytes into PDF image stream objects. Build picks the path by the leading
 * bytes. JPEG data is wrapped unchanged, with its colour space chosen from the component count.
 * PNG data goes through the ImageReplacerEngine helpers in order: header, compressed data,
 * inflate, then unfiltering. The resulting samples are split into colour and alpha planes,
 * palettes are expanded to RGB, and both planes are Flate-compressed. The streams are returned
 * together with the pixel size read from the header.
 */
using System;
namespace Seltevan.PdfEditor.Engine;
/// <summary>
/// Pairs the image stream with its optional soft mask and pixel size. The Image dictionary built
/// here has no SMask entry linking the two streams.
/// </summary>
internal class BuiltImageXObject
{
    public PdfStream Image { get; }
    /// <summary>
    /// Null for JPEG input, for PNGs without alpha, and for PNGs whose alpha is 255 everywhere.
    /// </summary>
    public PdfStream? SMask { get; }
    public int PixelWidth { get; }
    public int PixelHeight { get; }

    public BuiltImageXObject(PdfStream image, PdfStream? sMask, int pixelWidth, int pixelHeight)
    {
        Image = image;
        SMask = sMask;
        PixelWidth = pixelWidth;
        PixelHeight = pixelHeight;
    }
}
/// <summary>
/// Turns raw JPEG or PNG bytes into an image stream plus an optional soft mask stream holding
/// alpha.
/// </summary>
internal static class ImageXObjectBuilder
{
    /// <summary>
    /// Null input throws ArgumentNullException. JPEG is tested before PNG, and input shorter than
    /// two bytes matches neither, so it throws ArgumentException.
    /// </summary>
    public static BuiltImageXObject Build(byte[] imageBytes)
    {
        if (imageBytes == null)
        {
            throw new ArgumentNullException("imageBytes");
        }
        // Format is detected by leading signature bytes only; anything else throws
        // ArgumentException.
        bool isJpeg = imageBytes.Length >= 2 && imageBytes[0] == 0xFF && imageBytes[1] == 0xD8;
        bool isPng = imageBytes.Length >= 4 && imageBytes[0] == 0x89 && imageBytes[1] == (byte)'P' && imageBytes[2] == (byte)'N' && imageBytes[3] == (byte)'G';
        if (isJpeg)
        {
            return BuildJpeg(imageBytes);
        }
        if (isPng)
        {
            return BuildPng(imageBytes);
        }
        throw new ArgumentException("Image must be JPEG (FF D8) or PNG (89 50 4E 47) format.");
    }
    private static BuiltImageXObject BuildJpeg(byte[] jpegData)
    {
        int width;
        int height;
        int components;
        ImageReplacerEngine.ParseJpegDimensions(jpegData, out width, out height, out components);
        // Only 4 and 1 components get their own spaces. Three components, or any other count such
        // as 2, is declared DeviceRGB.
        string colorSpace = components switch
        {
            4 => "DeviceCMYK",
            1 => "DeviceGray",
            _ => "DeviceRGB"
        };
        // JPEG data is embedded unchanged and decoded by the viewer through DCTDecode, so no alpha
        // is ever produced.
        PdfStream image = new PdfStream(BuildImageDict(width, height, colorSpace, "DCTDecode", jpegData.Length), jpegData);
        return new BuiltImageXObject(image, null, width, height);
    }
    private static BuiltImageXObject BuildPng(byte[] pngData)
    {
        int width;
        int height;
        int bitDepth;
        int colorType;
        int interlace;
        ImageReplacerEngine.ParsePngIHDR(pngData, out width, out height, out bitDepth, out colorType, out interlace);
        // These header checks run before any data is inflated, so unsupported files are rejected
        // without decoding work. With this order, a 16-bit file with an invalid colour type
        // reports the bit-depth error.
        if (interlace != 0)
        {
            throw new NotSupportedException("Interlaced (Adam7) PNG images are not supported. Re-save the PNG without interlacing.");
        }
        // Only 8-bit samples are accepted because the dictionary always declares BitsPerComponent
        // 8 and the pixel loops read one byte per sample.
        if (bitDepth != 8)
        {
            throw new NotSupportedException("PNG images with bit depth " + bitDepth + " are not supported. Only 8-bit-per-channel PNGs are supported.");
        }
        if (colorType != 0 && colorType != 2 && colorType != 3 && colorType != 4 && colorType != 6)
        {
            throw new ArgumentException("Unsupported PNG color type " + colorType + ".");
        }
        // The compressed data is extracted and inflated. Per the PNG format, the result is still
        // filtered scanlines, which PngUnfilter turns into plain samples using bpp.
        byte[] flate = ImageReplacerEngine.ExtractPngIdatData(pngData);
        byte[] filtered = FlateCodec.Decompress(flate);
        // Bytes per pixel drive unfiltering: grey 1, RGB 3, palette index 1, grey+alpha 2, RGBA 4.
        int bpp = colorType switch
        {
            0 => 1,
            2 => 3,
            3 => 1,
            4 => 2,
            _ => 4
        };
        // The loops below index raw as width times height pixels of bpp bytes each, with rows
        // packed back to back.
        byte[] raw = ImageReplacerEngine.PngUnfilter(filtered, width, height, bpp);
        byte[] rgb;
        byte[]? alpha = null;
        string colorSpace;
        // The product of width and height is computed in int, so extremely large dimensions can
        // overflow before any buffer is allocated.
        int pixelCount = width * height;
        switch (colorType)
        {
            // RGBA is split into two planes. For example, pixel 2 reads raw[8..11], writes its
            // colour to rgb[6..8] and its alpha to alpha[2].
            case 6:
                rgb = new byte[pixelCount * 3];
                alpha = new byte[pixelCount];
                for (int p = 0; p < pixelCount; p++)
                {
                    rgb[p * 3] = raw[p * 4];
                    rgb[p * 3 + 1] = raw[p * 4 + 1];
                    rgb[p * 3 + 2] = raw[p * 4 + 2];
                    alpha[p] = raw[p * 4 + 3];
                }
                colorSpace = "DeviceRGB";
                break;
            // Grey plus alpha uses two bytes per pixel. The grey byte goes to the colour plane and
            // the second byte to the mask.
            case 4:
                rgb = new byte[pixelCount];
                alpha = new byte[pixelCount];
                for (int g = 0; g < pixelCount; g++)
                {
                    rgb[g] = raw[g * 2];
                    alpha[g] = raw[g * 2 + 1];
                }
                colorSpace = "DeviceGray";
                break;
            case 3:
                ExpandPalette(pngData, raw, pixelCount, out rgb, out alpha);
                colorSpace = "DeviceRGB";
                break;
            // Grey and RGB data already match the image layout, so raw is used directly with no
            // copy.
            case 0:
                rgb = raw;
                colorSpace = "DeviceGray";
                break;
            // Only colour type 2 reaches here, because the earlier check rejects every other
            // unlisted type.
            default:
                rgb = raw;
                colorSpace = "DeviceRGB";
                break;
        }
        // A mask that is fully opaque is dropped, so the output has no SMask and renders the same.
        if (alpha != null && IsFullyOpaque(alpha))
        {
            alpha = null;
        }
        // The compressed length becomes the dictionary's Length, so it matches the stored bytes.
        byte[] compressed = FlateCodec.Compress(rgb);
        PdfStream image = new PdfStream(BuildImageDict(width, height, colorSpace, "FlateDecode", compressed.Length), compressed);
        PdfStream? sMask = null;
        if (alpha != null)
        {
            byte[] compressedAlpha = FlateCodec.Compress(alpha);
            // The mask has the same width and height as the image and holds one grey sample per
            // pixel.
            sMask = new PdfStream(BuildImageDict(width, height, "DeviceGray", "FlateDecode", compressedAlpha.Length), compressedAlpha);
        }
        return new BuiltImageXObject(image, sMask, width, height);
    }
    /// <summary>
    /// Entries are groups of three bytes, and any trailing bytes are ignored. The alpha plane is
    /// allocated only when a tRNS chunk exists.
    /// </summary>
    private static void ExpandPalette(byte[] pngData, byte[] indices, int pixelCount, out byte[] rgb, out byte[]? alpha)
    {
        byte[]? palette = ImageReplacerEngine.FindPngChunk(pngData, "PLTE");
        if (palette == null || palette.Length < 3)
        {
            throw new ArgumentException("Palette-indexed PNG image is missing its PLTE chunk.");
        }
        byte[]? trns = ImageReplacerEngine.FindPngChunk(pngData, "tRNS");
        // For example, a 48-byte palette gives 16 entries, so an index of 20 is drawn with entry
        // 0.
        int entryCount = palette.Length / 3;
        rgb = new byte[pixelCount * 3];
        alpha = trns != null ? new byte[pixelCount] : null;
        for (int i = 0; i < pixelCount; i++)
        {
            // Short index data or an out-of-range index falls back to palette entry 0 rather than
            // throwing.
            int index = i < indices.Length ? indices[i] : 0;
            if (index >= entryCount)
            {
                index = 0;
            }
            rgb[i * 3] = palette[index * 3];
            rgb[i * 3 + 1] = palette[index * 3 + 1];
            rgb[i * 3 + 2] = palette[index * 3 + 2];
            if (alpha != null)
            {
                // Palette entries beyond the tRNS length are opaque.
                alpha[i] = index < trns!.Length ? trns[index] : (byte)0xFF;
            }
        }
    }
    /// <summary>
    /// Returns at the first byte below 255. An empty array counts as opaque.
    /// </summary>
    private static bool IsFullyOpaque(byte[] alpha)
    {
        for (int i = 0; i < alpha.Length; i++)
        {
            if (alpha[i] != 0xFF)
            {
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// BitsPerComponent is always 8, which matches the PNG depth check and the one-byte samples.
    /// Each caller here passes the exact length of the data it stores.
    /// </summary>
    private static PdfDict BuildImageDict(int width, int height, string colorSpace, string filter, int length)
    {
        PdfDict dict = new PdfDict();
        dict.Set("Type", new PdfName("XObject"));
        dict.Set("Subtype", new PdfName("Image"));
        dict.Set("Width", new PdfInt(width));
        dict.Set("Height", new PdfInt(height));
        dict.Set("BitsPerComponent", new PdfInt(8));
        dict.Set("ColorSpace", new PdfName(colorSpace));
        dict.Set("Filter", new PdfName(filter));
        dict.Set("Length", new PdfInt(length));
        return dict;
    }
}
