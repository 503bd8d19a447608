/*
 * Turns each requested vector graphic into an image. Execute first re-runs
 * VectorGraphicsFinder.Find without thumbnails, so that the caller's indices point into the same
 * list. Validate then turns the requests into Jobs sorted by index. Each job gets one image
 * resource, and every occurrence of its graphic has paths erased and image drawing ops appended to
 * its page. All stream and object edits collect in two shared lists and are written once at the
 * end. When nothing changed, the caller's original array comes back as is.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace Seltevan.PdfEditor.Engine;

// Replaces vector graphics found by VectorGraphicsFinder with an image: for
// each occurrence the overlapping paths (or the whole cluster) are erased
// and the image is drawn into the occurrence's bounds. The result is written
// as an incremental update.
internal static class VectorGraphicsReplacer
{
    public static byte[] Execute(PdfDocument doc, byte[] original,
        IList<PdfVectorGraphicReplacement>? replacements,
        PdfVectorGraphicReplaceOptions? opts,
        PdfVectorGraphicsReplaceResult result,
        CancellationToken ct = default)
    {
        if (opts == null) opts = new PdfVectorGraphicReplaceOptions();

        // Indices refer to a find without thumbnails, run with the caller's find options.
        var graphics = VectorGraphicsFinder.Find(doc, opts.FindOptions ?? new PdfVectorGraphicsFindOptions(), false, ct);
        // Set before validation, so the count is reported even when a later check throws or
        // nothing gets replaced.
        result.GraphicsFound = graphics.Count;

        var jobs = Validate(replacements, graphics);
        // Returns the very array passed in, not a copy.
        if (jobs.Count == 0) return original;

        var streamMods = new List<StreamModification>();
        var objectMods = new List<ObjectModification>();
        // BeginDeferredFlush here is paired with FlushPending below. Every edit in between lands
        // in streamMods and objectMods, and new objects go through the same sink.
        var sink = RegionEditEngine.CreateObjectSink(doc);
        RegionEditEngine.BeginDeferredFlush(streamMods);

        // One image resource per distinct byte array instance.
        var placed = new Dictionary<byte[], RegionEditEngine.PlacedImage>(ReferenceEqualityComparer.Instance);
        for (int j = 0; j < jobs.Count; j++)
        {
            ct.ThrowIfCancellationRequested();
            var job = jobs[j];
            RegionEditEngine.PlacedImage image;
            // A failed image is never stored in placed. A later job sharing the same array tries
            // again and adds its own warning.
            if (!placed.TryGetValue(job.ImageBytes, out image))
            {
                try
                {
                    image = RegionEditEngine.CreateImageResource(sink, job.ImageBytes);
                }
                catch (Exception ex)
                {
                    result.Warnings.Add("Graphic " + job.Index + ": the replacement image could not be used: " + ex.Message);
                    continue;
                }
                placed[job.ImageBytes] = image;
            }

            // A per-replacement scale mode overrides the one in the options.
            ImageScaleMode mode = job.ScaleMode ?? opts.ScaleMode;
            int replaced = 0;
            for (int o = 0; o < job.Graphic.Occurrences.Count; o++)
            {
                ct.ThrowIfCancellationRequested();
                int pageNumber = job.Graphic.PageNumbers[o];
                // Occurrences whose page number is outside the document are skipped without a
                // warning.
                if (pageNumber < 1 || pageNumber > doc.PageCount) continue;
                var page = doc.Pages[pageNumber - 1];
                double[] bounds = job.Graphic.OccurrenceBounds[o];
                double bw = bounds[2] - bounds[0];
                double bh = bounds[3] - bounds[1];
                if (!(bw > 0.0) || !(bh > 0.0))
                {
                    result.Warnings.Add("Graphic " + job.Index + " on page " + pageNumber
                        + " has zero width or height; it was left alone.");
                    continue;
                }

                double ix, iy, iw, ih;
                RegionEditEngine.ComputeImageBox(mode, image.PixelWidth, image.PixelHeight,
                    bounds[0], bounds[1], bw, bh, out ix, out iy, out iw, out ih);

                // Without EraseWholeCluster, only items whose bounds touch the image box are
                // erased. When the box is smaller than the occurrence bounds, items lying wholly
                // outside it stay visible.
                var erase = opts.EraseWholeCluster
                    ? job.Graphic.Occurrences[o]
                    : Overlapping(job.Graphic.Occurrences[o], ix, iy, iw, ih);
                if (erase.Count > 0)
                {
                    var stats = RegionEditEngine.DeleteItems(doc, page, erase, opts.SharedForms,
                        streamMods, objectMods, sink, result.Warnings);
                    result.ItemsErased += stats.Total;
                }

                // The background ops go first, so the image is painted over them. The box computed
                // above only picks what to erase; AppendImageOps gets the mode and the occurrence
                // bounds.
                var ops = new StringBuilder();
                if (opts.BackgroundColor != null)
                    RegionEditEngine.AppendBackgroundOps(ops, opts.BackgroundColor, bounds);
                RegionEditEngine.AppendImageOps(ops, image, mode, bounds);
                var resources = new Dictionary<string, PdfObj>(1);
                resources[image.ResourceName] = image.Reference;
                // Latin-1 keeps each character of the operator text as exactly one byte.
                RegionEditEngine.AppendToPageContent(doc, page, Latin1.GetBytes(ops.ToString()), resources, null,
                    streamMods, objectMods, sink, result.Warnings);
                // Counts occurrences that got image ops, whether or not anything was erased.
                replaced++;
            }

            if (replaced > 0)
            {
                result.GraphicsReplaced++;
                result.OccurrencesReplaced += replaced;
            }
        }

        // Pending edits must be flushed before the sink's new objects are collected into
        // objectMods.
        RegionEditEngine.FlushPending(doc, streamMods, objectMods, sink, result.Warnings);
        RegionEditEngine.CollectNewObjects(sink, objectMods);
        if (streamMods.Count == 0 && objectMods.Count == 0) return original;
        return PdfRewriter.WriteIncrementalWithObjectMods(doc, streamMods, objectMods);
    }

    /// <summary>
    /// One validated request. Index is the caller's graphic index, and a null ScaleMode falls back
    /// to the options.
    /// </summary>
    private sealed class Job
    {
        public int Index;
        public VectorGraphic Graphic = null!;
        public ImageScaleMode? ScaleMode;
        public byte[] ImageBytes = new byte[0];
    }

    /// <summary>
    /// Keys images by array identity, so equal contents in two separate arrays produce two
    /// resources and no image bytes are ever hashed. RuntimeHelpers.GetHashCode is the identity
    /// hash, which matches ReferenceEquals.
    /// </summary>
    private sealed class ReferenceEqualityComparer : IEqualityComparer<byte[]>
    {
        public static readonly VectorGraphicsReplacer.ReferenceEqualityComparer Instance = new VectorGraphicsReplacer.ReferenceEqualityComparer();

        public bool Equals(byte[]? a, byte[]? b)
        {
            return ReferenceEquals(a, b);
        }

        public int GetHashCode(byte[] obj)
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }

    private static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");

    /// <summary>
    /// Every check throws ArgumentException before any page is touched: null entry, index outside
    /// the found list, missing or empty bytes, or a repeated index.
    /// </summary>
    private static List<VectorGraphicsReplacer.Job> Validate(
        IList<PdfVectorGraphicReplacement>? replacements,
        List<VectorGraphic> graphics)
    {
        var jobs = new List<VectorGraphicsReplacer.Job>();
        if (replacements == null) return jobs;

        var seen = new HashSet<int>();
        for (int i = 0; i < replacements.Count; i++)
        {
            var r = replacements[i];
            if (r == null)
                throw new ArgumentException(
                    "The replacement list contains a null entry.", "replacements");

            if (r.GraphicIndex < 0 || r.GraphicIndex >= graphics.Count)
                throw new ArgumentException(
                    "Graphic index " + r.GraphicIndex + " is out of range: this document has "
                    + graphics.Count + " vector graphic" + (graphics.Count == 1 ? "" : "s")
                    + ". Indices must come from a Find on this same document, with the same options.",
                    "replacements");

            if (r.ImageBytes == null || r.ImageBytes.Length == 0)
                throw new ArgumentException(
                    "Graphic " + r.GraphicIndex + " has no replacement image bytes.", "replacements");

            if (!seen.Add(r.GraphicIndex))
                throw new ArgumentException(
                    "Graphic " + r.GraphicIndex + " appears twice in the replacement list.",
                    "replacements");

            jobs.Add(new Job
            {
                Index = r.GraphicIndex,
                Graphic = graphics[r.GraphicIndex],
                ImageBytes = r.ImageBytes,
                ScaleMode = r.ScaleMode,
            });
        }

        // Processing follows graphic index, not list order. For example, requests for indices 3
        // and 0 run as 0, then 3.
        jobs.Sort(delegate (VectorGraphicsReplacer.Job a, VectorGraphicsReplacer.Job b)
        {
            return a.Index.CompareTo(b.Index);
        });
        return jobs;
    }

    // Items of one occurrence whose bounds intersect the image box.
    private static List<ContentItem> Overlapping(List<ContentItem> items, double x, double y, double w, double h)
    {
        // Turns origin and size into corner form. For example, x=10, y=20, w=30, h=40 gives [10,
        // 20, 40, 60].
        var window = new double[] { x, y, x + w, y + h };
        var list = new List<ContentItem>(items.Count);
        for (int i = 0; i < items.Count; i++)
        {
            if (ContentGeometry.RectsIntersect(items[i].Bounds, window))
                list.Add(items[i]);
        }
        return list;
    }
}
