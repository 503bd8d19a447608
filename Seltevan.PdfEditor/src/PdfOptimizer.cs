using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Seltevan.PdfEditor.Engine;

namespace Seltevan.PdfEditor
{
    /// <summary>
    /// Whole-document PDF optimization:
    ///   • removes unreferenced (garbage) objects,
    ///   • collapses duplicate objects onto one canonical copy,
    ///   • removes document metadata when requested,
    ///   • optionally downsamples images so their pixel resolution does not exceed a target DPI,
    ///   • recompresses unfiltered streams with Flate where it actually saves space,
    ///   • rebuilds the cross-reference structure in one fresh pass.
    /// </summary>
    public static class PdfOptimizer
    {
        // Filters whose byte round-trip is loss-free for the data, so rebuilding the stream
        // with the same chain (or with Flate) is pixel-exact.
        static readonly HashSet<string> LosslessFilters = new HashSet<string>(StringComparer.Ordinal)
        {
            "FlateDecode", "Fl", "LZWDecode", "LZW", "ASCIIHexDecode", "AHx",
            "ASCII85Decode", "A85", "RunLengthDecode", "RL",
        };

        /// <summary>A downsampling decision for one image XObject, used to compute a single
        /// consistent target size per image.</summary>
        private sealed class ImagePlan
        {
            public int TargetWidth;
            public int TargetHeight;
            public int Components;          // 1 = gray, 3 = RGB, 4 = CMYK

            // Source classification (set by PlanImage).
            public bool Jpeg;               // source ends in a DCTDecode filter
            public int JpegQuality;         // quality for the recompressed JPEG output

            // Encoded output (filled by PrepareDownsample).
            public PdfDict Dict;            // output stream dictionary (Filter set to the output codec)
            public byte[] Data;             // output stream bytes

            // /ColorTransform from the stream's decode parameters; -1 when absent.
            public int ColorTransform = -1;
        }

        /// <summary>Optimize a PDF located on disk, writing the result to another path.</summary>
        public static PdfOptimizeResult Optimize(string inputPath, string outputPath, PdfOptimizeOptions options = null)
        {
            EnsureReady();
            if (string.IsNullOrEmpty(inputPath)) throw new ArgumentNullException(nameof(inputPath));
            if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException(nameof(outputPath));

            byte[] input = File.ReadAllBytes(inputPath);
            byte[] output = OptimizeCore(input, options ?? new PdfOptimizeOptions(), out PdfOptimizeResult stats);
            File.WriteAllBytes(outputPath, output);
            FillSizes(stats, input.Length, output.Length);
            return stats;
        }

        /// <summary>Read a PDF from a stream, write the optimized file to another stream.</summary>
        public static PdfOptimizeResult Optimize(Stream input, Stream output, PdfOptimizeOptions options = null)
        {
            EnsureReady();
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (output == null) throw new ArgumentNullException(nameof(output));

            byte[] inData;
            using (var ms = new MemoryStream())
            {
                input.CopyTo(ms);
                inData = ms.ToArray();
            }
            byte[] outData = OptimizeCore(inData, options ?? new PdfOptimizeOptions(), out PdfOptimizeResult stats);
            output.Write(outData, 0, outData.Length);
            FillSizes(stats, inData.Length, outData.Length);
            return stats;
        }

        /// <summary>Optimize an in-memory PDF and return the optimized bytes.</summary>
        public static byte[] Optimize(byte[] inputData, PdfOptimizeOptions options = null)
        {
            EnsureReady();
            if (inputData == null) throw new ArgumentNullException(nameof(inputData));
            // This overload returns only the bytes, so the statistics are discarded and their
            // sizes are never filled in.
            return OptimizeCore(inputData, options ?? new PdfOptimizeOptions(), out _);
        }

        /// <summary>Optimize an in-memory PDF and return both the optimized bytes and the statistics.</summary>
        public static byte[] Optimize(byte[] inputData, PdfOptimizeOptions options, out PdfOptimizeResult result)
        {
            EnsureReady();
            if (inputData == null) throw new ArgumentNullException(nameof(inputData));
            byte[] output = OptimizeCore(inputData, options ?? new PdfOptimizeOptions(), out result);
            FillSizes(result, inputData.Length, output.Length);
            return output;
        }

        /// <summary>
        /// The token only keeps the work from starting. Once Optimize is running it is not
        /// observed.
        /// </summary>
        public static Task<PdfOptimizeResult> OptimizeAsync(string inputPath, string outputPath,
            PdfOptimizeOptions options = null, CancellationToken cancellationToken = default)
            => Task.Run(() => Optimize(inputPath, outputPath, options), cancellationToken);

        public static Task<byte[]> OptimizeAsync(byte[] inputData, PdfOptimizeOptions options = null,
            CancellationToken cancellationToken = default)
            => Task.Run(() => Optimize(inputData, options), cancellationToken);

        private static void FillSizes(PdfOptimizeResult stats, long original, long optimized)
        {
            stats.OriginalSize = original;
            stats.OptimizedSize = optimized;
            stats.BytesSaved = original - optimized;
            // The reduction is rounded to two decimals and is negative when the output grew. For
            // example, 1,000,000 bytes down to 640,000 gives 36. An empty input reports 0.
            stats.ReductionPercent = original > 0 ? Math.Round((double)(original - optimized) / original * 100.0, 2) : 0;
        }

        // ---------------------------------------------------------------------------------------

        static byte[] OptimizeCore(byte[] data, PdfOptimizeOptions opts, out PdfOptimizeResult stats)
        {
            // Parse the source document (repairing damaged cross-references when needed).
            var doc = PdfDocument.Load(data);
            if (doc.IsEncrypted)
                throw new NotSupportedException("Encrypted PDF files are not supported. Remove the password protection and try again.");
            // The page limit is checked before any rewriting work is done.
            Seltevan.PdfEditor.Licensing.LicenseGuard.EnforcePageLimit(doc.PageCount);

            stats = new PdfOptimizeResult();

            // The document catalog must survive (and is the root the rebuilt file is anchored to).
            PdfObj root = doc.Trailer.Get("Root");
            if (root == null) throw new InvalidDataException("The PDF has no document catalog (/Root) in its trailer.");

            // 1. Duplicate objects collapse onto one canonical copy.
            Dictionary<int, int> dupMap = null;
            if (opts.RemoveDuplicateObjects)
                dupMap = ObjectDeduplicator.FindDuplicates(doc);

            // Per-object content overrides (used to drop document metadata).
            var overrides = new Dictionary<int, PdfObj>();
            if (opts.RemoveMetadata && root is PdfRef rootRef)
            {
                // The override is keyed by the canonical number, because the writer and Reach only
                // ever resolve canonical numbers.
                int rootCanon = Canonical(rootRef.ObjNum, dupMap);
                if (doc.ResolveObject(rootRef) is PdfDict cat && cat.Get("Metadata") != null)
                {
                    // The /Metadata object is no longer referenced from the (rebuilt) catalog, so
                    // marking it for removal only requires dropping the catalog's /Metadata entry.
                    var catalogWithoutMetadata = new PdfDict();
                    foreach (var kv in cat.Entries)
                        if (kv.Key != "Metadata") catalogWithoutMetadata.Set(kv.Key, kv.Value);
                    overrides[rootCanon] = catalogWithoutMetadata;
                }
            }

            // 2. Rebuild the trailer: canonical /Root, canonical /Info (unless metadata removal was
            //    requested), canonical /ID.
            var newTrailer = new PdfDict();
            newTrailer.Set("Root", RemapReferences(root, dupMap));
            // Removing metadata also drops /Info, so the rebuilt trailer no longer points at it
            // and the reachability walk discards it.
            if (!opts.RemoveMetadata)
            {
                PdfObj info = doc.Trailer.Get("Info");
                if (info != null) newTrailer.Set("Info", RemapReferences(info, dupMap));
            }
            PdfObj idArr = doc.Trailer.Get("ID");
            if (idArr != null) newTrailer.Set("ID", RemapReferences(idArr, dupMap));

            // 3. Reachability walk from the new trailer with canonical mapping.
            SortedSet<int> reachable = Reach(doc, newTrailer, dupMap, overrides);
            int totalObjects = 0;
            foreach (var kv in doc.XrefTable)
                if (kv.Key > 0 && kv.Value.InUse) totalObjects++;
            // Every in-use entry that is not reachable counts as removed. Entry 0 is excluded, and
            // Max keeps the count from going negative on damaged tables.
            stats.UnreferencedObjectsRemoved = Math.Max(0, totalObjects - reachable.Count);
            if (dupMap != null)
            {
                // Dropped duplicates are counted separately from unreferenced objects.
                foreach (var p in dupMap)
                    if (reachable.Contains(p.Value)) stats.DuplicatesRemoved++;
                stats.UnreferencedObjectsRemoved = Math.Max(0, stats.UnreferencedObjectsRemoved - stats.DuplicatesRemoved);
            }

            // 3b. Plan image downsampling: one consistent target per image XObject across all
            //     pages and soft-mask references. An image whose re-encoding does not shrink
            //     is simply skipped.
            Dictionary<int, ImagePlan> plans = opts.DownsampleImages && opts.MaxImageDpi > 0
                ? PlanDownsampling(doc, opts.MaxImageDpi, opts.JpegQuality, reachable, dupMap)
                : null;
            if (plans != null)
                foreach (ImagePlan p in plans.Values)
                    if (p.Dict != null) p.Dict = (PdfDict)RemapReferences(p.Dict, dupMap);

            // 4. Write every reachable object in a fresh pass.
            int maxNum = 0;
            foreach (int n in reachable) if (n > maxNum) maxNum = n;
            var writer = new PdfDocumentWriter(doc.Version, opts.UseObjectStreams);
            // Reserving up to the highest reachable number keeps the original object numbers, so
            // references written without renumbering still point at the right objects.
            writer.ReserveThrough(maxNum);

            foreach (int num in reachable)
            {
                PdfObj obj = Resolve(doc, num, overrides);
                // An object that cannot be resolved is not written, and references to it read as
                // null.
                if (obj == null) continue;                       // dangling reference → null
                obj = RemapReferences(obj, dupMap);              // duplicates → their canonical copy

                if (obj is PdfStream stream)
                {
                    WriteOptimizedStream(writer, num, stream, opts, stats, plans);
                }
                else
                {
                    writer.WriteObject(num, obj);
                }
            }

            // 5. Emit the new cross-reference structure + trailer.
            return writer.Finalize(newTrailer);
        }

        // ---------------------------------------------------------------------------------------

        static int Canonical(int objNum, Dictionary<int, int> duplicateMap)
            => duplicateMap != null && duplicateMap.TryGetValue(objNum, out int c) ? c : objNum;

        /// <summary>Resolve an object number, applying metadata-removal overrides first.</summary>
        static PdfObj Resolve(PdfDocument doc, int objNum, Dictionary<int, PdfObj> overrides)
        {
            if (overrides.TryGetValue(objNum, out PdfObj ov)) return ov;
            int gen = doc.XrefTable.TryGetValue(objNum, out PdfCrossRefEntry entry) ? entry.GenNum : 0;
            try
            {
                return doc.ResolveObject(new PdfRef(objNum, gen));
            }
            catch
            {
                return null;                                     // a missing object is just "null"
            }
        }

        /// <summary>Depth-first reachability from the new trailer, mapping duplicates to their
        /// canonical copy and following references in stream dictionaries too.</summary>
        static SortedSet<int> Reach(PdfDocument doc, PdfDict trailer, Dictionary<int, int> duplicateMap,
                                    Dictionary<int, PdfObj> overrides)
        {
            var seen = new SortedSet<int>();
            var stack = new Stack<PdfObj>();
            foreach (var kv in trailer.Entries) stack.Push(kv.Value);

            while (stack.Count > 0)
            {
                PdfObj obj = stack.Pop();
                switch (obj)
                {
                    case PdfRef r:
                        {
                            // Reachability follows canonical numbers, so a duplicate that is
                            // referenced is never itself kept, only its canonical copy.
                            int canon = Canonical(r.ObjNum, duplicateMap);
                            // Object 0 and negative numbers are never real objects. Seen.Add also
                            // stops reference cycles from looping forever.
                            if (canon <= 0 || !seen.Add(canon)) break;
                            PdfObj target = Resolve(doc, canon, overrides);
                            if (target != null) stack.Push(target);
                            break;
                        }
                    case PdfDict d:
                        foreach (var kv in d.Entries) stack.Push(kv.Value);
                        break;
                    case PdfArray a:
                        foreach (var item in a.Items) stack.Push(item);
                        break;
                    case PdfStream s:
                        // References inside a stream's dictionary, such as /Resources or /SMask,
                        // keep their targets alive.
                        stack.Push(s.Dict);
                        break;
                }
            }
            return seen;
        }

        // ---------------------------------------------------------------------------------------

        static void WriteOptimizedStream(PdfDocumentWriter writer, int objNum, PdfStream stream,
                                         PdfOptimizeOptions opts, PdfOptimizeResult stats,
                                         Dictionary<int, ImagePlan> plans)
        {
            // Downsampled images use their pre-encoded output.
            if (plans != null && plans.TryGetValue(objNum, out ImagePlan plan) && plan.Data != null)
            {
                writer.WriteRawStream(objNum, plan.Dict, plan.Data);
                stats.ImagesDownsampled++;
                return;
            }

            // Leave already-filtered streams and metadata alone.
            byte[] raw = stream.RawData ?? Array.Empty<byte>();
            // Metadata streams are never recompressed, so they stay readable as plain text.
            bool isMetadata = string.Equals(stream.Dict.GetName("Type"), "Metadata", StringComparison.Ordinal);
            if (opts.CompressStreams && raw.Length > 0 && !isMetadata && !HasFilter(stream.Dict))
            {
                byte[] packed = FlateCodec.Compress(raw);
                // Recompression is kept only when it is strictly smaller. Otherwise the raw bytes
                // are written unchanged.
                if (packed.Length < raw.Length)
                {
                    // The old /Length, /DecodeParms and /DL entries describe the previous bytes,
                    // so they are removed before the new filter is set.
                    var d = CopyDict(stream.Dict, "Length", "Filter", "DecodeParms", "DL");
                    d.Set("Filter", new PdfName("FlateDecode"));
                    writer.WriteRawStream(objNum, d, packed);
                    stats.StreamsCompressed++;
                    return;
                }
            }

            writer.WriteRawStream(objNum, CopyDict(stream.Dict, "Length"), raw);
        }

        static bool HasFilter(PdfDict dict)
        {
            PdfObj f = dict.Get("Filter");
            if (f == null || f is PdfNull) return false;
            // A null filter or an empty filter array counts as unfiltered, so such streams can
            // still be compressed.
            return !(f is PdfArray fa) || fa.Count > 0;
        }

        static PdfDict CopyDict(PdfDict source, params string[] skip)
        {
            var d = new PdfDict();
            foreach (var kv in source.Entries)
                if (Array.IndexOf(skip, kv.Key) < 0) d.Set(kv.Key, kv.Value);
            return d;
        }

        // ======================================================================================
        // Image downsampling
        // ======================================================================================

        /// <summary>
        /// Compute a per-image downsampling plan. For every image drawn on any page, the greatest
        /// rendering scale anywhere in the document sets its target (so one XObject keeps a single
        /// consistent resolution); images without a recorded scale fall back to the largest page
        /// size. Soft masks whose geometry matches their parent image follow the parent's target
        /// so transparency edges stay aligned.
        /// </summary>
        private static Dictionary<int, ImagePlan> PlanDownsampling(PdfDocument doc, int maxDpi,
            int jpegQuality, SortedSet<int> reachable, Dictionary<int, int> dupMap)
        {
            var plans = new Dictionary<int, ImagePlan>();

            // Largest rendered scale (points per unit of image space) per image, from a geometry
            // pass over every page's content.
            var scales = new Dictionary<int, double[]>();       // objNum -> {sx, sy}
            var geoOpts = new ContentGeometryOptions { IncludeText = false, IncludePaths = false, IncludeContours = false, IncludeImages = true };
            foreach (PdfPage page in doc.Pages)
            {
                List<ContentItem> items;
                try { items = ContentGeometry.Extract(doc, page, geoOpts); }
                catch { continue; }
                foreach (ContentItem it in items)
                {
                    if (it.Kind != ContentItemKind.Image || it.XObjectNum < 0) continue;
                    Matrix3x2 m = it.Ctm;
                    // These are the lengths of the CTM's two column vectors, so rotation and skew
                    // do not change the measured width and height on the page.
                    double sx = Math.Sqrt(m.A * m.A + m.B * m.B);
                    double sy = Math.Sqrt(m.C * m.C + m.D * m.D);
                    if (sx <= 0 || sy <= 0) continue;
                    double[] cur;
                    // A merged duplicate's placements count toward its canonical copy, which is
                    // the one drawn in its place.
                    int num = Canonical(it.XObjectNum, dupMap);
                    if (!scales.TryGetValue(num, out cur))
                        scales[num] = new[] { sx, sy };
                    else
                    {
                        // Each axis keeps its own maximum across every placement. This lets the
                        // largest drawing of a shared XObject set its single target resolution.
                        if (sx > cur[0]) cur[0] = sx;
                        if (sy > cur[1]) cur[1] = sy;
                    }
                }
            }

            // 612 × 792 points is the starting floor. Larger pages raise it, so images with no
            // recorded placement are limited by the biggest page, never by a smaller one.
            double maxPageW = 612, maxPageH = 792;              // letter fallback for images without a recorded scale
            foreach (PdfPage page in doc.Pages)
            {
                if (page.Width > maxPageW) maxPageW = page.Width;
                if (page.Height > maxPageH) maxPageH = page.Height;
            }

            // Walk every page's resources and annotation appearance streams for candidate images
            // (deduplicated by object number across pages).
            var images = new Dictionary<int, PdfStream>();
            var visitedForms = new HashSet<int>();
            foreach (PdfPage page in doc.Pages)
            {
                var res = doc.ResolveIfRef(page.PageDict.Get("Resources")) as PdfDict;
                CollectImages(doc, res, images, visitedForms, 0);
                PdfArray annots = doc.ResolveIfRef(page.PageDict.Get("Annots")) as PdfArray;
                if (annots == null) continue;
                foreach (PdfObj ao in annots.Items)
                {
                    PdfDict annot = doc.ResolveIfRef(ao) as PdfDict;
                    if (annot == null) continue;
                    PdfObj apEntry = doc.ResolveIfRef(annot.Get("AP"));
                    if (!(apEntry is PdfDict ap)) continue;
                    foreach (var kv in ap.Entries)
                    {
                        PdfObj apn = doc.ResolveIfRef(kv.Value);
                        if (apn is PdfStream form) CollectForm(doc, (kv.Value as PdfRef)?.ObjNum ?? -1, form, images, visitedForms, 1);
                        else if (apn is PdfDict states)
                            foreach (var sk in states.Entries)
                                if (doc.ResolveIfRef(sk.Value) is PdfStream sform) CollectForm(doc, (sk.Value as PdfRef)?.ObjNum ?? -1, sform, images, visitedForms, 1);
                    }
                }
            }

            // Images used as masks are planned together with their parent image.
            var maskOf = new HashSet<int>();
            foreach (PdfStream img in images.Values)
                foreach (string key in new[] { "SMask", "Mask" })
                    if (img.Dict.Get(key) is PdfRef mr) maskOf.Add(mr.ObjNum);

            foreach (var kv in images)
            {
                int objNum = kv.Key;
                // Masks are never planned on their own. They are planned only through a parent, so
                // their size always follows the parent's decision.
                if (maskOf.Contains(objNum) || !reachable.Contains(objNum)) continue; // masks handled via parents; skip unreachable
                double limitW, limitH;
                if (scales.TryGetValue(objNum, out double[] s))
                {
                    // Image space is the unit square, so the CTM column length is the drawn size
                    // in points. Dividing by 72 gives inches, and multiplying by maxDpi gives the
                    // pixel ceiling. For example, sx 144 at 300 DPI gives 600 px.
                    limitW = s[0] / 72.0 * maxDpi;
                    limitH = s[1] / 72.0 * maxDpi;
                }
                else
                {
                    limitW = maxPageW / 72.0 * maxDpi;
                    limitH = maxPageH / 72.0 * maxDpi;
                }
                ImagePlan plan = PlanImage(doc, kv.Value, limitW, limitH, jpegQuality);
                if (plan == null) continue;
                if (!PrepareDownsample(kv.Value, plan, enforceSizeGuard: true)) continue;

                int w = (int)(kv.Value.Dict.GetInt("Width") ?? 0), h = (int)(kv.Value.Dict.GetInt("Height") ?? 0);
                // Max(1, w) guards against division by zero when /Width is missing. PlanImage has
                // already rejected zero sizes for this image.
                double mf = (double)plan.TargetWidth / Math.Max(1, w);

                // Soft masks (/SMask, /Mask) are images too. A mask with the parent's geometry
                // (or a /Matte entry) must follow the parent's target exactly so transparency
                // edges stay aligned; any other mask is scaled by the same factor.
                var maskPlans = new List<KeyValuePair<int, ImagePlan>>();
                bool masksOk = true;
                foreach (string key in new[] { "SMask", "Mask" })
                {
                    if (!(kv.Value.Dict.Get(key) is PdfRef mRef) || !reachable.Contains(mRef.ObjNum)) continue;
                    if (!(doc.ResolveObject(mRef) is PdfStream maskStream)) continue;
                    int mw = (int)(maskStream.Dict.GetInt("Width") ?? 0), mh = (int)(maskStream.Dict.GetInt("Height") ?? 0);
                    // A /Matte entry means the mask's samples pair with the parent's pixels, so it
                    // is treated as matching geometry even when the recorded sizes differ.
                    bool sameGeom = (mw == w && mh == h) || maskStream.Dict.Get("Matte") != null;

                    // This mask was already planned under another parent. A same-geometry mask
                    // whose target differs from this parent's target would misalign, so this
                    // parent is then dropped instead of re-planning the shared mask.
                    if (plans.TryGetValue(mRef.ObjNum, out ImagePlan mp))
                    {
                        if (sameGeom && (mp.TargetWidth != plan.TargetWidth || mp.TargetHeight != plan.TargetHeight))
                            masksOk = false;
                        continue;
                    }
                    ImagePlan mplan;
                    if (sameGeom)
                    {
                        mplan = PlanImage(doc, maskStream, plan.TargetWidth, plan.TargetHeight, jpegQuality);
                        if (mplan != null) { mplan.TargetWidth = plan.TargetWidth; mplan.TargetHeight = plan.TargetHeight; }
                    }
                    else
                    {
                        // A mask with its own geometry is scaled by the parent's width factor mf.
                        // For example, a 1000 px parent going to 500 gives mf 0.5, so a 400 × 300
                        // mask targets 200 × 150. This mask keeps the size guard, and if it fails
                        // only the mask is left alone.
                        mplan = PlanImage(doc, maskStream, mw * mf, mh * mf, jpegQuality);
                        if (mplan == null || !PrepareDownsample(maskStream, mplan, enforceSizeGuard: true)) continue;
                        maskPlans.Add(new KeyValuePair<int, ImagePlan>(mRef.ObjNum, mplan));
                        continue;
                    }
                    // A same-geometry mask is encoded without the size guard, because it must
                    // match the parent. If it cannot be encoded at all, the parent is skipped too,
                    // so parent and mask never diverge.
                    if (mplan == null || !PrepareDownsample(maskStream, mplan, enforceSizeGuard: false)) { masksOk = false; break; }
                    maskPlans.Add(new KeyValuePair<int, ImagePlan>(mRef.ObjNum, mplan));
                }
                // Plans are committed only after every required mask succeeded. A failed mask
                // therefore leaves both the image and its masks untouched.
                if (!masksOk) continue;

                plans[objNum] = plan;
                foreach (var mk in maskPlans) plans[mk.Key] = mk.Value;
            }

            return plans;
        }

        /// <summary>Plan whether (and to what size) an image stream should be downsampled.
        /// Handles 8-bit images with 1 to 4 color components whose filters are lossless or end in
        /// DCTDecode; anything else is skipped.</summary>
        private static ImagePlan PlanImage(PdfDocument doc, PdfStream image, double limitW, double limitH, int jpegQuality)
        {
            PdfDict dict = image.Dict;
            // The JPEG path applies only when DCTDecode is the final filter of the chain;
            // every earlier filter must be lossless.
            List<string> filters = SafeFilters(image);
            if (filters == null) return null;
            bool jpeg = false;
            for (int i = 0; i < filters.Count; i++)
            {
                string fil = filters[i];
                // JPEG handling applies only when DCTDecode is the last filter. Any filter before
                // it must be in LosslessFilters, or the image is not planned.
                if (i == filters.Count - 1 && (fil == "DCTDecode" || fil == "DCT")) { jpeg = true; break; }
                if (!LosslessFilters.Contains(fil)) return null;
            }
            if ((dict.GetInt("BitsPerComponent") ?? 0) != 8) return null;
            if (dict.Get("ImageMask") is PdfBool b && b.Value) return null;
            // A color-key /Mask array is tied to the source sample values, so such images are not
            // resampled.
            if (doc.ResolveIfRef(dict.Get("Mask")) is PdfArray) return null;   // masked images stay at source resolution
            int w = (int)(dict.GetInt("Width") ?? 0), h = (int)(dict.GetInt("Height") ?? 0);
            if (w <= 0 || h <= 0) return null;
            int comps = ColorComponents(doc, dict);
            // Only 1, 3 or 4 interleaved 8-bit components are resampled. Zero means unknown, and
            // anything above 4 is also skipped.
            if (comps < 1 || comps > 4) return null;                            // Separation/Indexed/ICC-unknown

            int colorTransform = -1;                                            // -1 = absent
            if (jpeg)
            {
                byte[] jpegData;
                try { jpegData = image.GetDecodedData(); } catch { return null; }
                JpegHeader head = JpegDecoder.ReadHeader(jpegData);
                if (head == null || !head.Supported || head.Components != comps) return null;
                // The JPEG header and the stream dictionary must agree on size and component
                // count. Otherwise the decoded buffer would not line up with the /Width, /Height
                // and color space the output is written with.
                if (head.Width != w || head.Height != h) return null;           // conflicting markers
                try
                {
                    var chain = image.GetDecodeParmsChain();
                    PdfDict last = chain.Count > 0 ? chain[chain.Count - 1] : null;
                    // /ColorTransform is read from the last decode-parameter dictionary because
                    // that one belongs to the final DCTDecode filter. It is passed on so decoding
                    // converts colors the same way the source expects.
                    if (last != null && last.GetInt("ColorTransform") is long ct) colorTransform = (int)ct;
                }
                catch { colorTransform = -1; }
            }
            // The half-pixel tolerance keeps rounding noise from triggering a resample. For
            // example, a 2400 px wide image drawn 288 pt wide with maxDpi 150 gets limitW = 288 /
            // 72 × 150 = 600, so it is planned; a 600 or 600.4 limit against a 600 px image is
            // not.
            if (w <= limitW + 0.5 && h <= limitH + 0.5) return null;
            // A single scale factor keeps the aspect ratio, and the tighter axis decides it.
            double scale = Math.Min(limitW / w, limitH / h);
            int tw = Math.Max(1, (int)Math.Round(w * scale));
            int th = Math.Max(1, (int)Math.Round(h * scale));
            // Rounding can cancel a tiny reduction. When neither side would shrink, the image is
            // left as is.
            if (tw >= w && th >= h) return null;
            return new ImagePlan { TargetWidth = tw, TargetHeight = th, Components = comps, Jpeg = jpeg, JpegQuality = jpegQuality, ColorTransform = colorTransform };
        }

        /// <summary>The stream's filter chain, or null when it cannot be read.</summary>
        private static List<string> SafeFilters(PdfStream stream)
        {
            try { return stream.GetFilterChain(); }
            catch { return null; }
        }

        /// <summary>Collect (deduplicated, shallow→deep) all image XObjects reachable from a
        /// resources dictionary, descending into form XObjects.</summary>
        private static void CollectImages(PdfDocument doc, PdfDict resources,
            Dictionary<int, PdfStream> images, HashSet<int> visitedForms, int depth)
        {
            // The depth limit bounds descent through nested forms, and visitedForms also stops
            // cycles.
            if (resources == null || depth > 8) return;
            PdfDict xobjects = doc.ResolveIfRef(resources.Get("XObject")) as PdfDict;
            if (xobjects == null) return;
            foreach (var kv in xobjects.Entries)
            {
                if (!(kv.Value is PdfRef r)) continue;
                if (!(doc.ResolveObject(r) is PdfStream xo)) continue;
                string sub = xo.Dict.GetName("Subtype");
                if (sub == "Image")
                {
                    if (!images.ContainsKey(r.ObjNum)) images[r.ObjNum] = xo;
                }
                else if (sub == "Form")
                {
                    CollectForm(doc, r.ObjNum, xo, images, visitedForms, depth + 1);
                }
            }
        }

        private static void CollectForm(PdfDocument doc, int objNum, PdfStream form,
            Dictionary<int, PdfStream> images, HashSet<int> visitedForms, int depth)
        {
            // Forms without an object number (-1) are not tracked and are always visited.
            if (objNum >= 0 && !visitedForms.Add(objNum)) return;
            var res = doc.ResolveIfRef(form.Dict.Get("Resources")) as PdfDict;
            CollectImages(doc, res, images, visitedForms, depth);
        }

        /// <summary>Number of color components of an image XObject's color space (0 = unknown /
        /// not encodable as a simple sample array, so the image is left alone).</summary>
        internal static int ColorComponents(PdfDocument doc, PdfDict imageDict)
        {
            PdfObj cs = doc.ResolveIfRef(imageDict.Get("ColorSpace"));
            if (cs is PdfName n) return ComponentsOfName(n.Value);
            if (cs is PdfArray arr && arr.Count > 0)
            {
                // A one-element array is treated like the bare name it contains.
                if (arr.Count == 1) return arr[0] is PdfName only ? ComponentsOfName(only.Value) : 0;
                if (!(arr[0] is PdfName family)) return 0;
                switch (family.Value)
                {
                    case "ICCBased":
                        if (doc.ResolveIfRef(arr[1]) is PdfStream icc)
                        {
                            long? icN = icc.Dict.GetInt("N");
                            // /N in the ICC stream wins. /Alternate is used only when /N is
                            // absent.
                            if (icN.HasValue) return (int)icN.Value;
                            if (doc.ResolveIfRef(icc.Dict.Get("Alternate")) is PdfName alt)
                                return ComponentsOfName(alt.Value);
                        }
                        return 0;
                    case "CalRGB": case "Lab": return 3;
                    case "CalGray": return 1;
                    case "Separation": return 1;
                    case "DeviceN":
                        return doc.ResolveIfRef(arr[1]) is PdfArray cn ? cn.Count : 0;
                    default: return 0;             // Indexed / Pattern / unknown
                }
            }
            return 0;
        }

        private static int ComponentsOfName(string name)
        {
            switch (name)
            {
                case "DeviceGray": case "G": case "CalGray": return 1;
                case "DeviceRGB": case "RGB": case "Lab": case "CalRGB": return 3;
                case "DeviceCMYK": case "CMYK": return 4;
                default: return 0;   // DeviceN/Separation/Indexed/ICCBased → don't downsample
            }
        }

        /// <summary>Decode the source pixels, area-average them down to the target size,
        /// encode them again (JPEG for JPEG sources, otherwise Flate with or without PNG-Up
        /// prediction, whichever is smaller) and fill the plan's dictionary/bytes.</summary>
        private static bool PrepareDownsample(PdfStream stream, ImagePlan plan, bool enforceSizeGuard)
        {
            try
            {
                int w = (int)(stream.Dict.GetInt("Width") ?? 0), h = (int)(stream.Dict.GetInt("Height") ?? 0);
                int comps = plan.Components;
                int origSize = stream.RawData != null ? stream.RawData.Length : 0;

                byte[] pixels;
                if (plan.Jpeg)
                {
                    byte[] jpegData;
                    try { jpegData = stream.GetDecodedData(); }
                    catch { return false; }
                    JpegImage decoded = JpegDecoder.Decode(jpegData, plan.ColorTransform);
                    // The decoder's output must match the dictionary size and component count
                    // exactly, or the resampled buffer would be misread.
                    if (decoded.Width != w || decoded.Height != h || decoded.Components != comps) return false;
                    pixels = decoded.Samples;
                }
                else
                {
                    try { pixels = stream.GetDecodedData(); } catch { return false; }
                }
                // The length check uses long so that w × h × comps cannot overflow int on very
                // large images. A short buffer means decoding failed, and the image is left alone.
                if (pixels == null || pixels.Length < (long)w * h * comps) return false;

                byte[] down = ImageDownsampler.Downsample(pixels, w, h, comps, plan.TargetWidth, plan.TargetHeight);

                if (plan.Jpeg)
                {
                    byte[] jpegOut = JpegEncoder.Encode(down, plan.TargetWidth, plan.TargetHeight, comps, plan.JpegQuality);
                    // With the guard on, a re-encode that is not smaller than the raw source
                    // stream is rejected, and the original stream is written instead.
                    if (enforceSizeGuard && origSize > 0 && jpegOut.Length >= origSize) return false;
                    var d = CopyDict(stream.Dict, "Width", "Height", "Length", "Filter", "DecodeParms", "DL");
                    d.Set("Width", new PdfInt(plan.TargetWidth));
                    d.Set("Height", new PdfInt(plan.TargetHeight));
                    d.Set("Filter", new PdfName("DCTDecode"));
                    plan.Dict = d;
                    plan.Data = jpegOut;
                    return true;
                }

                // Flate with and without PNG-Up prediction: keep the smaller.
                byte[] straight = FlateCodec.Compress(down);
                byte[] predicted = FlateCodec.Compress(PngUpFilter(down, plan.TargetWidth, plan.TargetHeight, comps));
                bool usePredictor = predicted.Length < straight.Length;
                byte[] data = usePredictor ? predicted : straight;
                if (enforceSizeGuard && origSize > 0 && data.Length >= origSize) return false;

                var dict = CopyDict(stream.Dict, "Width", "Height", "Length", "Filter", "DecodeParms", "DL");
                dict.Set("Width", new PdfInt(plan.TargetWidth));
                dict.Set("Height", new PdfInt(plan.TargetHeight));
                dict.Set("Filter", new PdfName("FlateDecode"));
                if (usePredictor)
                {
                    var parms = new PdfDict();
                    // Predictor 15 declares PNG prediction with a filter-type byte at the start of
                    // each row. Colors, Columns and BitsPerComponent must match the buffer
                    // PngUpFilter produced.
                    parms.Set("Predictor", new PdfInt(15));
                    parms.Set("Colors", new PdfInt(comps));
                    parms.Set("Columns", new PdfInt(plan.TargetWidth));
                    parms.Set("BitsPerComponent", new PdfInt(8));
                    dict.Set("DecodeParms", parms);
                }
                plan.Dict = dict;
                plan.Data = data;
                return true;
            }
            catch
            {
                // Any failure here only cancels downsampling for this image, and the original
                // stream is then written unchanged.
                return false;   // never let one image break the whole save
            }
        }

        /// <summary>Apply the PNG "Up" filter to an 8-bit pixel buffer (row = width × comps bytes).</summary>
        private static byte[] PngUpFilter(byte[] pixels, int width, int height, int comps)
        {
            int row = width * comps;
            // Each row gains one leading filter-type byte. For example, 100 RGB pixels make a
            // 300-byte row stored as 301 bytes.
            var output = new byte[(row + 1) * height];
            for (int r = 0; r < height; r++)
            {
                int src = r * row, dst = r * (row + 1);
                output[dst] = 2;                                       // Up
                if (r == 0)
                {
                    Buffer.BlockCopy(pixels, 0, output, 1, row);
                }
                else
                {
                    int prevSrc = src - row;
                    for (int i = 0; i < row; i++)
                        output[dst + 1 + i] = (byte)(pixels[src + i] - pixels[prevSrc + i]);
                }
            }
            return output;
        }

        static PdfObj RemapReferences(PdfObj obj, Dictionary<int, int> duplicateMap)
        {
            switch (obj)
            {
                case PdfRef r:
                    {
                        int canon = Canonical(r.ObjNum, duplicateMap);
                        // The rewritten file refers to every object with generation 0, so any
                        // reference with a nonzero generation is replaced even when its number
                        // stays the same.
                        return canon == r.ObjNum && r.GenNum == 0 ? obj : new PdfRef(canon, 0);
                    }
                case PdfDict d:
                    {
                        bool changed = false;
                        var newEntries = new List<KeyValuePair<string, PdfObj>>(d.Entries.Count);
                        foreach (var kv in d.Entries)
                        {
                            PdfObj mapped = RemapReferences(kv.Value, duplicateMap);
                            newEntries.Add(new KeyValuePair<string, PdfObj>(kv.Key, mapped));
                            if (!ReferenceEquals(mapped, kv.Value)) changed = true;
                        }
                        // When nothing changed, the same instance is returned. Callers then detect
                        // a change with ReferenceEquals and avoid copying.
                        if (!changed) return obj;
                        var nd = new PdfDict();
                        foreach (var kv in newEntries) nd.Set(kv.Key, kv.Value);
                        return nd;
                    }
                case PdfArray a:
                    {
                        bool changed = false;
                        var items = new List<PdfObj>(a.Count);
                        foreach (var item in a.Items)
                        {
                            PdfObj mapped = RemapReferences(item, duplicateMap);
                            items.Add(mapped);
                            if (!ReferenceEquals(mapped, item)) changed = true;
                        }
                        return changed ? new PdfArray(items) : obj;
                    }
                case PdfStream s:
                    {
                        var nd = RemapReferences(s.Dict, duplicateMap) as PdfDict;
                        // The copied stream keeps the source Resolver, so its data can still be
                        // decoded later.
                        return nd != null && !ReferenceEquals(nd, s.Dict) ? new PdfStream(nd, s.RawData) { Resolver = s.Resolver } : obj;
                    }
                default:
                    return obj;
            }
        }

        private static void EnsureReady() => Seltevan.PdfEditor.Licensing.LicenseGuard.EnsureInitialized();
    }
}
