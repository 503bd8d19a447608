using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace PdfBatchEditor.Services;

/// <summary>
/// Reads the rows of a data file for batch jobs: the first sheet of an .xlsx workbook, or any
/// other file as CSV. Cells keep their line breaks; rows are returned as they stand, header
/// included, so callers can number them by position.
/// </summary>
public static class TabularDataReader
{
    public static async Task<List<string[]>> ReadRowsAsync(string path, CancellationToken ct)
    {
        if (Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
            return await Task.Run(() => ReadXlsx(path), ct);

        // StreamReader detects a byte-order mark; without one the file is read as UTF-8.
        string text;
        using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.UTF8))
            text = await reader.ReadToEndAsync(ct);
        return ParseCsv(text);
    }

    /// <summary>
    /// RFC 4180 CSV: cells separated by commas; a quoted cell may hold commas, line breaks and
    /// doubled quotes (""). Rows end at CRLF, LF or CR outside quotes; a final line break adds no
    /// empty row.
    /// </summary>
    internal static List<string[]> ParseCsv(string text)
    {
        var rows = new List<string[]>();
        var row = new List<string>();
        var cell = new StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (inQuotes)
            {
                if (c != '"')
                    cell.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"')
                {
                    cell.Append('"');
                    i++;
                }
                else
                    inQuotes = false;
            }
            else if (c == '"')
                inQuotes = true;
            else if (c == ',')
            {
                row.Add(cell.ToString());
                cell.Clear();
            }
            else if (c == '\r' || c == '\n')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                    i++;
                row.Add(cell.ToString());
                cell.Clear();
                rows.Add(row.ToArray());
                row.Clear();
            }
            else
                cell.Append(c);
        }

        if (cell.Length > 0 || row.Count > 0)
        {
            row.Add(cell.ToString());
            rows.Add(row.ToArray());
        }
        return rows;
    }

    private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace PackageRel = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>
    /// The first sheet of the workbook. Cells are placed by their reference (C5 is the third cell
    /// of row 5), and rows the sheet leaves out come back empty, so row positions match the
    /// sheet's row numbers. Values are the stored text: numbers and dates as their raw value.
    /// </summary>
    private static List<string[]> ReadXlsx(string path)
    {
        using var zip = ZipFile.OpenRead(path);

        var workbook = LoadXml(zip, "xl/workbook.xml")
            ?? throw new InvalidDataException("Not an Excel workbook (xl/workbook.xml is missing).");
        var firstSheet = workbook.Descendants(Main + "sheet").FirstOrDefault()
            ?? throw new InvalidDataException("The workbook has no sheets.");
        var relId = (string?)firstSheet.Attribute(RelNs + "id");
        var target = LoadXml(zip, "xl/_rels/workbook.xml.rels")?
            .Descendants(PackageRel + "Relationship")
            .FirstOrDefault(r => (string?)r.Attribute("Id") == relId)?
            .Attribute("Target")?.Value ?? "worksheets/sheet1.xml";
        // Targets are relative to xl/ unless they start at the package root.
        var sheetPath = target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target;
        var sheet = LoadXml(zip, sheetPath)
            ?? throw new InvalidDataException($"The workbook's first sheet ({sheetPath}) is missing.");

        // Shared strings: rich text is the concatenation of its runs; phonetic hints are left out.
        var shared = LoadXml(zip, "xl/sharedStrings.xml")?.Root?
            .Elements(Main + "si")
            .Select(si => string.Concat(si.Descendants(Main + "t")
                .Where(t => t.Parent?.Name != Main + "rPh")
                .Select(t => t.Value)))
            .ToList() ?? new List<string>();

        var rows = new List<string[]>();
        foreach (var rowEl in sheet.Descendants(Main + "row"))
        {
            if (int.TryParse((string?)rowEl.Attribute("r"), out int rowNumber))
                while (rows.Count < rowNumber - 1)
                    rows.Add(Array.Empty<string>());

            var cells = new List<string>();
            foreach (var c in rowEl.Elements(Main + "c"))
            {
                int col = ColumnIndex((string?)c.Attribute("r"));
                if (col < 0) col = cells.Count;
                while (cells.Count < col) cells.Add(string.Empty);

                var value = (string?)c.Element(Main + "v") ?? string.Empty;
                string text = (string?)c.Attribute("t") switch
                {
                    "s" => int.TryParse(value, out int idx) && idx >= 0 && idx < shared.Count ? shared[idx] : string.Empty,
                    "inlineStr" => string.Concat(c.Descendants(Main + "t").Select(t => t.Value)),
                    "b" => value == "1" ? "TRUE" : "FALSE",
                    _ => value
                };
                if (col < cells.Count) cells[col] = text; else cells.Add(text);
            }
            rows.Add(cells.ToArray());
        }
        return rows;
    }

    private static XDocument? LoadXml(ZipArchive zip, string entryName)
    {
        var entry = zip.GetEntry(entryName);
        if (entry == null) return null;
        using var stream = entry.Open();
        return XDocument.Load(stream);
    }

    /// <summary>Zero-based column of a cell reference: "A7" gives 0, "AB7" gives 27; -1 when absent.</summary>
    private static int ColumnIndex(string? reference)
    {
        if (string.IsNullOrEmpty(reference)) return -1;
        int col = 0, i = 0;
        for (; i < reference.Length && char.IsAsciiLetter(reference[i]); i++)
            col = col * 26 + (char.ToUpperInvariant(reference[i]) - 'A' + 1);
        return i == 0 ? -1 : col - 1;
    }
}
