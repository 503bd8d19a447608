using BitMiracle.LibJpeg.Classic;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// JPEG header reading and decoding through LibJpeg.NET (a managed port of the IJG libjpeg).
/// </summary>
internal static class JpegDecoder
{
    /// <summary>The frame header and APP0/APP14 facts, or null when the data is not a readable JPEG.</summary>
    public static JpegHeader? ReadHeader(byte[] jpeg)
    {
        try
        {
            var cinfo = Open(jpeg, out int adobeTransform, out bool jfif);
            var head = new JpegHeader
            {
                Width = cinfo.Image_width,
                Height = cinfo.Image_height,
                Components = cinfo.Num_components,
                Precision = cinfo.Data_precision,
                // Progressive files always come in several scans; sequential multi-scan files are rare.
                Progressive = cinfo.jpeg_has_multiple_scans(),
                Jfif = jfif,
                AdobeTransform = adobeTransform,
            };
            head.Supported = head.Precision == 8 && head.Components is 1 or 3 or 4;
            return head;
        }
        catch { return null; }
    }

    /// <summary>
    /// Decodes to tightly packed 8-bit samples: gray, RGB or CMYK (as stored, no inversion).
    /// <paramref name="colorTransform"/> is the PDF /ColorTransform (-1 when absent); an Adobe
    /// APP14 marker overrides it, as the PDF specification requires. Null when decoding fails.
    /// </summary>
    public static JpegImage? Decode(byte[] jpeg, int colorTransform)
    {
        try
        {
            var cinfo = Open(jpeg, out int adobeTransform, out _);
            int comps = cinfo.Num_components;
            if (comps is not (1 or 3 or 4) || cinfo.Data_precision != 8) return null;
            // Without APP14 libjpeg guesses (3 components: YCbCr, 4: CMYK), which matches the PDF
            // default; an explicit /ColorTransform replaces the guess.
            if (adobeTransform < 0 && colorTransform >= 0 && comps > 1)
                cinfo.Jpeg_color_space = comps == 3
                    ? (colorTransform == 0 ? J_COLOR_SPACE.JCS_RGB : J_COLOR_SPACE.JCS_YCbCr)
                    : (colorTransform == 0 ? J_COLOR_SPACE.JCS_CMYK : J_COLOR_SPACE.JCS_YCCK);
            cinfo.Out_color_space = comps switch
            {
                1 => J_COLOR_SPACE.JCS_GRAYSCALE,
                3 => J_COLOR_SPACE.JCS_RGB,
                _ => J_COLOR_SPACE.JCS_CMYK,
            };
            cinfo.jpeg_start_decompress();
            int w = cinfo.Output_width, h = cinfo.Output_height, stride = w * comps;
            var samples = new byte[stride * h];
            var row = new byte[1][] { new byte[stride] };
            while (cinfo.Output_scanline < h)
            {
                int y = cinfo.Output_scanline;
                if (cinfo.jpeg_read_scanlines(row, 1) != 1) return null;
                Buffer.BlockCopy(row[0], 0, samples, y * stride, stride);
            }
            cinfo.jpeg_finish_decompress();
            return new JpegImage { Width = w, Height = h, Components = comps, Samples = samples };
        }
        catch { return null; }
    }

    /// <summary>Reads up to the first scan, keeping the APP0 and APP14 markers to look at.</summary>
    private static jpeg_decompress_struct Open(byte[] jpeg, out int adobeTransform, out bool jfif)
    {
        var cinfo = new jpeg_decompress_struct(new jpeg_error_mgr());
        cinfo.jpeg_save_markers((int)JPEG_MARKER.APP0, 16);
        cinfo.jpeg_save_markers((int)JPEG_MARKER.APP14, 16);
        cinfo.jpeg_stdio_src(new MemoryStream(jpeg, writable: false));
        cinfo.jpeg_read_header(true);
        adobeTransform = -1;
        jfif = false;
        foreach (var m in cinfo.Marker_list)
        {
            byte[] d = m.Data;
            if (m.Marker == (int)JPEG_MARKER.APP0 && d.Length >= 5 && d[0] == 'J' && d[1] == 'F' && d[2] == 'I' && d[3] == 'F' && d[4] == 0)
                jfif = true;
            // APP14 "Adobe": version (2), flags0 (2), flags1 (2), then the transform byte.
            else if (m.Marker == (int)JPEG_MARKER.APP14 && d.Length >= 12 && d[0] == 'A' && d[1] == 'd' && d[2] == 'o' && d[3] == 'b' && d[4] == 'e')
                adobeTransform = d[11];
        }
        return cinfo;
    }
}

/// <summary>
/// Baseline JPEG encoding through LibJpeg.NET.
/// </summary>
internal static class JpegEncoder
{
    /// <summary>
    /// Encodes tightly packed 8-bit gray (1), RGB (3) or CMYK (4) samples. RGB is stored as YCbCr
    /// with a JFIF marker, CMYK as is with an Adobe marker saying so (transform 0).
    /// </summary>
    public static byte[] Encode(byte[] pixels, int width, int height, int components, int quality)
    {
        var cinfo = new jpeg_compress_struct(new jpeg_error_mgr());
        using var output = new MemoryStream();
        cinfo.jpeg_stdio_dest(output);
        cinfo.Image_width = width;
        cinfo.Image_height = height;
        cinfo.Input_components = components;
        cinfo.In_color_space = components switch
        {
            1 => J_COLOR_SPACE.JCS_GRAYSCALE,
            3 => J_COLOR_SPACE.JCS_RGB,
            _ => J_COLOR_SPACE.JCS_CMYK,
        };
        cinfo.jpeg_set_defaults();
        cinfo.jpeg_set_quality(quality, true);
        cinfo.jpeg_start_compress(true);
        int stride = width * components;
        var row = new byte[1][] { new byte[stride] };
        while (cinfo.Next_scanline < height)
        {
            Buffer.BlockCopy(pixels, cinfo.Next_scanline * stride, row[0], 0, stride);
            cinfo.jpeg_write_scanlines(row, 1);
        }
        cinfo.jpeg_finish_compress();
        return output.ToArray();
    }
}
