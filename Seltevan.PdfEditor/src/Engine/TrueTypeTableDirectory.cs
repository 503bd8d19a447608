using System.Collections.Generic;
using System.Text;

namespace Seltevan.PdfEditor.Engine;

/// <summary>Minimal sfnt table record for the subsetter.</summary>
internal class TrueTypeTable
{
    public int Offset { get; set; }
    public int Length { get; set; }
}

/// <summary>
/// Read-only view of an sfnt (or TrueType-Collection) table directory. Parses
/// just the 12-byte header plus the 16-byte records — the table bodies are never
/// touched.
/// </summary>
internal class TrueTypeTableDirectory
{
    private readonly Dictionary<string, TrueTypeTable> _tables;

    private TrueTypeTableDirectory(Dictionary<string, TrueTypeTable> tables)
    {
        _tables = tables;
    }

    public bool Has(string tag)
    {
        return _tables.ContainsKey(tag);
    }

    public TrueTypeTable Get(string tag)
    {
        return _tables[tag];
    }

    /// <param name="fontIndex">Directory index for a TrueType Collection; ignored
    /// for a single sfnt.</param>
    public static TrueTypeTableDirectory Parse(byte[] data, int fontIndex = 0)
    {
        if (data == null || data.Length < 12) return null;

        int headerOffset = 0;
        if (Encoding.ASCII.GetString(data, 0, 4) == "ttcf")
        {
            // TrueType Collection: 12-byte header, then an array of uint32
            // directory offsets at byte 12 — pick the requested face.
            if (data.Length < 16) return null;
            int numFonts = (int)ReadU32(data, 8);
            // A face index outside the collection's numFonts fails instead of reading past the
            // offset array.
            if (fontIndex < 0 || fontIndex >= numFonts) return null;
            int entry = 12 + fontIndex * 4;
            if (entry + 4 > data.Length) return null;
            headerOffset = (int)ReadU32(data, entry);
            if (headerOffset + 12 > data.Length) return null;
        }

        int numTables = ReadU16(data, headerOffset + 4);
        // All table records must fit inside data, or the directory is rejected as a whole.
        if (headerOffset + 12 + numTables * 16 > data.Length) return null;
        var tables = new Dictionary<string, TrueTypeTable>(numTables);
        for (int i = 0; i < numTables; i++)
        {
            int rec = headerOffset + 12 + i * 16;
            string tag = Encoding.ASCII.GetString(data, rec, 4);
            int tableOffset = (int)ReadU32(data, rec + 8);
            int tableLength = (int)ReadU32(data, rec + 12);
            // A later record with the same tag replaces an earlier one.
            if (tableOffset >= 0 && tableOffset <= data.Length)
            {
                tables[tag] = new TrueTypeTable { Offset = tableOffset, Length = tableLength };
            }
        }
        // A directory without any usable table counts as unparseable.
        if (tables.Count == 0) return null;
        return new TrueTypeTableDirectory(tables);
    }

    /// <summary>Number of directory faces in data: 1 for a plain sfnt, the
    /// ttcf numFonts for a TrueType Collection.</summary>
    public static int CollectionCount(byte[] data)
    {
        // Data too short to hold a ttcf header counts as a single face.
        if (data == null || data.Length < 16) return 1;
        if (Encoding.ASCII.GetString(data, 0, 4) != "ttcf") return 1;
        return (int)ReadU32(data, 8);
    }

    private static int ReadU16(byte[] d, int o) { return (d[o] << 8) | d[o + 1]; }

    private static uint ReadU32(byte[] d, int o)
    {
        return ((uint)d[o] << 24) | ((uint)d[o + 1] << 16) | ((uint)d[o + 2] << 8) | d[o + 3];
    }
}
