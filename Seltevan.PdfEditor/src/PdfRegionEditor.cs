/*
 * Erases rectangular regions of PDF pages and can draw a replacement image, text or background
 * into them. Every public overload funnels into ApplyCore. Erase and Replace wrap a single edit
 * through One, file and stream overloads read the whole input into a byte array first, and async
 * overloads run the synchronous code on the thread pool. ApplyCore validates all edits before
 * parsing the document, rejects encrypted files, and checks the license page limit and each page
 * number. It then hands the edits to RegionEditEngine and rewrites the PDF only if the engine
 * reports changes.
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
  /// Static entry points with no fields of their own; each call works on its own input bytes.
  /// </summary>
  public static class PdfRegionEditor
  {
    /// <summary>
    /// Erase overloads pass a null replacement to One, so the engine only removes content and draws
    /// nothing back.
    /// </summary>
    public static PdfRegionEditResult Erase(string inputPath, string outputPath, int pageNumber, PdfRect region, PdfRegionEditOptions options = null)
    {
      return Apply(inputPath, outputPath, One(pageNumber, region, null), options);
    }
    public static byte[] Erase(byte[] data, int pageNumber, PdfRect region, PdfRegionEditOptions options = null)
    {
      return Apply(data, One(pageNumber, region, null), options);
    }
    /// <summary>
    /// Same as the overload above, but also hands back the engine's counters and warnings through
    /// result.
    /// </summary>
    public static byte[] Erase(byte[] data, int pageNumber, PdfRect region, PdfRegionEditOptions options, out PdfRegionEditResult result)
    {
      return Apply(data, One(pageNumber, region, null), options, out result);
    }
    /// <summary>
    /// Reads all of input into memory before writing anything to output; neither stream is disposed
    /// here, so the caller keeps ownership of both.
    /// </summary>
    public static PdfRegionEditResult Erase(Stream input, Stream output, int pageNumber, PdfRect region, PdfRegionEditOptions options = null)
    {
      return Apply(input, output, One(pageNumber, region, null), options);
    }
    /// <summary>
    /// The token goes only to Task.Run, so it can stop the work before it starts but does not
    /// interrupt an edit that is already running.
    /// </summary>
    public static Task<PdfRegionEditResult> EraseAsync(string inputPath, string outputPath, int pageNumber, PdfRect region, PdfRegionEditOptions options = null, CancellationToken cancellationToken = default(CancellationToken))
    {
      return Task.Run(() => Erase(inputPath, outputPath, pageNumber, region, options), cancellationToken);
    }
    public static Task<byte[]> EraseAsync(byte[] data, int pageNumber, PdfRect region, PdfRegionEditOptions options = null, CancellationToken cancellationToken = default(CancellationToken))
    {
      return Task.Run(() => Erase(data, pageNumber, region, options), cancellationToken);
    }

    /// <summary>
    /// Replace rejects a null replacement up front; a replacement with no image, text or background
    /// is not checked for here.
    /// </summary>
    public static PdfRegionEditResult Replace(string inputPath, string outputPath, int pageNumber, PdfRect region, PdfRegionReplacement replacement, PdfRegionEditOptions options = null)
    {
      if (replacement == null) throw new ArgumentNullException("replacement");
      return Apply(inputPath, outputPath, One(pageNumber, region, replacement), options);
    }
    public static byte[] Replace(byte[] data, int pageNumber, PdfRect region, PdfRegionReplacement replacement, PdfRegionEditOptions options = null)
    {
      if (replacement == null) throw new ArgumentNullException("replacement");
      return Apply(data, One(pageNumber, region, replacement), options);
    }
    public static byte[] Replace(byte[] data, int pageNumber, PdfRect region, PdfRegionReplacement replacement, PdfRegionEditOptions options, out PdfRegionEditResult result)
    {
      if (replacement == null) throw new ArgumentNullException("replacement");
      return Apply(data, One(pageNumber, region, replacement), options, out result);
    }
    public static PdfRegionEditResult Replace(Stream input, Stream output, int pageNumber, PdfRect region, PdfRegionReplacement replacement, PdfRegionEditOptions options = null)
    {
      if (replacement == null) throw new ArgumentNullException("replacement");
      return Apply(input, output, One(pageNumber, region, replacement), options);
    }
    public static Task<PdfRegionEditResult> ReplaceAsync(string inputPath, string outputPath, int pageNumber, PdfRect region, PdfRegionReplacement replacement, PdfRegionEditOptions options = null, CancellationToken cancellationToken = default(CancellationToken))
    {
      return Task.Run(() => Replace(inputPath, outputPath, pageNumber, region, replacement, options), cancellationToken);
    }
    public static Task<byte[]> ReplaceAsync(byte[] data, int pageNumber, PdfRect region, PdfRegionReplacement replacement, PdfRegionEditOptions options = null, CancellationToken cancellationToken = default(CancellationToken))
    {
      return Task.Run(() => Replace(data, pageNumber, region, replacement, options), cancellationToken);
    }

    /// <summary>
    /// The output file is written only after ApplyCore succeeds, so a failed edit leaves outputPath
    /// untouched. The input is read in full first, so inputPath and outputPath may name the same
    /// file.
    /// </summary>
    public static PdfRegionEditResult Apply(string inputPath, string outputPath, IEnumerable<PdfRegionEdit> edits, PdfRegionEditOptions options = null)
    {
      LicenseGuard.EnsureInitialized();
      if (string.IsNullOrEmpty(inputPath)) throw new ArgumentNullException("inputPath");
      if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException("outputPath");
      if (edits == null) throw new ArgumentNullException("edits");

      byte[] data = File.ReadAllBytes(inputPath);
      PdfRegionEditResult result;
      byte[] output = ApplyCore(data, edits, options, out result);
      File.WriteAllBytes(outputPath, output);
      return result;
    }

    /// <summary>
    /// Convenience overload that discards the result counters.
    /// </summary>
    public static byte[] Apply(byte[] data, IEnumerable<PdfRegionEdit> edits, PdfRegionEditOptions options = null)
    {
      PdfRegionEditResult result;
      return Apply(data, edits, options, out result);
    }

    public static byte[] Apply(byte[] data, IEnumerable<PdfRegionEdit> edits, PdfRegionEditOptions options, out PdfRegionEditResult result)
    {
      LicenseGuard.EnsureInitialized();
      if (data == null) throw new ArgumentNullException("data");
      if (edits == null) throw new ArgumentNullException("edits");

      return ApplyCore(data, edits, options, out result);
    }

    /// <summary>
    /// The input is copied from its current position to its end; output receives the edited bytes
    /// at its current position and is not flushed here.
    /// </summary>
    public static PdfRegionEditResult Apply(Stream input, Stream output, IEnumerable<PdfRegionEdit> edits, PdfRegionEditOptions options = null)
    {
      LicenseGuard.EnsureInitialized();
      if (input == null) throw new ArgumentNullException("input");
      if (output == null) throw new ArgumentNullException("output");
      if (edits == null) throw new ArgumentNullException("edits");

      byte[] data;
      using (MemoryStream ms = new MemoryStream())
      {
        input.CopyTo(ms);
        data = ms.ToArray();
      }

      PdfRegionEditResult result;
      byte[] outputData = ApplyCore(data, edits, options, out result);
      output.Write(outputData, 0, outputData.Length);
      return result;
    }

    public static Task<PdfRegionEditResult> ApplyAsync(string inputPath, string outputPath, IEnumerable<PdfRegionEdit> edits, PdfRegionEditOptions options = null, CancellationToken cancellationToken = default(CancellationToken))
    {
      return Task.Run(() => Apply(inputPath, outputPath, edits, options), cancellationToken);
    }

    public static Task<byte[]> ApplyAsync(byte[] data, IEnumerable<PdfRegionEdit> edits, PdfRegionEditOptions options = null, CancellationToken cancellationToken = default(CancellationToken))
    {
      return Task.Run(() => Apply(data, edits, options), cancellationToken);
    }

    /// <summary>
    /// Checks only the numeric sanity of an edit: finite coordinates, non-negative size, and finite
    /// replacement font size, padding and colors. Page range is checked later in ApplyCore, because
    /// the page count is known only after the document loads.
    /// </summary>
    private static void Validate(PdfRegionEdit edit)
    {
      PdfRect r = edit.Region;
      if (!IsFinite(r.X) || !IsFinite(r.Y) || !IsFinite(r.Width) || !IsFinite(r.Height))
        throw new ArgumentException("Region coordinates must be finite numbers (page " + edit.PageNumber + ").", "edit");
      // Zero width or height passes, so a degenerate rectangle is accepted here: Width = -1
      // throws, Width = 0 does not.
      if (r.Width < 0 || r.Height < 0)
        throw new ArgumentException("Region width and height cannot be negative (page " + edit.PageNumber + ").", "edit");

      PdfRegionReplacement rep = edit.Replacement;
      // A plain erase has no replacement, so there is nothing more to check.
      if (rep == null) return;

      Validate(rep.BackgroundColor, "BackgroundColor", edit.PageNumber);

      PdfRegionText t = rep.Text;
      if (t == null) return;
      // Only finiteness is tested; a zero or negative FontSize or Padding gets through this check.
      if (!IsFinite(t.FontSize))
        throw new ArgumentException("Replacement text FontSize must be a finite number (page " + edit.PageNumber + ").", "edit");
      if (!IsFinite(t.Padding))
        throw new ArgumentException("Replacement text Padding must be a finite number (page " + edit.PageNumber + ").", "edit");
      Validate(t.Color, "text Color", edit.PageNumber);
    }

    /// <summary>
    /// A null color counts as valid, so BackgroundColor and text Color may be left unset.
    /// </summary>
    private static void Validate(PdfColor color, string what, int pageNumber)
    {
      if (color == null) return;
      if (IsFinite(color.R) && IsFinite(color.G) && IsFinite(color.B)) return;
      throw new ArgumentException("Replacement " + what + " components must be finite numbers (page " + pageNumber + ").", "color");
    }

    /// <summary>
    /// True for every double except NaN and positive or negative infinity.
    /// </summary>
    private static bool IsFinite(double v)
    {
      return !double.IsNaN(v) && !double.IsInfinity(v);
    }

    /// <summary>
    /// Wraps a single edit in a one-element array. A null region throws here, before the license
    /// check in Apply, because the arguments are evaluated before Apply is called.
    /// </summary>
    private static IEnumerable<PdfRegionEdit> One(int pageNumber, PdfRect region, PdfRegionReplacement replacement)
    {
      if (region == null) throw new ArgumentNullException("region");
      return new[] { new PdfRegionEdit { PageNumber = pageNumber, Region = region, Replacement = replacement } };
    }

    /// <summary>
    /// Shared core of every overload. The edits are copied into a list in a single enumeration, so
    /// a lazy sequence is read once and the checks and the engine see the same items.
    /// </summary>
    private static byte[] ApplyCore(byte[] data, IEnumerable<PdfRegionEdit> edits, PdfRegionEditOptions options, out PdfRegionEditResult result)
    {
      List<PdfRegionEdit> editList = new List<PdfRegionEdit>();
      foreach (PdfRegionEdit edit in edits)
      {
        // Any bad entry aborts the call before the document is parsed, so no output is produced.
        if (edit == null) throw new ArgumentException("Edit list contains a null entry.", "edits");
        if (edit.Region == null) throw new ArgumentException("Every region edit needs a Region.", "edits");
        Validate(edit);
        editList.Add(edit);
      }

      PdfDocument doc = PdfDocument.Load(data);

      if (doc.IsEncrypted)
        throw new NotSupportedException("Encrypted PDF files are not supported. Remove the password protection and try again.");

      // The license page limit is checked against the whole document, not just the pages being
      // edited.
      LicenseGuard.EnforcePageLimit(doc.PageCount);

      // PageNumber is 1-based: in a 3-page document, pages 1 to 3 pass, while 0 or 4 throws
      // ArgumentOutOfRangeException.
      foreach (PdfRegionEdit edit in editList)
      {
        if (edit.PageNumber < 1 || edit.PageNumber > doc.PageCount)
          throw new ArgumentOutOfRangeException("edits", string.Format("Page {0} is out of range (document has {1} pages).", edit.PageNumber, doc.PageCount));
      }

      // A null options argument becomes a fresh PdfRegionEditOptions, so its property initializers
      // act as the defaults.
      RegionEditEngineResult engineResult = RegionEditEngine.Apply(doc, editList, options ?? new PdfRegionEditOptions());

      byte[] output;
      // When the engine changed nothing, the caller gets back the same input array rather than a
      // copy, so changing the returned bytes also changes the input.
      if (engineResult.StreamModifications.Count > 0 || engineResult.ObjectModifications.Count > 0)
        output = PdfRewriter.WriteIncrementalWithObjectMods(doc, engineResult.StreamModifications, engineResult.ObjectModifications);
      else
        output = data;

      // Warnings are copied into a new list, so the result does not share the engine's collection.
      result = new PdfRegionEditResult
      {
        ItemsErased = engineResult.ItemsErased,
        PathsErased = engineResult.PathsErased,
        TextItemsErased = engineResult.TextItemsErased,
        ImagesErased = engineResult.ImagesErased,
        ImagePlaced = engineResult.ImagePlaced,
        TextPlaced = engineResult.TextPlaced,
        Warnings = new List<string>(engineResult.Warnings),
      };
      return output;
    }
  }

  /// <summary>
  /// One operation: erase whatever lies in <see cref="Region"/> on <see cref="PageNumber"/>, and
  /// optionally draw a <see cref="Replacement"/> into the same rectangle.
  /// </summary>
  public sealed class PdfRegionEdit
  {
    /// <summary>
    /// 1-based page index; the default of 1 targets the first page.
    /// </summary>
    public int PageNumber { get; set; } = 1;
    /// <summary>
    /// Starts as an empty rectangle, so a new edit never has a null Region; setting it to null
    /// makes ApplyCore throw.
    /// </summary>
    public PdfRect Region { get; set; } = new PdfRect();
    /// <summary>What to draw into the (already erased) region afterwards. Null = just erase.</summary>
    public PdfRegionReplacement Replacement { get; set; }
  }

  /// <summary>What to draw into a region after its original content is erased.</summary>
  public sealed class PdfRegionReplacement
  {
    /// <summary>An image to place in the region.</summary>
    public byte[] ImageBytes { get; set; }
    /// <summary>How the image fills the region. Default
    /// <see cref="ImageScaleMode.ScaleToFit"/>.</summary>
    public ImageScaleMode ImageScaleMode { get; set; } = ImageScaleMode.ScaleToFit;
    /// <summary>Text to draw in the region.</summary>
    public PdfRegionText Text { get; set; }
    /// <summary>Optional solid fill under the replacement content.</summary>
    public PdfColor BackgroundColor { get; set; }
  }

  /// <summary>Text for a region replacement.</summary>
  public sealed class PdfRegionText
  {
    public string Text { get; set; } = string.Empty;
    public string FontFamily { get; set; } = "Helvetica";
    /// <summary>Size in points.</summary>
    public double FontSize { get; set; }
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public PdfColor Color { get; set; } = PdfColor.Black;
    public PdfRegionTextAlign HorizontalAlign { get; set; }
    public PdfRegionTextVAlign VerticalAlign { get; set; } = PdfRegionTextVAlign.Middle;
    /// <summary>Inset from the region's edges, in points.</summary>
    public double Padding { get; set; } = 1;
  }

  /// <summary>
  /// Passed to RegionEditEngine. When a caller passes null, ApplyCore creates a new instance, so
  /// the initializers below are the effective defaults.
  /// </summary>
  public sealed class PdfRegionEditOptions
  {
    /// <summary>How an item has to overlap the region to be erased.</summary>
    public RegionMatchMode Match { get; set; }
    public double Tolerance { get; set; } = 0.5;
    public bool EraseText { get; set; } = true;
    public bool EraseImages { get; set; } = true;
    public bool ErasePaths { get; set; } = true;
    /// <summary>Largest fraction of the page an item may cover and still be erased.</summary>
    public double MaxItemAreaFraction { get; set; } = 0.5;
    /// <summary>How to treat form content that only partly lies in the region.</summary>
    public SharedFormPolicy SharedForms { get; set; }
  }

  /// <summary>
  /// Filled by ApplyCore from the engine's counters; ApplyCore replaces the Warnings initializer
  /// with a copied list.
  /// </summary>
  public sealed class PdfRegionEditResult
  {
    public int ItemsErased { get; set; }
    public int PathsErased { get; set; }
    public int TextItemsErased { get; set; }
    public int ImagesErased { get; set; }
    public bool ImagePlaced { get; set; }
    public bool TextPlaced { get; set; }
    public List<string> Warnings { get; set; } = new List<string>();
  }
}
