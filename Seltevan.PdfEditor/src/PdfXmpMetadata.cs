using System.Globalization;
using System.Text;
using Seltevan.PdfEditor.Engine;
using Seltevan.PdfEditor.Licensing;

namespace Seltevan.PdfEditor;

/// <summary>
/// Reads, writes and removes document metadata: the /Info dictionary and the XMP packet of the
/// catalog. Writes are appended as an incremental update; removal rewrites the whole file so the
/// old values do not stay behind in it.
/// </summary>
public static class PdfXmpMetadata
{
    // The /Info keys PdfInfoDict has properties for; every other text entry is a custom one.
    private static readonly HashSet<string> StandardKeys = new(StringComparer.Ordinal)
    {
        "Title", "Author", "Subject", "Keywords", "Creator", "Producer", "CreationDate", "ModDate",
    };

    /// <summary>Reads the XMP packet and the /Info dictionary of a PDF file.</summary>
    public static Task<PdfMetadataInfo> ExtractAsync(string inputPath, CancellationToken cancellationToken = default)
    {
        EnsureReady();
        if (string.IsNullOrEmpty(inputPath)) throw new ArgumentNullException(nameof(inputPath));
        return Task.Run(() => ExtractCore(File.ReadAllBytes(inputPath)), cancellationToken);
    }

    /// <summary>
    /// Replaces the fields of the file's /Info dictionary with <paramref name="info"/>: a null
    /// field is removed, and the text entries not among the standard fields are replaced by
    /// <see cref="PdfInfoDict.Custom"/>. Throws <see cref="InvalidOperationException"/> when the
    /// file has no /Info dictionary object.
    /// </summary>
    public static Task SetInfoAsync(string inputPath, string outputPath, PdfInfoDict info,
        CancellationToken cancellationToken = default)
    {
        EnsureReady();
        if (string.IsNullOrEmpty(inputPath)) throw new ArgumentNullException(nameof(inputPath));
        if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException(nameof(outputPath));
        if (info == null) throw new ArgumentNullException(nameof(info));
        return Task.Run(() => File.WriteAllBytes(outputPath, SetInfoCore(File.ReadAllBytes(inputPath), info)),
            cancellationToken);
    }

    /// <summary>Stores <paramref name="xmp"/> as the catalog's XMP packet, replacing any existing one.</summary>
    public static Task SetXmpAsync(string inputPath, string outputPath, string xmp,
        CancellationToken cancellationToken = default)
    {
        EnsureReady();
        if (string.IsNullOrEmpty(inputPath)) throw new ArgumentNullException(nameof(inputPath));
        if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException(nameof(outputPath));
        if (xmp == null) throw new ArgumentNullException(nameof(xmp));
        return Task.Run(() => File.WriteAllBytes(outputPath, SetXmpCore(File.ReadAllBytes(inputPath), xmp)),
            cancellationToken);
    }

    /// <summary>Removes the /Info dictionary and the catalog's XMP packet, rewriting the whole file.</summary>
    public static Task RemoveAllAsync(string inputPath, string outputPath, CancellationToken cancellationToken = default)
    {
        EnsureReady();
        if (string.IsNullOrEmpty(inputPath)) throw new ArgumentNullException(nameof(inputPath));
        if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException(nameof(outputPath));
        // The optimizer's metadata removal drops /Info from the trailer and /Metadata from the
        // catalog, and its fresh write leaves out the objects no longer reached. It refuses
        // encrypted input and enforces the page limit itself; nothing else is changed.
        var options = new PdfOptimizeOptions
        {
            RemoveMetadata = true,
            CompressStreams = false,
            RemoveDuplicateObjects = false,
            UseObjectStreams = false,
        };
        return Task.Run(() => File.WriteAllBytes(outputPath, PdfOptimizer.Optimize(File.ReadAllBytes(inputPath), options)),
            cancellationToken);
    }

    // ---- internals ----

    private static PdfMetadataInfo ExtractCore(byte[] data)
    {
        var doc = Load(data);
        var result = new PdfMetadataInfo();

        if (doc.ResolveIfRef(doc.GetCatalogDict()?.Get("Metadata")) is PdfStream xmp)
            result.XmpXml = Encoding.UTF8.GetString(xmp.GetDecodedData());

        PdfDict infoDict = doc.GetInfoDict();
        if (infoDict != null)
        {
            result.HasInfo = true;
            var info = new PdfInfoDict
            {
                Title = Text(doc, infoDict, "Title"),
                Author = Text(doc, infoDict, "Author"),
                Subject = Text(doc, infoDict, "Subject"),
                Keywords = Text(doc, infoDict, "Keywords"),
                Creator = Text(doc, infoDict, "Creator"),
                Producer = Text(doc, infoDict, "Producer"),
                CreationDate = doc.GetInfoDate(infoDict, "CreationDate"),
                ModificationDate = doc.GetInfoDate(infoDict, "ModDate"),
                Custom = new Dictionary<string, string>(),
            };
            foreach (var kv in infoDict.Entries)
            {
                if (!StandardKeys.Contains(kv.Key) && doc.ResolveIfRef(kv.Value) is PdfStr s)
                    info.Custom[kv.Key] = s.DecodeText();
            }
            result.Info = info;
        }
        return result;
    }

    private static byte[] SetInfoCore(byte[] data, PdfInfoDict info)
    {
        var doc = Load(data);
        // The incremental update can replace the /Info object but not add one to the trailer.
        PdfRef? infoRef = doc.Trailer.GetRef("Info");
        if (infoRef == null || doc.ResolveObject(infoRef) is not PdfDict old)
            throw new InvalidOperationException("The PDF has no /Info dictionary to update.");

        var dict = new PdfDict();
        // Entries other than text ones (e.g. /Trapped) are kept as they are.
        foreach (var kv in old.Entries)
        {
            if (!StandardKeys.Contains(kv.Key) && doc.ResolveIfRef(kv.Value) is not PdfStr)
                dict.Set(kv.Key, kv.Value);
        }
        SetText(dict, "Title", info.Title);
        SetText(dict, "Author", info.Author);
        SetText(dict, "Subject", info.Subject);
        SetText(dict, "Keywords", info.Keywords);
        SetText(dict, "Creator", info.Creator);
        SetText(dict, "Producer", info.Producer);
        SetDate(dict, "CreationDate", info.CreationDate);
        SetDate(dict, "ModDate", info.ModificationDate);
        if (info.Custom != null)
        {
            foreach (var kv in info.Custom)
            {
                if (!StandardKeys.Contains(kv.Key))
                    SetText(dict, kv.Key, kv.Value);
            }
        }

        var mods = new List<ObjectModification>
        {
            new ObjectModification { ObjNum = infoRef.ObjNum, GenNum = infoRef.GenNum, NewObject = dict },
        };
        return PdfRewriter.WriteIncrementalWithObjectMods(doc, new List<StreamModification>(), mods);
    }

    private static byte[] SetXmpCore(byte[] data, string xmp)
    {
        var doc = Load(data);
        PdfRef? rootRef = doc.Trailer.GetRef("Root");
        PdfDict catalog = doc.GetCatalogDict();
        if (rootRef == null || catalog == null)
            throw new InvalidDataException("The PDF has no document catalog (/Root) in its trailer.");

        var streamDict = new PdfDict();
        streamDict.Set("Type", new PdfName("Metadata"));
        streamDict.Set("Subtype", new PdfName("XML"));
        var stream = new PdfStream(streamDict, Encoding.UTF8.GetBytes(xmp));

        var mods = new List<ObjectModification>();
        if (catalog.Get("Metadata") is PdfRef metadataRef)
        {
            // An existing packet is replaced under its own object number; the catalog stays.
            mods.Add(new ObjectModification { ObjNum = metadataRef.ObjNum, GenNum = metadataRef.GenNum, NewObject = stream });
        }
        else
        {
            int objNum = 0;
            foreach (var kv in doc.XrefTable)
                if (kv.Key > objNum) objNum = kv.Key;
            objNum++;
            mods.Add(new ObjectModification { ObjNum = objNum, GenNum = 0, NewObject = stream });

            var newCatalog = new PdfDict();
            foreach (var kv in catalog.Entries)
                newCatalog.Set(kv.Key, kv.Value);
            newCatalog.Set("Metadata", new PdfRef(objNum, 0));
            mods.Add(new ObjectModification { ObjNum = rootRef.ObjNum, GenNum = rootRef.GenNum, NewObject = newCatalog });
        }
        return PdfRewriter.WriteIncrementalWithObjectMods(doc, new List<StreamModification>(), mods);
    }

    private static PdfDocument Load(byte[] data)
    {
        var doc = PdfDocument.Load(data);
        // Strings and streams written into an encrypted file would have to be encrypted too.
        if (doc.IsEncrypted)
            throw new NotSupportedException("Encrypted PDF files are not supported. Remove the password protection and try again.");
        LicenseGuard.EnforcePageLimit(doc.PageCount);
        return doc;
    }

    private static string? Text(PdfDocument doc, PdfDict dict, string key)
        => (doc.ResolveIfRef(dict.Get(key)) as PdfStr)?.DecodeText();

    private static void SetText(PdfDict dict, string key, string? value)
    {
        if (value != null) dict.Set(key, PdfStr.CreateText(value));
    }

    // Written in UTC, which is how PdfDocument.GetInfoDate reads dates back.
    private static void SetDate(PdfDict dict, string key, DateTime? value)
    {
        if (value != null)
            dict.Set(key, new PdfStr(string.Format(CultureInfo.InvariantCulture, "D:{0:yyyyMMddHHmmss}Z",
                value.Value.ToUniversalTime())));
    }

    private static void EnsureReady() => LicenseGuard.EnsureInitialized();
}

/// <summary>The metadata read from a PDF by <see cref="PdfXmpMetadata.ExtractAsync"/>.</summary>
public class PdfMetadataInfo
{
    /// <summary>The catalog's XMP packet as text; null when the file has none.</summary>
    public string? XmpXml { get; set; }
    /// <summary>True when the file has an /Info dictionary.</summary>
    public bool HasInfo { get; set; }
    /// <summary>The /Info dictionary's fields; null when the file has none.</summary>
    public PdfInfoDict? Info { get; set; }
}

/// <summary>The fields of a document /Info dictionary.</summary>
public class PdfInfoDict
{
    public string? Title { get; set; }
    public string? Author { get; set; }
    public string? Subject { get; set; }
    public string? Keywords { get; set; }
    public string? Creator { get; set; }
    public string? Producer { get; set; }
    public DateTime? CreationDate { get; set; }
    /// <summary>The /ModDate entry.</summary>
    public DateTime? ModificationDate { get; set; }
    /// <summary>Text entries other than the standard fields, by key.</summary>
    public Dictionary<string, string>? Custom { get; set; }
}
