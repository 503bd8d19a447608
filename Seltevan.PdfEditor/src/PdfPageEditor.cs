/*
 * Provides page-level edits (rotate, crop, reorder, delete and blank-page insertion) over file
 * paths, byte arrays and tasks, all passing into PageEditEngine on a loaded PdfDocument. Each byte
 * path loads the document, rejects encrypted input, applies the license page limit to the full
 * page count, then calls the engine. Rotate and crop get a list of object modifications from the
 * engine and hand them to PdfRewriter, returning the input untouched when nothing changed.
 * Reorder, delete and insert return the engine's bytes directly. File overloads hold the whole
 * input and result in memory, and async overloads run the byte overload on the thread pool.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Seltevan.PdfEditor.Engine;
using Seltevan.PdfEditor.Licensing;

namespace Seltevan.PdfEditor;

/// <summary>
/// PDF page editing operations: rotate, crop, reorder, delete, insert blank pages.
/// </summary>
public static class PdfPageEditor
{
    /// <summary>Rotates pages by degrees (90, 180, 270).</summary>
    public static PdfPageEditResult Rotate(string inputPath, string outputPath, int degrees, PdfPageEditOptions options = null)
    {
        // License initialization runs before the input file is read.
        Seltevan.PdfEditor.Licensing.LicenseGuard.EnsureInitialized();
        var data = File.ReadAllBytes(inputPath);
        // The out result carries the modified-page count back to the caller, and the returned
        // bytes are written even when unchanged, so the output file is still produced.
        var result = RotateCore(data, degrees, options, out var editResult);
        File.WriteAllBytes(outputPath, result);
        return editResult;
    }

    public static byte[] Rotate(byte[] data, int degrees, PdfPageEditOptions options = null)
    {
        Seltevan.PdfEditor.Licensing.LicenseGuard.EnsureInitialized();
        return RotateCore(data, degrees, options, out _);
    }

    /// <summary>
    /// The token passed to Task.Run only prevents the work from starting; once Rotate begins it
    /// runs to completion.
    /// </summary>
    public static Task<byte[]> RotateAsync(byte[] data, int degrees, PdfPageEditOptions options = null,
        System.Threading.CancellationToken cancellationToken = default)
        => Task.Run(() => Rotate(data, degrees, options), cancellationToken);

    /// <summary>
    /// Both Rotate overloads share this method, and result is assigned before either return so the
    /// out value is set on the no-change path too.
    /// </summary>
    private static byte[] RotateCore(byte[] data, int degrees, PdfPageEditOptions options, out PdfPageEditResult result)
    {
        var doc = PdfDocument.Load(data);
        // Encryption is checked before the page limit, so an encrypted file fails with
        // NotSupportedException whatever its size.
        if (doc.IsEncrypted) throw new NotSupportedException("Encrypted PDF files are not supported.");

        // The limit is applied to the whole document's page count, not just the pages named in
        // PageRange.
        LicenseGuard.EnforcePageLimit(doc.PageCount);
        // Degrees are forwarded without checking here, and a null options gives a null range,
        // which PdfPageEditOptions documents as all pages.
        var mods = PageEditEngine.Rotate(doc, degrees, options?.PageRange);

        result = new PdfPageEditResult { PagesModified = mods.Count };
        // With no modified pages the original array itself is returned, so the output is
        // byte-identical to the input.
        if (mods.Count == 0) return data;

        // Page edits here are object-level only, so the stream modification list is empty and only
        // the changed page objects go to the writer.
        return PdfRewriter.WriteIncrementalWithObjectMods(doc,
            new List<StreamModification>(), mods);
    }

    /// <summary>Crops pages to a rectangle.</summary>
    public static PdfPageEditResult Crop(string inputPath, string outputPath, PdfRect cropBox, PdfPageEditOptions options = null)
    {
        Seltevan.PdfEditor.Licensing.LicenseGuard.EnsureInitialized();
        var data = File.ReadAllBytes(inputPath);
        var result = CropCore(data, cropBox, options, out var editResult);
        File.WriteAllBytes(outputPath, result);
        return editResult;
    }

    public static byte[] Crop(byte[] data, PdfRect cropBox, PdfPageEditOptions options = null)
    {
        Seltevan.PdfEditor.Licensing.LicenseGuard.EnsureInitialized();
        return CropCore(data, cropBox, options, out _);
    }

    public static Task<byte[]> CropAsync(byte[] data, PdfRect cropBox, PdfPageEditOptions options = null,
        System.Threading.CancellationToken cancellationToken = default)
        => Task.Run(() => Crop(data, cropBox, options), cancellationToken);

    private static byte[] CropCore(byte[] data, PdfRect cropBox, PdfPageEditOptions options, out PdfPageEditResult result)
    {
        var doc = PdfDocument.Load(data);
        if (doc.IsEncrypted) throw new NotSupportedException("Encrypted PDF files are not supported.");

        LicenseGuard.EnforcePageLimit(doc.PageCount);
        // The rectangle is unpacked into X, Y, Width and Height in PDF points, bottom-left origin
        // as PdfRect describes.
        var mods = PageEditEngine.Crop(doc, cropBox.X, cropBox.Y, cropBox.Width, cropBox.Height, options?.PageRange);

        result = new PdfPageEditResult { PagesModified = mods.Count };
        if (mods.Count == 0) return data;

        return PdfRewriter.WriteIncrementalWithObjectMods(doc,
            new List<StreamModification>(), mods);
    }

    /// <summary>Reorders pages. newOrder is 1-based page numbers.</summary>
    public static void Reorder(string inputPath, string outputPath, int[] newOrder)
    {
        Seltevan.PdfEditor.Licensing.LicenseGuard.EnsureInitialized();
        var data = File.ReadAllBytes(inputPath);
        // Calls the byte overload, which repeats the license check before loading.
        var result = Reorder(data, newOrder);
        File.WriteAllBytes(outputPath, result);
    }

    public static byte[] Reorder(byte[] data, int[] newOrder)
    {
        Seltevan.PdfEditor.Licensing.LicenseGuard.EnsureInitialized();
        var doc = PdfDocument.Load(data);
        if (doc.IsEncrypted) throw new NotSupportedException("Encrypted PDF files are not supported.");
        LicenseGuard.EnforcePageLimit(doc.PageCount);
        // Unlike rotate and crop, there is no unchanged shortcut or result count here; the
        // engine's output is returned as is.
        return PageEditEngine.Reorder(doc, newOrder);
    }

    public static Task<byte[]> ReorderAsync(byte[] data, int[] newOrder, System.Threading.CancellationToken cancellationToken = default)
        => Task.Run(() => Reorder(data, newOrder), cancellationToken);

    /// <summary>Deletes pages by 1-based page numbers.</summary>
    public static void DeletePages(string inputPath, string outputPath, int[] pageNumbers)
    {
        Seltevan.PdfEditor.Licensing.LicenseGuard.EnsureInitialized();
        var data = File.ReadAllBytes(inputPath);
        var result = DeletePages(data, pageNumbers);
        File.WriteAllBytes(outputPath, result);
    }

    public static byte[] DeletePages(byte[] data, int[] pageNumbers)
    {
        Seltevan.PdfEditor.Licensing.LicenseGuard.EnsureInitialized();
        var doc = PdfDocument.Load(data);
        if (doc.IsEncrypted) throw new NotSupportedException("Encrypted PDF files are not supported.");
        LicenseGuard.EnforcePageLimit(doc.PageCount);
        return PageEditEngine.DeletePages(doc, pageNumbers);
    }

    public static Task<byte[]> DeletePagesAsync(byte[] data, int[] pageNumbers, System.Threading.CancellationToken cancellationToken = default)
        => Task.Run(() => DeletePages(data, pageNumbers), cancellationToken);

    /// <summary>Inserts blank pages after specified pages.</summary>
    public static byte[] InsertBlankPages(byte[] data, IEnumerable<PdfBlankPageInsertion> insertions)
    {
        Seltevan.PdfEditor.Licensing.LicenseGuard.EnsureInitialized();
        var doc = PdfDocument.Load(data);
        if (doc.IsEncrypted) throw new NotSupportedException("Encrypted PDF files are not supported.");
        LicenseGuard.EnforcePageLimit(doc.PageCount);
        // Sizes are resolved to points first so the engine receives plain numbers rather than the
        // enum.
        var list = new List<(int AfterPage, double Width, double Height)>();
        // The insertions sequence is enumerated once here; a null sequence throws when the loop
        // starts.
        foreach (var insertion in insertions)
        {
            var (width, height) = GetPageSizePoints(insertion.Size);
            // AfterPage is passed through as given, with 0 meaning insert at the beginning per
            // PdfBlankPageInsertion.
            list.Add((insertion.AfterPage, width, height));
        }

        return Seltevan.PdfEditor.Engine.PageEditEngine.InsertBlankPages(doc, list);
    }

    public static void InsertBlankPages(string inputPath, string outputPath, IEnumerable<PdfBlankPageInsertion> insertions)
    {
        // There is no license call here; the byte overload it calls performs it after the file has
        // been read.
        var data = File.ReadAllBytes(inputPath);
        var result = InsertBlankPages(data, insertions);
        File.WriteAllBytes(outputPath, result);
    }

    public static Task<byte[]> InsertBlankPagesAsync(byte[] data, IEnumerable<PdfBlankPageInsertion> insertions,
        System.Threading.CancellationToken cancellationToken = default)
        => Task.Run(() => InsertBlankPages(data, insertions), cancellationToken);

    /// <summary>
    /// Maps sizes to PDF points at 72 per inch: Letter 8.5 × 11 in gives 612 × 792, and A4 at 210 ×
    /// 297 mm gives 210 / 25.4 × 72 ≈ 595.28 by 841.89. Any unlisted value falls back to Letter.
    /// </summary>
    private static (double width, double height) GetPageSizePoints(PdfPageSize size) => size switch
    {
        PdfPageSize.Letter => (612, 792),
        PdfPageSize.Legal => (612, 1008),
        PdfPageSize.A3 => (841.89, 1190.55),
        PdfPageSize.A4 => (595.28, 841.89),
        PdfPageSize.A5 => (419.53, 595.28),
        PdfPageSize.Tabloid => (792, 1224),
        _ => (612, 792)
    };
}

/// <summary>Options for page editing operations.</summary>
public class PdfPageEditOptions
{
    /// <summary>Page range (1-based). Null = all pages.</summary>
    public int[] PageRange { get; set; }
}

/// <summary>Result of page edit operations.</summary>
public class PdfPageEditResult
{
    /// <summary>Number of pages modified.</summary>
    public int PagesModified { get; set; }
}

/// <summary>Insertion of blank pages.</summary>
public class PdfBlankPageInsertion
{
    /// <summary>Insert after this page (1-based). 0 = insert at beginning.</summary>
    public int AfterPage { get; set; }
    /// <summary>Page size for inserted pages.</summary>
    public PdfPageSize Size { get; set; }
}
