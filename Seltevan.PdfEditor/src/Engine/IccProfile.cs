/*
 * Builds an sRGB ICC version 2 monitor profile byte by byte and caches the result.
 * BuildSrgbProfile first builds each tag body, then derives four-byte-aligned offsets from their
 * sizes. It then writes the 128-byte header, a nine-entry tag table and the bodies into one array.
 * The three tone-curve tags share a single body.
 */
using System;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// Minimal ICC profile for PDF image /DefaultRGB: a self-contained sRGB ICC v2 profile
/// built from published primaries and a generic gamma-2.2 curve. No vendor profile copies.
/// </summary>
internal static class IccProfile
{
    /// <summary>
    /// Built on first request; later callers receive this same array.
    /// </summary>
    private static byte[]? _cachedProfile;

    /// <summary>sRGB ICC v2 bytes (lazy, cached).</summary>
    internal static byte[] GetSrgbProfile()
    {
        if (_cachedProfile != null)
            return _cachedProfile;

        _cachedProfile = BuildSrgbProfile();
        return _cachedProfile;
    }

    private static byte[] BuildSrgbProfile()
    {
        // D65 white and the sRGB primary columns, Bradford-adapted to D50; the media white point
        // below is the D50 connection white.
        const double wX = 0.9505, wY = 1.0000, wZ = 1.0890;
        const double rX = 0.4361, rY = 0.2225, rZ = 0.0139;
        const double gX = 0.3851, gY = 0.7169, gZ = 0.0971;
        const double bX = 0.1431, bY = 0.0606, bZ = 0.7141;
        const double mediaX = 0.9642, mediaY = 1.0000, mediaZ = 0.8249;

        var desc = BuildDescTag("sRGB IEC61966-2.1");
        var wtpt = BuildXyzTag(wX, wY, wZ);
        var rXYZ = BuildXyzTag(rX, rY, rZ);
        var gXYZ = BuildXyzTag(gX, gY, gZ);
        var bXYZ = BuildXyzTag(bX, bY, bZ);
        var trc = BuildGamma22CurveTag();
        var cprt = BuildTextTag("Public Domain");

        // Tag bodies start after the 128-byte header, the 4-byte count and nine 12-byte entries,
        // at offset 240. With the sizes built here they land at 240, 348, 368, 388, 408, 428 and
        // 444, giving a 468-byte profile.
        var descOff = Align4(128 + 4 + 9 * 12);
        var wtptOff = Align4(descOff + desc.Length);
        var rXYZOff = Align4(wtptOff + wtpt.Length);
        var gXYZOff = Align4(rXYZOff + rXYZ.Length);
        var bXYZOff = Align4(gXYZOff + gXYZ.Length);
        var trcOff = Align4(bXYZOff + bXYZ.Length);
        var cprtOff = Align4(trcOff + trc.Length);
        var total = Align4(cprtOff + cprt.Length);

        var p = new byte[total];
        WriteBE32(p, 0, total);
        // Version bytes 2 and 0x10 encode profile version 2.1; the device class, data colour space
        // and connection space follow at 12, 16 and 20.
        p[8] = 2; p[9] = 0x10;
        WriteTag(p, 12, "mntr");
        WriteTag(p, 16, "RGB ");
        WriteTag(p, 20, "XYZ ");
        WriteBE16(p, 24, 2024); WriteBE16(p, 26, 1); WriteBE16(p, 28, 1);
        WriteBE16(p, 30, 0); WriteBE16(p, 32, 0); WriteBE16(p, 34, 0);
        // "acsp" at byte 36 is the required profile signature, and byte 40 is the primary platform
        // field.
        WriteTag(p, 36, "acsp");
        WriteTag(p, 40, "MSFT");
        // Rendering intent 0 is perceptual; the connection-space illuminant follows at 68 as three
        // s15Fixed16 values.
        WriteBE32(p, 64, 0);
        WriteS15Fixed16(p, 68, mediaX);
        WriteS15Fixed16(p, 72, mediaY);
        WriteS15Fixed16(p, 76, mediaZ);

        // Writes the tag count, then each entry in order, each advancing tagOff by 12.
        var tagOff = 128; WriteBE32(p, tagOff, 9); tagOff += 4;
        WriteTagEntry(p, ref tagOff, "desc", descOff, desc.Length);
        WriteTagEntry(p, ref tagOff, "wtpt", wtptOff, wtpt.Length);
        WriteTagEntry(p, ref tagOff, "rXYZ", rXYZOff, rXYZ.Length);
        WriteTagEntry(p, ref tagOff, "gXYZ", gXYZOff, gXYZ.Length);
        WriteTagEntry(p, ref tagOff, "bXYZ", bXYZOff, bXYZ.Length);
        // rTRC, gTRC and bTRC point at the same offset and size, so one curve body serves all
        // three channels.
        WriteTagEntry(p, ref tagOff, "rTRC", trcOff, trc.Length);
        WriteTagEntry(p, ref tagOff, "gTRC", trcOff, trc.Length);
        WriteTagEntry(p, ref tagOff, "bTRC", trcOff, trc.Length);
        WriteTagEntry(p, ref tagOff, "cprt", cprtOff, cprt.Length);

        Buffer.BlockCopy(desc, 0, p, descOff, desc.Length);
        Buffer.BlockCopy(wtpt, 0, p, wtptOff, wtpt.Length);
        Buffer.BlockCopy(rXYZ, 0, p, rXYZOff, rXYZ.Length);
        Buffer.BlockCopy(gXYZ, 0, p, gXYZOff, gXYZ.Length);
        Buffer.BlockCopy(bXYZ, 0, p, bXYZOff, bXYZ.Length);
        Buffer.BlockCopy(trc, 0, p, trcOff, trc.Length);
        Buffer.BlockCopy(cprt, 0, p, cprtOff, cprt.Length);

        return p;
    }

    private static byte[] BuildDescTag(string description)
    {
        var text = System.Text.Encoding.ASCII.GetBytes(description);
        // After the ASCII block, the textDescription type holds the Unicode code and count (4+4),
        // the ScriptCode code and count (2+1) and a 67-byte ScriptCode field, all left zero.
        var body = 4 + 4 + 2 + 1 + 67;
        // Example: the 17-character description gives 12 + 18 + 78 = 108 bytes, already a multiple
        // of four.
        var raw = 12 + text.Length + 1 + body;
        var padded = Align4(raw);
        var buf = new byte[padded];

        WriteTag(buf, 0, "desc");
        // The count includes the terminating NUL, which the zeroed buffer supplies.
        WriteBE32(buf, 8, text.Length + 1);
        Buffer.BlockCopy(text, 0, buf, 12, text.Length);

        return buf;
    }

    private static byte[] BuildXyzTag(double x, double y, double z)
    {
        // XYZ type: signature, 4 reserved bytes, then X, Y and Z as s15Fixed16 at 8, 12 and 16.
        var buf = new byte[20];
        WriteTag(buf, 0, "XYZ ");
        WriteS15Fixed16(buf, 8, x);
        WriteS15Fixed16(buf, 12, y);
        WriteS15Fixed16(buf, 16, z);
        return buf;
    }

    private static byte[] BuildGamma22CurveTag()
    {
        var buf = new byte[Align4(14)];
        WriteTag(buf, 0, "curv");
        // A count of 1 makes the single entry a u8Fixed8 gamma, so 0x233 is 563/256 ≈ 2.199; the
        // 14-byte body is padded to 16.
        WriteBE32(buf, 8, 1);
        WriteBE16(buf, 12, 0x233);
        return buf;
    }

    private static byte[] BuildTextTag(string text)
    {
        var bytes = System.Text.Encoding.ASCII.GetBytes(text);
        // Example: "Public Domain" is 13 characters, so 8 + 13 + 1 = 22 bytes padded to 24, with
        // the NUL coming from the zeroed array.
        var padded = Align4(8 + bytes.Length + 1);
        var buf = new byte[padded];
        WriteTag(buf, 0, "text");
        Buffer.BlockCopy(bytes, 0, buf, 8, bytes.Length);
        return buf;
    }

    private static void WriteTagEntry(byte[] data, ref int offset, string signature, int tagOffset, int tagSize)
    {
        WriteTag(data, offset, signature);
        WriteBE32(data, offset + 4, tagOffset);
        WriteBE32(data, offset + 8, tagSize);
        offset += 12;
    }

    private static void WriteTag(byte[] data, int offset, string tag)
    {
        // Copies at most four characters, each narrowed to a byte; a shorter tag leaves the
        // remaining bytes untouched.
        for (var i = 0; i < 4 && i < tag.Length; i++)
            data[offset + i] = (byte)tag[i];
    }

    private static void WriteBE32(byte[] data, int offset, int value)
    {
        data[offset] = (byte)((value >> 24) & 0xFF);
        data[offset + 1] = (byte)((value >> 16) & 0xFF);
        data[offset + 2] = (byte)((value >> 8) & 0xFF);
        data[offset + 3] = (byte)(value & 0xFF);
    }

    private static void WriteBE16(byte[] data, int offset, int value)
    {
        data[offset] = (byte)((value >> 8) & 0xFF);
        data[offset + 1] = (byte)(value & 0xFF);
    }

    private static void WriteS15Fixed16(byte[] data, int offset, double value)
    {
        // Rounds to units of 1/65536, so 0.9642 becomes 63190; negative values come out as two's
        // complement through the int.
        var fixedVal = (int)Math.Round(value * 65536.0);
        WriteBE32(data, offset, fixedVal);
    }

    /// <summary>
    /// Rounds up to a multiple of four: 14 becomes 16 and 240 stays 240.
    /// </summary>
    private static int Align4(int value) => (value + 3) & ~3;
}
