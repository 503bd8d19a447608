/*
 * Adds and removes PDF password protection and reports a file's encryption settings. The
 * byte-array Decrypt and Encrypt overloads do the work; the file, stream and async overloads only
 * read input into memory, delegate, and write the result. Decrypt opens the document with the
 * password, then rebuilds it with a fresh catalog, a flat page tree and a trailer that holds only
 * Root and Info. Encrypt turns the permission enum into a PDF permission word and passes it, with
 * the passwords, to PdfEncryptor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Seltevan.PdfEditor.Engine;
using Seltevan.PdfEditor.Licensing;

namespace Seltevan.PdfEditor
{
  /// <summary>
  /// Add and remove PDF password protection.
  /// </summary>
  public static class PdfSecurity
  {
    /// <summary>Remove password protection producing an unprotected PDF. The correct password must be supplied.</summary>
    public static void Decrypt(string inputPath, string outputPath, string password)
    {
      LicenseGuard.EnsureInitialized();
      byte[] data = File.ReadAllBytes(inputPath);
      byte[] result = Decrypt(data, password);
      File.WriteAllBytes(outputPath, result);
    }

    /// <summary>Remove password protection and return the decrypted PDF bytes.</summary>
    public static byte[] Decrypt(byte[] data, string password)
    {
      LicenseGuard.EnsureInitialized();
      // If the document still reports encryption after loading with the password, the password was
      // not accepted and the call fails.
      var doc = PdfDocument.Load(data, password);
      if (doc.IsEncrypted)
        throw new InvalidOperationException("Failed to decrypt PDF. Incorrect password.");

      return WriteDecryptedPdf(doc);
    }

    /// <summary>
    /// Object numbers for the catalog and the page-tree root are allocated before any page is
    /// copied, because each copied page needs pagesNum as its parent.
    /// </summary>
    private static byte[] WriteDecryptedPdf(PdfDocument doc)
    {
      // Create a clean unencrypted output
      var writer = new PdfDocumentWriter(doc.Version);

      int catNum = writer.AllocateObjectNumber();
      int pagesNum = writer.AllocateObjectNumber();
      var copier = new PdfObjectCopier(doc, writer);

      var srcCat = doc.ResolveIfRef(doc.Trailer.Get("Root")) as PdfDict;
      var pagesRef = srcCat?.Get("Pages") as PdfRef;
      // Mapping the source page-tree root to pagesNum makes any copied reference to the old root
      // point at the new one.
      if (pagesRef != null && pagesRef.ObjNum > 0)
        copier.RegisterMapping(pagesRef.ObjNum, pagesNum);

      var newKidRefs = new List<PdfRef>();
      // Pages are copied in document order, and their new references become Kids in that same
      // order.
      foreach (var srcPage in doc.Pages)
      {
        var newPageRef = PdfMerger.CopyPageDict(doc, srcPage, copier, writer, pagesNum);
        newKidRefs.Add(newPageRef);
      }

      var catDict = new PdfDict();
      catDict.Set("Type", new PdfName("Catalog"));
      catDict.Set("Pages", new PdfRef(pagesNum, 0));
      if (srcCat != null)
      {
        foreach (var kv in srcCat.Entries)
        {
          // Type and Pages already hold the new values; every other catalog entry is copied with
          // its references remapped into the new document.
          if (kv.Key == "Type" || kv.Key == "Pages") continue;
          catDict.Set(kv.Key, PdfMerger.RemapValue(kv.Value, copier));
        }
      }
      writer.WriteObject(catNum, catDict);

      var kidsArr = new PdfArray();
      foreach (var r in newKidRefs) kidsArr.Items.Add(r);
      // The rebuilt page tree is flat: one Pages node whose Kids are all the pages and whose Count
      // equals their number, so 12 pages give Count 12.
      var pagesDict = new PdfDict();
      pagesDict.Set("Type", new PdfName("Pages"));
      pagesDict.Set("Kids", kidsArr);
      pagesDict.Set("Count", new PdfInt(newKidRefs.Count));
      writer.WriteObject(pagesNum, pagesDict);

      // The new trailer carries only Root and Info, so no Encrypt entry reaches the output.
      var trailer = new PdfDict();
      trailer.Set("Root", new PdfRef(catNum, 0));
      var info = doc.Trailer.Get("Info");
      if (info != null)
        trailer.Set("Info", PdfMerger.RemapValue(info, copier));

      return writer.Finalize(trailer);
    }

    /// <summary>
    /// Input is read from its current position to its end; neither stream is disposed here.
    /// </summary>
    public static void Decrypt(Stream input, Stream output, string password)
    {
      byte[] data;
      using (var ms = new MemoryStream()) { input.CopyTo(ms); data = ms.ToArray(); }
      var result = Decrypt(data, password);
      output.Write(result, 0, result.Length);
    }

    /// <summary>
    /// The token only keeps Task.Run from starting the work; it does not interrupt a decryption
    /// already running.
    /// </summary>
    public static Task<byte[]> DecryptAsync(byte[] data, string password, CancellationToken cancellationToken = default(CancellationToken))
    {
      return Task.Run(() => Decrypt(data, password), cancellationToken);
    }

    /// <summary>Add password protection using the specified permissions.</summary>
    public static void Encrypt(string inputPath, string outputPath, PdfEncryptOptions options)
    {
      LicenseGuard.EnsureInitialized();
      byte[] data = File.ReadAllBytes(inputPath);
      byte[] result = Encrypt(data, options);
      File.WriteAllBytes(outputPath, result);
    }

    public static byte[] Encrypt(byte[] data, PdfEncryptOptions options)
    {
      LicenseGuard.EnsureInitialized();
      if (options == null) throw new ArgumentNullException("options");
      // Permissions are converted to the numeric word before the passwords are resolved; a null
      // UserPassword is sent as an empty string.
      int permFlags = ComputePermissionFlags(options.Permissions);
      // A null owner password falls back to the user password. The property defaults to "",
      // so an empty owner password falls back to the user password as well.
      return PdfEncryptor.Encrypt(data, options.UserPassword ?? "", string.IsNullOrEmpty(options.OwnerPassword) ? (options.UserPassword ?? "") : options.OwnerPassword, permFlags);
    }

    public static void Encrypt(Stream input, Stream output, PdfEncryptOptions options)
    {
      byte[] data;
      using (var ms = new MemoryStream()) { input.CopyTo(ms); data = ms.ToArray(); }
      var result = Encrypt(data, options);
      output.Write(result, 0, result.Length);
    }

    public static Task<byte[]> EncryptAsync(byte[] data, PdfEncryptOptions options, CancellationToken cancellationToken = default(CancellationToken))
    {
      return Task.Run(() => Encrypt(data, options), cancellationToken);
    }

    /// <summary>Inspect encryption status and metadata without decrypting content.</summary>
    public static PdfEncryptionInfo GetEncryptionInfo(byte[] data)
    {
      // Loads without a password and asks PdfDecryptor for the settings of the document as stored.
      var doc = PdfDocument.Load(data);
      return PdfDecryptor.GetInfo(doc);
    }

    public static PdfEncryptionInfo GetEncryptionInfo(string path)
    {
      return GetEncryptionInfo(File.ReadAllBytes(path));
    }

    public static PdfEncryptionInfo GetEncryptionInfo(Stream stream)
    {
      using (var ms = new MemoryStream()) { stream.CopyTo(ms); return GetEncryptionInfo(ms.ToArray()); }
    }

    /// <summary>
    /// Builds the PDF permission word. Bits 13 to 32 and bits 7 and 8 are always set, and each
    /// requested permission adds its own bit. For Print alone, 0xFFFFF000 | 0xC0 | 0x4 gives
    /// 0xFFFFF0C4, which is -3900 as an int.
    /// </summary>
    private static int ComputePermissionFlags(PdfPermissions perms)
    {
      int flags = unchecked((int)0xFFFFF000);
      flags |= 0x00C0;
      if ((perms & PdfPermissions.Print) != 0) flags |= 0x0004;
      if ((perms & PdfPermissions.ModifyContents) != 0) flags |= 0x0008;
      if ((perms & PdfPermissions.CopyText) != 0) flags |= 0x0010;
      if ((perms & PdfPermissions.AddAnnotations) != 0) flags |= 0x0020;
      if ((perms & PdfPermissions.FillForms) != 0) flags |= 0x0100;
      if ((perms & PdfPermissions.PrintHighQuality) != 0) flags |= 0x0800;
      return flags;
    }
  }

  /// <summary>Options for PDF encryption.</summary>
  public class PdfEncryptOptions
  {
    public string UserPassword { get; set; } = "";
    public string OwnerPassword { get; set; } = "";
    /// <summary>
    /// Passed through ComputePermissionFlags, where only the six flags tested there add a bit to
    /// the result.
    /// </summary>
    public PdfPermissions Permissions { get; set; } = PdfPermissions.All;
  }

  /// <summary>Information about PDF encryption status.</summary>
  public class PdfEncryptionInfo
  {
    public bool IsEncrypted { get; set; }
    public int Version { get; set; }
    public int Revision { get; set; }
    public int KeyLengthBits { get; set; }
    public int PermissionFlags { get; set; }
  }
}
