using System;
using System.Collections.Generic;
using System.Text;

namespace Seltevan.PdfEditor.Engine
{
    /// <summary>
    /// Stage 2 ("targets") of the vector pipeline: locate text that was never a
    /// text object. It rasterizes each glyph-shaped cluster (Stage 1), runs real
    /// text recognition on it, and turns every recognized word into a
    /// <see cref="PdfVectorTextHit"/> that keeps the underlying vector items — so
    /// the target knows exactly which artwork to replace.
    /// <para>
    /// Recognition is fully external, mirroring the raster OCR stage: you supply an
    /// <see cref="IOcrTextRecognizer"/> (Tesseract, Windows OCR, cloud, or a
    /// vision model). With no recognizer, nothing is returned — there is no
    /// built-in way to read pixels.
    /// </para>
    /// </summary>
    internal static class VectorTextFinder
    {
        /// <summary>Blank margin added around each cluster before rasterizing.</summary>
        private const int MarginPx = 8;

        /// <summary>
        /// cap-height ÷ em-size for a typical PDF base-14 face (Helvetica family).
        /// The em size is estimated as the measured cap height divided by this ratio.
        /// </summary>
        internal const double CapHeightRatio = 0.72;

        /// <summary>
        /// Assumed regular stem width as a fraction of cap height for Helvetica family.
        /// Serif faces run ~0.12 and some humanist sans ~0.14; 0.155 is the point where
        /// regular-weight words sit clearly below the bold band while staying clear of
        /// the slash-count/broader-stroke regular cases. A heuristic — see
        /// <see cref="PdfVectorTextHit.LikelyBold"/>.
        /// </summary>
        internal const double BoldStrokeRatio = 0.155;

        /// <summary>
        /// Minimum cap-height run length (pixels) required before the stroke estimate
        /// is trusted. Shorter marks (de-dotted i/j, isolated punctuation) are too
        /// noisy to classify weight from. Values under this return 0.
        /// </summary>
        private const int MinBoldPixels = 6;

        /// <summary>
        /// Percentile used to sample a word's cap height and baseline, and the share of
        /// that cap height an item must reach to count towards the baseline. When no
        /// item reaches it, every item's bottom is sampled instead.
        /// </summary>
        private const double FullHeightFraction = 0.8;

        /// <summary>
        /// Safety cap on rasterized area (in pixels) so an enormous cluster can't
        /// exhaust memory. Larger crops get their scale reduced — and as long as the
        /// glyph is still at least ~10 px cap-height that's perfectly readable.
        /// </summary>
        private const double MaxClusterPixels = 12000000.0;

        /// <summary>
        /// Gray threshold (0 = black .. 255 = white) classifying an ink pixel when
        /// measuring band height. Vector lettering is pure black on white, so the
        /// midpoint is plenty.
        /// </summary>
        private const byte InkThreshold = 128;

        /// <summary>
        /// "Letter" runs beyond this fraction of the page length are too tall to be a
        /// run of letters: body copy at this length is what a flood filter swallows.
        /// </summary>
        private const double MaxLetterPageFraction = 1.0 / 15.0;

        /// <summary>Shapes that must lie inside a filled panel before it counts as a backdrop.</summary>
        internal const int MinPanelContents = 4;

        /// <summary>Smallest group height, relative to the tallest, that still counts as one short run.</summary>
        private const double ShortRunHeightTolerance = 0.6;

        /// <summary>Smallest run length, relative to its cross extent, that still counts as one short run.</summary>
        private const double ShortRunAspect = 0.6;

        /// <summary>Finds every text object matching <paramref name="find"/> in <paramref name="doc"/>,
        /// recognizing the text with <paramref name="ocr"/>. Pass null to return all
        /// recognized text instead. No OCR engine means no results.</summary>
        public static List<PdfVectorTextHit> Find(PdfDocument doc, string? find,
                                                  IOcrTextRecognizer ocr, PdfVectorTextOptions? opts,
                                                  System.Threading.CancellationToken ct = default)
        {
            var list = find == null ? null : new List<string> { find };
            return FindCore(doc, list, false, ocr, opts, ct);
        }

        /// <summary>Like <see cref="Find(PdfDocument,string,IOcrTextRecognizer,PdfVectorTextOptions,System.Threading.CancellationToken)"/>
        /// but matches any of <paramref name="finds"/> in a single recognition pass and tags each hit with
        /// its <see cref="PdfVectorTextHit.MatchedFind"/> — avoids re-recognizing the same glyph cluster
        /// once per search term, where that cost dominates.</summary>
        public static List<PdfVectorTextHit> FindMany(PdfDocument doc, IReadOnlyList<string> finds,
                                                      IOcrTextRecognizer ocr, PdfVectorTextOptions? opts,
                                                      System.Threading.CancellationToken ct = default)
        {
            return FindCore(doc, finds, true, ocr, opts, ct);
        }

        /// <summary>Recognizes every text object in <paramref name="doc"/> without a find filter —
        /// the tessdata pipeline's vector rasters are words in the invisible text layer, so
        /// callers need the OCR engine's weak recognitions of stroked lettering kept
        /// (<see cref="Find(PdfDocument,string,IOcrTextRecognizer,PdfVectorTextOptions,System.Threading.CancellationToken)"/>
        /// uses the <see cref="PdfVectorTextOptions.MinConfidence"/> floor to drop them).</summary>
        public static List<PdfVectorTextHit> FindAllWords(PdfDocument doc, IOcrTextRecognizer ocr,
                                                          PdfVectorTextOptions? opts,
                                                          System.Threading.CancellationToken ct = default)
        {
            return FindCore(doc, null, false, ocr, opts, ct, keepWeakWords: true);
        }

        private static List<PdfVectorTextHit> FindCore(PdfDocument doc, IReadOnlyList<string>? finds, bool multi,
                                                       IOcrTextRecognizer ocr, PdfVectorTextOptions? opts,
                                                       System.Threading.CancellationToken ct,
                                                       bool keepWeakWords = false)
        {
            var results = new List<PdfVectorTextHit>();
            // A missing document or recognizer gives an empty list, not an exception.
            if (doc == null || ocr == null) return results;
            if (opts == null) opts = new PdfVectorTextOptions();

            List<int> pages = SelectPages(doc, opts.Pages);

            var progress = opts.Progress;
            int hitsSoFar = 0;

            for (int pi = 0; pi < pages.Count; pi++)
            {
                // Cancellation is checked before each page. Hits from pages already finished are
                // not returned once this throws.
                ct.ThrowIfCancellationRequested();
                int pageNumber = pages[pi];
                PdfPage page = doc.Pages[pageNumber - 1];

                // Let a cancellation from deep inside (OCR) propagate to the caller.
                List<PdfVectorTextHit> pageHits = FindOnPage(doc, page, pageNumber, ocr, opts,
                    ct, out int clustersRecognized, out int clustersSkipped);
                hitsSoFar += pageHits.Count;

                progress?.Report(new PdfVectorTextProgress
                {
                    PageNumber = pageNumber,
                    PageCount = pages.Count,
                    ClustersOnPage = clustersRecognized,
                    ClustersSkipped = clustersSkipped,
                    HitsSoFar = hitsSoFar
                });

                if (pageHits.Count == 0) continue;

                if (finds != null)
                {
                    // Search mode: keep only the recognized phrases matching one of the
                    // search terms, tagging each with the term it matched.
                    var matched = new List<PdfVectorTextHit>();
                    for (int fi = 0; fi < finds.Count; fi++)
                    {
                        // With several finds, one hit can match more than one term. Copies keep
                        // the MatchedFind tag below from overwriting a tag already stored on a
                        // shared object.
                        List<PdfVectorTextHit> ms = MatchPhrase(pageHits, finds[fi], opts.CaseSensitive, opts.WholeWord, copyHits: multi);
                        for (int mi = 0; mi < ms.Count; mi++)
                        {
                            // The confidence floor applies to matched instances. Merged instances
                            // carry their words' mean confidence.
                            if (ms[mi].Confidence < opts.MinConfidence) continue;
                            ms[mi].MatchedFind = finds[fi];
                            matched.Add(ms[mi]);
                        }
                    }
                    pageHits = matched;
                }
                else if (!keepWeakWords && opts.MinConfidence > 0)
                {
                    // Report mode: drop weak recognitions (stroked-outline lettering that OCR
                    // reads at low confidence) — but keep them in the tessdata pipeline, which
                    // may be the only rendering of a word.
                    var strong = new List<PdfVectorTextHit>(pageHits.Count);
                    for (int hi = 0; hi < pageHits.Count; hi++)
                        if (pageHits[hi].Confidence >= opts.MinConfidence) strong.Add(pageHits[hi]);
                    pageHits = strong;
                }

                results.AddRange(pageHits);
            }

            return results;
        }

        // Returns the page numbers to scan: the requested ones (1-based, validated,
        // deduplicated, ordered), or every page when none are given.
        private static List<int> SelectPages(PdfDocument doc, int[]? pages)
        {
            var selected = new List<int>();
            int count = doc.PageCount;

            if (pages == null || pages.Length == 0)
            {
                for (int i = 1; i <= count; i++) selected.Add(i);
                return selected;
            }

            var seen = new HashSet<int>();
            for (int i = 0; i < pages.Length; i++)
            {
                int p = pages[i];
                if (p < 1 || p > count)
                    throw new ArgumentOutOfRangeException(nameof(pages), $"Page {p} is out of range (document has {count} pages).");
                // A duplicated page number is scanned once. Any number out of range fails the
                // whole call before any page is read.
                if (seen.Add(p)) selected.Add(p);
            }
            selected.Sort();
            return selected;
        }

        private static List<PdfVectorTextHit> FindOnPage(PdfDocument doc, PdfPage page, int pageNumber,
                                                         IOcrTextRecognizer ocr,
                                                         PdfVectorTextOptions opts,
                                                         System.Threading.CancellationToken ct,
                                                         out int clustersRecognized, out int clustersSkipped)
        {
            var results = new List<PdfVectorTextHit>();
            clustersRecognized = 0;
            clustersSkipped = 0;

            // Geometry: every path with its contours, split into subpaths. Clip
            // definitions are dropped below so clip-only outlines do not become
            // proposed text.
            var geoOptions = new ContentGeometryOptions
            {
                IncludeText = false,
                IncludeImages = false,
                IncludePaths = true,
                IncludeContours = true,
                SplitSubpaths = true
            };

            List<ContentItem> all;
            try
            {
                all = ContentGeometry.Extract(doc, page, geoOptions);
            }
            catch (OperationCanceledException)
            {
                // Cancellation still propagates. Any other extraction failure only empties this
                // page, and the remaining pages are still scanned.
                throw;
            }
            catch
            {
                return results;
            }

            if (all.Count == 0) return results;

            var paths = new List<ContentItem>(all.Count);
            for (int k = 0; k < all.Count; k++)
            {
                var item = all[k];
                if (item == null || item.Kind != ContentItemKind.Path) continue;
                // Clip definitions are bias dicts, not drawable lettering.
                if (item.IsClip) continue;
                // Unpainted paths draw nothing.
                if (item.Paint == PathPaint.None) continue;
                // invisible (Tr 3) and clip-only (Tr 7) tokens have no paint for any
                // renderer to consume.
                if (item.TextRenderMode == 3 || item.TextRenderMode == 7) continue;
                if (item.Contours == null || item.Contours.Count == 0) continue;

                double w = item.Bounds[2] - item.Bounds[0];
                double h = item.Bounds[3] - item.Bounds[1];
                // hairlines / zero-area noise
                if (w < 0 || h < 0) continue;
                // A zero-width or zero-height shape, such as a vertical or horizontal stroke, is
                // kept. Only a shape with zero size in both directions, or with inverted bounds,
                // is dropped.
                if (w <= 0 && h <= 0) continue;

                paths.Add(item);
            }

            if (paths.Count == 0) return results;

            RemoveBackingPanels(paths);
            if (paths.Count == 0) return results;

            double[] pageBox = ContentGeometry.GetPageBox(doc, page);
            double pageW = pageBox[2] - pageBox[0];
            double pageH = pageBox[3] - pageBox[1];
            int rotation = PageRotation(doc, page);

            // Gestalt clustering in the page's own (unrotated) geometry. Touching
            // joins, so letterforms that share a fill join; a wordmark in a second
            // ink separates but stays in page reading order through the rotation.
            List<PathCluster> clusters = PathClustering.Cluster(paths, pageW, pageH,
                new ClusterOptions { LineMode = opts.ClusterLines });
            if (clusters.Count == 0) return results;

            double scale = opts.RenderScale > 0 ? opts.RenderScale : 4.0;
            // MinConfidence is applied to the matched words afterwards; recognition
            // here is recall-only so a thin contour does not vanish before it is read.
            int cap = opts.MaxClustersPerPage > 0 ? opts.MaxClustersPerPage : int.MaxValue;

            int recognized = 0;
            for (int ci = 0; ci < clusters.Count; ci++)
            {
                // Only clusters sent to recognition count toward the cap. Clusters skipped as too
                // short or as artwork do not use it up.
                if (recognized >= cap) break;
                ct.ThrowIfCancellationRequested();

                PathCluster cluster = clusters[ci];
                double bw = cluster.Width;
                double bh = cluster.Height;
                if (bh < opts.MinClusterHeight) continue; // fragments / diacritic marks
                // A lone shape spanning most of a page is a background, a panel, or a
                // rule — never a caption. Real captions hold several glyphs.
                if (cluster.Items.Count == 1 && (bw > 0.5 * pageW || bh > 0.5 * pageH))
                    continue;

                if (opts.SkipArtworkClusters && !LooksLikeLettering(cluster, pageW, pageH))
                {
                    clustersSkipped++;
                    continue;
                }

                recognized++;

                // Scale at least MinGlyphPixels per glyph — faint vector art labels
                // only become legible at that detail.
                double clusterScale = scale;
                if (opts.MinGlyphPixels > 0)
                {
                    double glyph = MedianItemHeight(cluster);
                    // This raises the scale so the median item reaches MinGlyphPixels, capped at
                    // 32×. For example, 2 pt glyphs at scale 4 and MinGlyphPixels 20 give a scale
                    // of 10.
                    if (glyph > 0 && glyph * clusterScale < opts.MinGlyphPixels)
                    {
                        // Hard cap too — scattered named lettering (map labels)
                        // chains into one cluster whose medians are tiny glyphs.
                        clusterScale = Math.Min(opts.MinGlyphPixels / glyph, 32.0);
                    }
                }
                // This passes a confidence floor of 0, so every word is recognized. The
                // MinConfidence filter runs later, in FindCore, only where the mode asks for it.
                RecognizeCluster(cluster, pageNumber, clusterScale, 0, ocr,
                                 opts.LanguageTag, rotation, ct, results);
            }

            clustersRecognized = recognized;
            AssignLineIndices(results, rotation, opts.ColumnGapFactor);
            return results;
        }

        /// <summary>Median height of a cluster's top-level items, in page points. This is
        /// the cluster's dominant letter size: counters and detail are scaled appropriately.</summary>
        private static double MedianItemHeight(PathCluster cluster)
        {
            List<ContentItem> items = cluster.Items;
            if (items == null || items.Count == 0) return 0;
            var heights = new double[items.Count];
            for (int i = 0; i < items.Count; i++)
            {
                double[] b = items[i].Bounds;
                heights[i] = b[3] - b[1];
            }
            Array.Sort(heights);
            // With an even count, this takes the upper of the two middle values.
            return heights[heights.Length / 2];
        }

        /// <summary>Removes the "frame" shapes that cluster with the lettering they back:
        /// a filled shape of at least this area while four or more other shapes lie
        /// inside its bounds. The panel must be a single enclosed ring — grouped islands
        /// that happen to fill one content box are real art, not a backdrop.</summary>
        internal const double MinPanelArea = 100;

        internal static void RemoveBackingPanels(List<ContentItem> paths)
        {
            // A panel needs itself plus MinPanelContents shapes inside it, so lists shorter than
            // five cannot hold one.
            if (paths == null || paths.Count < 5) return;
            List<int>? remove = null;
            for (int i = 0; i < paths.Count; i++)
            {
                ContentItem item = paths[i];
                if (item.Paint != PathPaint.Fill && item.Paint != PathPaint.FillStroke) continue;
                double fw = item.Bounds[2] - item.Bounds[0];
                double fh = item.Bounds[3] - item.Bounds[1];
                // Panel backgrounds are sizeable: specimen frames and label plates
                // are hundreds of points across. Tiny filled specks and draw-order
                // underlines are not "frames" — any real enclosure is far larger.
                if (fw * fh < MinPanelArea) continue;
                // One enclosing ring only: a density threshold would also swallow
                // a ring around a two-letter logo monogram, and a logo is art.
                if (!VectorGraphicsFinder.IsSimpleSingleContour(item, 64)) continue;
                // A 0.05 pt pad counts contents that touch the panel's edge, allowing for rounding
                // in the bounds.
                double padX = 0.05, padY = 0.05;
                double panelX0 = item.Bounds[0] - padX, panelY0 = item.Bounds[1] - padY;
                double panelX1 = item.Bounds[2] + padX, panelY1 = item.Bounds[3] + padY;
                int inner = 0;
                // Counting stops at MinPanelContents, because more contents do not change the
                // decision.
                for (int j = 0; j < paths.Count && inner < MinPanelContents; j++)
                {
                    if (j == i) continue;
                    double[] bb = paths[j].Bounds;
                    if (bb[0] >= panelX0 && bb[1] >= panelY0 && bb[2] <= panelX1 && bb[3] <= panelY1)
                        inner++;
                }
                if (inner < MinPanelContents) continue;
                remove ??= new List<int>();
                remove.Add(i);
            }
            if (remove == null) return;
            // Indices were collected in ascending order, so removing from the back keeps the
            // earlier indices valid.
            for (int k = remove.Count - 1; k >= 0; k--)
                paths.RemoveAt(remove[k]);
        }

        /// <summary>Whether a cluster's glyphs, measured along either page axis, are
        /// at least as tall as letters — the dominant-height test that survives dirty
        /// anchors, body-copy neighbours and merged wordmarks, where a single cross
        /// run's letters drown in the cross axis's punctuation.</summary>
        private static bool LooksLikeLettering(PathCluster cluster, double pageW, double pageH)
        {
            List<ContentItem> items = cluster.Items;
            int n = items.Count;
            if (n == 0) return false;
            var lo0 = new double[n];
            var lo1 = new double[n];
            var hi0 = new double[n];
            var hi1 = new double[n];
            int count = 0;
            for (int i = 0; i < n; i++)
            {
                double[] b = items[i].Bounds;
                if (b == null || b.Length < 4) continue;
                double nx0 = b[0];
                double ny0 = b[1];
                double nx1 = b[2];
                double ny1 = b[3];
                if (double.IsNaN(nx0) || double.IsNaN(ny0) || nx1 < nx0 || ny1 < ny0) continue;
                lo0[count] = nx0;
                hi0[count] = nx1;
                lo1[count] = ny0;
                hi1[count] = ny1;
                count++;
            }
            if (count == 0) return false;
            // The test is tried with the bounds read along one axis and then the other, so
            // lettering set in either direction can pass.
            return LettersAlongAxis(lo0, lo1, hi0, hi1, count, pageH)
                || LettersAlongAxis(lo1, lo0, hi1, hi0, count, pageW);
        }

        private static bool LettersAlongAxis(double[] a0, double[] b0, double[] a1, double[] b1,
                                             int n, double pageExtent)
        {
            List<double> groups = VectorGraphicsFinder.GlyphGroupHeights(a0, b0, a1, b1, n);
            if (groups.Count == 0) return false;
            if (VectorGraphicsFinder.IsGlyphGroupTextLike(groups)) return true;
            // Narrow text vectors — centered word art, a hyphen counter between
            // columns — read as shapes whose height is only a couple of points.
            // Several letters at the same called height along one axis are still
            // text; character lines tend to be a fraction of page height while
            // body paths can be abnormally tall in one dimension.
            double maxLetter = pageExtent > 0 ? pageExtent * MaxLetterPageFraction : double.MaxValue;
            // With fewer than four groups, a consistent short run passes outright. Otherwise the
            // groups pass only if none is taller than the letter limit.
            if (groups.Count < 4)
            {
                if (LooksLikeAShortRun(groups, a0, b0, a1, b1, n)) return true;
                for (int g = 0; g < groups.Count; g++)
                    if (groups[g] > maxLetter) return false; // an enormous body run
                return true; // short but letter-height — let OCR decide
            }
            int letters = 0;
            for (int g = 0; g < groups.Count; g++)
                if (groups[g] <= maxLetter) letters++;
            // A flood filter can weld rules to whole paragraphs: most glyph
            // groups oversize means this run cannot be scanned for lettering.
            return letters >= 4 && letters * 2 >= groups.Count;
        }

        // A word should have internally consistent cap heights. Drawings with
        // opening dimension callouts often contain a rotated digit followed by
        // structural line strokes (20l4). Their lengths vary widely along one axis,
        // while real OCR-friendly filled lettering remains a compact uniform run.
        private static bool LooksLikeAShortRun(List<double> groups, double[] a0, double[] b0, double[] a1, double[] b1, int n)
        {
            if (groups.Count < 2) return false;
            double minG = double.MaxValue;
            double maxG = 0;
            for (int g = 0; g < groups.Count; g++)
            {
                double v = groups[g];
                if (!(v > 0)) return false;
                if (v < minG) minG = v;
                if (v > maxG) maxG = v;
            }
            // The shortest group must reach 60% of the tallest. For example, 6 and 10 pass, while
            // 5 and 10 fail. The run's length must also be at least 0.6 of its cross extent.
            if (!(minG >= ShortRunHeightTolerance * maxG)) return false;
            double minA = double.MaxValue;
            double maxA = double.MinValue;
            double minB = double.MaxValue;
            double maxB = double.MinValue;
            for (int i = 0; i < n; i++)
            {
                if (a0[i] < minA) minA = a0[i];
                if (a1[i] > maxA) maxA = a1[i];
                if (b0[i] < minB) minB = b0[i];
                if (b1[i] > maxB) maxB = b1[i];
            }
            double span = maxA - minA;
            double crossSpan = maxB - minB;
            if (!(span > 0) || !(crossSpan > 0)) return false;
            return span >= ShortRunAspect * crossSpan;
        }

        /// <summary>
        /// Reading rotation of the page — how many degrees clockwise the glyphs
        /// have been turned out of upright. Normalized into {0, 90, 180, 270};
        /// anything unparseable reads as 0.
        /// </summary>
        internal static int PageRotation(PdfDocument doc, PdfPage page)
        {
            try
            {
                PdfObj? rot = doc.GetInheritedAttribute(page.PageDict, "Rotate");
                int r;
                if (rot is PdfInt ri)
                {
                    // The value is reduced modulo 360 while still in the PDF integer's type,
                    // before narrowing to int. Negative remainders are fixed below.
                    r = (int)(ri.Value % 360);
                }
                else if (rot is PdfReal rr)
                {
                    r = (int)Math.Round(rr.Value);
                }
                else
                {
                    return 0;
                }
                r %= 360;
                if (r < 0) r += 360;
                // Angles that are not multiples of 90 are treated as upright, because only quarter
                // turns are handled by the rotation and unrotation code.
                return r == 90 || r == 180 || r == 270 ? r : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Rasterizes one cluster and recognizes text in it, appending one
        /// <see cref="PdfVectorTextHit"/> per detected word. Rendering failures
        /// produce no hits; recognizer failures are rethrown; cancellation propagates.
        /// </summary>
        private static void RecognizeCluster(PathCluster cluster, int pageNumber, double scale,
                                             double minConfidence,
                                             IOcrTextRecognizer ocr,
                                             string? languageTag, int rotation,
                                             System.Threading.CancellationToken ct,
                                             List<PdfVectorTextHit> into)
        {
            // Bounds plus a small blank margin so edge pixels aren't clipped.
            double margin = MarginPx / scale; // same physical px at any scale
            double renderW = cluster.Width + 2 * margin;
            double renderH = cluster.Height + 2 * margin;

            // Cap the bitmap size for pathological clusters.
            double pixels = (renderW * scale) * (renderH * scale);
            if (pixels > MaxClusterPixels)
            {
                scale *= Math.Sqrt(MaxClusterPixels / pixels);
                if (scale <= 0) return;
                // The margin is recomputed so it stays MarginPx pixels at the reduced scale.
                margin = MarginPx / scale;
            }

            var renderBounds = new double[]
            {
                cluster.Bounds[0] - margin, cluster.Bounds[1] - margin,
                cluster.Bounds[2] + margin, cluster.Bounds[3] + margin
            };

            GrayBitmap bmp;
            GrayBitmap recognized;
            byte[] png;
            try
            {
                bmp = PathRasterizer.Render(cluster.Items, renderBounds, scale, false);
                // Rotated pages render the bitmap once, then rotate the crop PNG once
                // for recognition — per-word rotation would repeat for hundreds of words.
                recognized = rotation == 0 ? bmp : bmp.RotateClockwise(rotation);
                png = recognized.ToPng();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return;
            }

            IReadOnlyList<OcrTextWord>? words;
            try
            {
                words = ocr is ICancellableOcrTextRecognizer cancellable
                    ? cancellable.Recognize(png, recognized.Width, recognized.Height, languageTag, ct)
                    : ocr.Recognize(png, recognized.Width, recognized.Height, languageTag);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // A real recognizer failure (bad tessdata, broken path) must not
                // masquerade as "document has no text" — surface it, with the
                // original exception chained rather than swallowed.
                throw new InvalidOperationException(
                    $"OCR recognizer failed on page {pageNumber}: {ex.Message}", ex);
            }

            if (words == null || words.Count == 0) return;

            // Map each recognized word back to the vector items it overlaps. The
            // crop maps: page = renderBounds origin + crop pixel / scale.
            // Sorting once by centre-x lets each word examine only overlaps.
            int itemCount = cluster.Items.Count;
            var centerX = new double[itemCount];
            var order = new int[itemCount];
            for (int i = 0; i < itemCount; i++)
            {
                double[] b = cluster.Items[i].Bounds;
                centerX[i] = (b[0] + b[2]) * 0.5;
                order[i] = i;
            }
            var sortedCenters = (double[])centerX.Clone();
            Array.Sort(sortedCenters, order, 0, itemCount);

            for (int wi = 0; wi < words.Count; wi++)
            {
                OcrTextWord w = words[wi];
                if (w == null || String.IsNullOrEmpty(w.Text)) continue;
                if (w.Text.Trim().Length == 0) continue;
                if (w.Confidence < minConfidence) continue;
                if (w.Width <= 0 || w.Height <= 0) continue;

                // Words are read off the rotated render; geometry works in the page's
                // own unrotated points, so un-rotate the box before mapping it.
                int wx = w.X, wy = w.Y, ww = w.Width, wh = w.Height;
                if (rotation != 0)
                    UnrotateBox(rotation, bmp.Width, bmp.Height, ref wx, ref wy, ref ww, ref wh);

                // Page x = render origin + pixel / scale. For example, origin 100, wx 40 and scale
                // 4 give x0 = 110.
                double x0 = renderBounds[0] + wx / scale;
                double x1 = renderBounds[0] + (wx + ww) / scale;
                // Crop pixel Y is top-down; page Y is bottom-up.
                double y1 = renderBounds[3] - wy / scale;
                double y0 = renderBounds[3] - (wy + wh) / scale;

                // A small page-space skirt keeps true discretization in one word
                // while far-away side bearings and neighbour letters stay out. Vertical
                // expansion still covers diacritics in floor-clamped narrow word boxes.
                double padX = Math.Min((x1 - x0) * 0.15, (y1 - y0) * 0.25);
                double padY = (y1 - y0) * 0.15;
                double qx0 = x0 - padX;
                double qx1 = x1 + padX;
                double qy0 = y0 - padY;
                double qy1 = y1 + padY;

            var contributing = new List<ContentItem>();
            // Items are sorted by centre x, so the scan starts at the first centre inside the
            // widened box and stops at the first centre past its right edge.
            int lowerIndex = LowerBound(sortedCenters, qx0);
            for (int si = lowerIndex; si < itemCount; si++)
            {
                if (sortedCenters[si] > qx1) break;
                int itemIdx = order[si];
                ContentItem item = cluster.Items[itemIdx];
                double[] ib = item.Bounds;
                double icy = (ib[1] + ib[3]) * 0.5;
                if (icy < qy0 || icy > qy1) continue;
                double iwx = ib[2] - ib[0];
                double iwy = ib[3] - ib[1];
                // A contender wider than the word, or far taller than it as a band,
                // is swelling from shapes outside the word (art, decoys, list
                // bullets) — even when its centre sits inside the word box.
                if (iwx > (x1 - x0) + (y1 - y0)) continue;
                if (iwy > 2.5 * (y1 - y0)) continue;
                contributing.Add(item);
            }

            // If no item sits behind the recognized word, it has no artwork to replace, so it is
            // dropped.
            if (contributing.Count == 0) continue; // decoy: no vector art behind this word

                var hit = new PdfVectorTextHit
                {
                    PageNumber = pageNumber,
                    Text = w.Text.Trim(),
                    Confidence = w.Confidence,
                    ClusterId = cluster.Id,
                    LineIndex = w.LineIndex,
                    Items = contributing,
                    Cluster = cluster
                };

                Describe(hit, contributing, cluster);
                // The word box stays in the recognizer's pixel space, so the stroke measurement
                // reads the rotated bitmap that the box belongs to, not bmp.
                hit.LikelyBold = EstimateBold(recognized, w);
                into.Add(hit);
            }
        }

        /// <summary>
        /// Inverse of the <c>RotateClockwise</c> that produced the crop the word
        /// boxes were read from: converts a rectangle from the rotated image's
        /// top-left pixel space back to the unrotated crop's. Other rotations
        /// leave the box unchanged.
        /// </summary>
        private static void UnrotateBox(int rotation, int srcW, int srcH,
                                        ref int x, ref int y, ref int w, ref int h)
        {
            int nx, ny, nw, nh;
            switch (rotation)
            {
                // For 90 degrees, the rotated image is srcH wide and srcW tall. Rotated x becomes
                // source y, and source x is measured from the bottom. For example, srcH 100 and
                // box y 10, h 20 give source x 70.
                case 90:  // rotated = dst(H_src × W_src)
                    nx = y;
                    ny = srcH - (x + w);
                    nw = h;
                    nh = w;
                    break;
                case 180:
                    nx = srcW - (x + w);
                    ny = srcH - (y + h);
                    nw = w;
                    nh = h;
                    break;
                // For 270 degrees, rotated x is source y, and source x is measured back from the
                // right edge using the rotated y and h.
                case 270: // rotated = dst(H_src × W_src)
                    nx = srcW - (y + h);
                    ny = x;
                    nw = h;
                    nh = w;
                    break;
                default:
                    return;
            }
            x = nx;
            y = ny;
            w = nw;
            h = nh;
        }

        /// <summary>Lower bound over a sorted array: first index with sorted[i] >= value.</summary>
        private static int LowerBound(double[] sorted, double value)
        {
            int lo = 0, hi = sorted.Length;
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                if (sorted[mid] < value) lo = mid + 1; else hi = mid;
            }
            return lo;
        }

        /// <summary>Sets geometry, measured typography, colour and baseline from a hit's items.</summary>
        private static void Describe(PdfVectorTextHit hit, List<ContentItem> items, PathCluster cluster)
        {
            double ux0 = double.MaxValue, uy0 = double.MaxValue;
            double ux1 = double.MinValue, uy1 = double.MinValue;
            int n = items.Count;
            var heights = new List<double>(n);
            for (int i = 0; i < n; i++)
            {
                double[] b = items[i].Bounds;
                if (b[0] < ux0) ux0 = b[0];
                if (b[1] < uy0) uy0 = b[1];
                if (b[2] > ux1) ux1 = b[2];
                if (b[3] > uy1) uy1 = b[3];
                heights.Add(b[3] - b[1]);
            }
            hit.Bounds = new PdfRect(ux0, uy0, ux1 - ux0, uy1 - uy0);

            // Estimate size from items tall enough to be caps themselves; a word
            // with no proper cap (or only stray tags) would otherwise sample its
            // dots and apostrophes.
            heights.Sort();
            double cap = Percentile(heights, FullHeightFraction);
            // For example, a cap height of 7.2 pt gives an estimated size of 10 pt.
            hit.EstimatedFontSize = cap > 0 ? cap / CapHeightRatio : 0;

            // Baseline = bottom of the full-size glyph items. If a word has no
            // cap-height item at all, its letters sit on the shared outline line.
            var bottoms = new List<double>(n);
            // The baseline is sampled only from items at least 80% of the sampled cap height. For
            // example, a 10 pt cap admits items 8 pt and taller, which leaves out dots and commas.
            double capGate = cap * FullHeightFraction;
            for (int i = 0; i < n; i++)
            {
                double[] b = items[i].Bounds;
                if (b[3] - b[1] >= capGate) bottoms.Add(b[1]);
            }
            if (bottoms.Count == 0)
                for (int i = 0; i < n; i++) bottoms.Add(items[i].Bounds[1]);
            bottoms.Sort();
            hit.BaselineY = Percentile(bottoms, FullHeightFraction);

            // If no item carries a usable colour, the cluster's dominant colour is used. If that
            // is missing too, the result is black.
            double[]? rgb = DominantColor(items) ?? (cluster != null ? cluster.DominantRgb : null);
            hit.Color = rgb != null && rgb.Length >= 3
                ? new PdfColor(Clamp01(rgb[0]), Clamp01(rgb[1]), Clamp01(rgb[2]))
                : PdfColor.Black;
        }

        private static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

        /// <summary>The smallest value at or above fraction <paramref name="p"/> of a
        /// sorted list — i.e. ignores the shortest (1−p) tail of glyphs.</summary>
        internal static double Percentile(List<double> sortedAscending, double p)
        {
            int n = sortedAscending.Count;
            if (n == 0) return 0;
            // This index is the rank ceil(p·n) in 1-based terms. For example, n = 5 and p = 0.8
            // give ceil(4) − 1 = 3, the fourth-smallest value. With n = 1 it is 0, and any p > 1
            // clamps to the last value.
            int index = (int)Math.Ceiling(p * n) - 1;
            if (index < 0) index = 0;
            if (index >= n) index = n - 1;
            return sortedAscending[index];
        }

        private static double[]? DominantColor(List<ContentItem> items)
        {
            double[]? best = null;
            double bestCovered = -1;
            var covered = new Dictionary<int, double>();
            var samples = new Dictionary<int, double[]>();

            foreach (ContentItem item in items)
            {
                double[]? rgb = item.FillRgb;
                if (rgb == null && item.Paint == PathPaint.Stroke) rgb = item.StrokeRgb;
                if (rgb == null || rgb.Length < 3) continue;
                double[] b = item.Bounds;
                double area = (b[2] - b[0]) * (b[3] - b[1]);
                // Zero-area items such as a flat rule still vote, with a tiny weight, so a word
                // made only of such items still gets a colour.
                if (area <= 0) area = 1e-6;

                // Each bin is at most 31, so it fits in its own 8-bit field and the three channels
                // pack into one key with no collisions.
                int key = (Quant(rgb[0]) << 16) | (Quant(rgb[1]) << 8) | Quant(rgb[2]);
                // Coverage is summed per quantized colour. The first exact sample seen for a bin
                // stands for it, and the largest total area wins. On a tie, the bin that reached
                // the total first wins, because the comparison is strict.
                double prev = covered.TryGetValue(key, out var v) ? v : 0;
                double next = prev + area;
                covered[key] = next;
                if (!samples.ContainsKey(key)) samples[key] = rgb;
                if (next > bestCovered) { bestCovered = next; best = samples[key]; }
            }
            return best;
        }

        /// <summary>Maps a 0..1 channel to the 0..31 histogram bin, rounding to the
        /// nearest level. Samples are clamped to the definition range.</summary>
        private static int Quant(double v)
        {
            // The channel maps to 32 levels with rounding. For example, 0.5 gives (int)16.0 = 16,
            // and 1.0 gives 31. Values outside 0..1 clamp to the end bins.
            int q = (int)(v * 31 + 0.5);
            return q < 0 ? 0 : q > 31 ? 31 : q;
        }

        /// <summary>
        /// Guesses whether the word is rendered bold, by measuring stroke thickness
        /// relative to cap height over the recognizer's word box. Vector-only
        /// decoys frequently have heavy strokes, so weight remains auxiliary.
        /// </summary>
        private static bool EstimateBold(GrayBitmap bmp, OcrTextWord word)
        {
            int x0 = word.X;
            int y0 = word.Y;
            int x1 = word.X + word.Width - 1;
            int y1 = word.Y + word.Height - 1;
            double ratio = StrokeThicknessRatio(bmp, x0, y0, x1, y1);
            return ratio >= BoldStrokeRatio;
        }

        /// <summary>
        /// Estimates stroke thickness as a fraction of ink height inside a bounding
        /// box (crop coordinates, inclusive). Measures, per row, every horizontal run
        /// of ink pixels and uses their median length as the stem width; the ink
        /// height spans the first to the last row holding ink.
        ///
        /// Scale-invariant: a fraction of the letter height, compared against
        /// <see cref="BoldStrokeRatio"/>. Returns 0 when there are too few pixels to judge.
        /// </summary>
        internal static double StrokeThicknessRatio(GrayBitmap? bmp, int x0, int y0, int x1, int y1)
        {
            if (bmp == null) return 0;
            if (x0 < 0) x0 = 0;
            if (y0 < 0) y0 = 0;
            if (x1 >= bmp.Width) x1 = bmp.Width - 1;
            if (y1 >= bmp.Height) y1 = bmp.Height - 1;
            if (x1 < x0 || y1 < y0) return 0;

            // Horizontal ink runs, row by row; the median of all runs is the stem width.
            var runLengths = new List<int>();
            int minRow = int.MaxValue, maxRow = -1;
            for (int y = y0; y <= y1; y++)
            {
                int row = y * bmp.Width;
                int run = 0;
                for (int x = x0; x <= x1; x++)
                {
                    // Horizontal runs also include crossbars and serifs. The median is what keeps
                    // long runs from inflating the stem width.
                    if (bmp.Pixels[row + x] < InkThreshold)
                    {
                        run++;
                        if (y < minRow) minRow = y;
                        if (y > maxRow) maxRow = y;
                    }
                    else if (run > 0)
                    {
                        runLengths.Add(run);
                        run = 0;
                    }
                }
                if (run > 0) runLengths.Add(run);
            }
            if (runLengths.Count == 0 || maxRow < 0) return 0;

            int inkHeight = maxRow - minRow + 1;
            // An ink band shorter than MinBoldPixels rows returns 0, which is always below
            // BoldStrokeRatio and so reads as not bold.
            if (inkHeight < MinBoldPixels) return 0; // don't guess from noise

            runLengths.Sort();
            // The stem is the median run length. For example, a 4 px stem on a 20 px ink height
            // gives 0.2, which counts as bold.
            double stem = runLengths[runLengths.Count / 2];
            return stem / inkHeight;
        }

        /// <summary>
        /// Groups a page's lettered hits into lines and top-to-bottom reading order,
        /// correcting the per-cluster assignment OCR can only do locally. A line is
        /// a run of letters stacked closer together than a letter is tall — line
        /// pitch, never the tracking of an animated wordmark, whose letters overlap
        /// outright. WordBreak output also resets its line counter at every
        /// paragraph, so a title and its byline share an index there.
        /// </summary>
        internal static void AssignLineIndices(List<PdfVectorTextHit> hits, int rotation, double columnGapFactor)
        {
            if (hits.Count == 0) return;
            // Groups are keyed by (cluster, detected line) so a paragraph that
            // flowed around a skipped artwork cluster still unifies per run.
            var keyMap = new Dictionary<long, int>();
            var glo = new List<double>();
            var ghi = new List<double>();
            var gx0 = new List<double>();
            var gx1 = new List<double>();
            var gMinSize = new List<double>();
            var gCluster = new List<int>();
            var groupOf = new int[hits.Count];

            for (int i = 0; i < hits.Count; i++)
            {
                PdfVectorTextHit h = hits[i];
                LineExtent(h, rotation, out double lo, out double hi);
                ReadingExtent(h, rotation, out double rx0, out double rx1);
                // The cluster id goes in the high 32 bits and the OCR line index in the low 32.
                // The uint cast stops a negative LineIndex from sign-extending over the cluster
                // bits. For example, cluster 3, line 1 gives key 0x0000_0003_0000_0001.
                long key = ((long)h.ClusterId << 32) ^ (uint)h.LineIndex;
                if (!keyMap.TryGetValue(key, out int g))
                {
                    g = glo.Count;
                    keyMap[key] = g;
                    glo.Add(lo);
                    ghi.Add(hi);
                    gx0.Add(rx0);
                    gx1.Add(rx1);
                    gMinSize.Add(h.EstimatedFontSize > 0 ? h.EstimatedFontSize : 0);
                    gCluster.Add(h.ClusterId);
                }
                else
                {
                    if (lo < glo[g]) glo[g] = lo;
                    if (hi > ghi[g]) ghi[g] = hi;
                    if (rx0 < gx0[g]) gx0[g] = rx0;
                    if (rx1 > gx1[g]) gx1[g] = rx1;
                    gMinSize[g] = SmallerSize(gMinSize[g], h.EstimatedFontSize);
                }
                groupOf[i] = g;
            }

            // Union groups along the line axis whose reading extents really overlap.
            // Along the reading axis, wordmark letters share slots word-break ones
            // landed in distinct lines; rules and strokes overlap those slots too
            // while a trigraph or kerned pair on one line is tracking apart.
            int cg = glo.Count;
            var parent = new int[cg];
            for (int g = 0; g < cg; g++) parent[g] = g;
            var lo2 = glo.ToArray();
            var hi2 = ghi.ToArray();
            var rx0u = gx0.ToArray();
            var rx1u = gx1.ToArray();
            var minS = gMinSize.ToArray();
            var members = new Dictionary<int, HashSet<int>>();
            for (int g = 0; g < cg; g++)
                members[g] = new HashSet<int>(new[] { gCluster[g] });

            bool progressed = true;
            // Each pass can only shrink the number of roots, so at most cg passes run. The loop
            // stops early on the first pass that merges nothing, because merged extents can make
            // earlier refused pairs eligible.
            for (int pass = 0; progressed && pass < cg; pass++)
            {
                progressed = false;
                for (int a = 0; a < cg; a++)
                {
                    for (int b = a + 1; b < cg; b++)
                    {
                        if (gCluster[a] == gCluster[b]) continue; // one glyph cluster stays one line
                        int ra = Find(parent, a), rb = Find(parent, b);
                        if (ra == rb) continue;
                        double ca = (lo2[ra] + hi2[ra]) * 0.5;
                        double cb = (lo2[rb] + hi2[rb]) * 0.5;
                        // The two groups must each have their centre inside the other's line
                        // extent. A tall group that merely brushes a short one fails this test
                        // both ways, so the two stay separate lines.
                        if (ca < lo2[rb] || ca > hi2[rb] || cb < lo2[ra] || cb > hi2[ra]) continue;
                        if (columnGapFactor > 0)
                        {
                            // This is the distance between reading extents. It is negative when
                            // they overlap, so overlapping groups skip the column test and may
                            // merge.
                            double gap = Math.Max(rx0u[ra] - rx1u[rb], rx0u[rb] - rx1u[ra]);
                            if (gap > 0)
                            {
                                // Pitch reference is the letter: narrow wordmark
                                // slots dwarf real column gutters, so the group's
                                // width would wave distinct blocks together.
                                double wa = hi2[ra] - lo2[ra];
                                double wb = hi2[rb] - lo2[rb];
                                // The reference is the thinner line's height, raised to at least
                                // the cap height of the smaller estimated font. A gap wider than
                                // columnGapFactor times this is treated as a column gutter. For
                                // example, factor 2, refW 10 pt and gap 25 pt keeps the groups
                                // apart.
                                double refW = Math.Min(wa, wb);
                                if (!(refW > 0)) refW = Math.Max(wa, wb);
                                double capW = CapHeightRatio * SmallerSize(minS[ra], minS[rb]);
                                if (capW > refW) refW = capW;
                                if (gap > columnGapFactor * refW) continue;
                            }
                        }
                        // Members are the cluster ids already fused into each root. Two roots that
                        // share a cluster would put two OCR lines of one cluster into a single
                        // line, so the pair is refused.
                        var ma = members[ra];
                        var mb = members[rb];
                        bool sharesCluster = false;
                        foreach (int m in mb)
                        {
                            if (ma.Contains(m)) { sharesCluster = true; break; }
                        }
                        if (sharesCluster) continue;
                        Union(parent, a, b);
                        int root = Find(parent, a);
                        var acc = members[root];
                        foreach (int m in ma) acc.Add(m);
                        foreach (int m in mb) acc.Add(m);
                        lo2[root] = Math.Min(lo2[ra], lo2[rb]);
                        hi2[root] = Math.Max(hi2[ra], hi2[rb]);
                        rx0u[root] = Math.Min(rx0u[ra], rx0u[rb]);
                        rx1u[root] = Math.Max(rx1u[ra], rx1u[rb]);
                        minS[root] = SmallerSize(minS[ra], minS[rb]);
                        progressed = true;
                    }
                }
            }

            // Renumber line indices in reading order: the line whose highest group
            // centre is largest (the earliest line under the rotation) comes first.
            var rootCentre = new Dictionary<int, double>();
            for (int g = 0; g < cg; g++)
            {
                int root = Find(parent, g);
                // The sort key uses each group's own extent (glo/ghi), not the merged root extent.
                // A line is ordered by its highest member group.
                double c = (glo[g] + ghi[g]) * 0.5;
                if (!rootCentre.TryGetValue(root, out double best) || c > best)
                    rootCentre[root] = c;
            }
            var roots = new List<int>(rootCentre.Keys);
            // This sorts descending, because LineExtent maps positions so a larger value means an
            // earlier line. Index 0 is the first line read.
            roots.Sort((x, y) => rootCentre[y].CompareTo(rootCentre[x]));
            var rootIndex = new Dictionary<int, int>();
            for (int r = 0; r < roots.Count; r++) rootIndex[roots[r]] = r;

            for (int i = 0; i < hits.Count; i++)
                hits[i].LineIndex = rootIndex[Find(parent, groupOf[i])];

            // Final order: reading lines top to bottom, reading order within.
            hits.Sort((a, b) => CompareReadingOrder(a, b, rotation));
        }

        /// <summary>Cross-axis extent a hit occupies, as (min, max) in render
        /// position space where a larger value sits on the earlier line.</summary>
        private static void LineExtent(PdfVectorTextHit h, int rotation, out double lo, out double hi)
        {
            PdfRect b = h.Bounds;
            switch (rotation)
            {
                case 90:  // lines descend in X
                    lo = -(b.X + b.Width);
                    hi = -b.X;
                    return;
                case 180: // lines ascend in Y
                    lo = -(b.Y + b.Height);
                    hi = -b.Y;
                    return;
                case 270: // lines ascend in X
                    lo = b.X;
                    hi = b.X + b.Width;
                    return;
                default:
                    lo = b.Y;
                    hi = b.Y + b.Height;
                    return;
            }
        }

        /// <summary>Extent along the reading direction (larger = read later).</summary>
        private static void ReadingExtent(PdfVectorTextHit h, int rotation, out double lo, out double hi)
        {
            PdfRect b = h.Bounds;
            switch (rotation)
            {
                case 90:  // reads down the page: smaller Y is later
                    lo = b.Y;
                    hi = b.Y + b.Height;
                    return;
                case 180: // smaller X is later
                    lo = -(b.X + b.Width);
                    hi = -b.X;
                    return;
                case 270: // larger Y is later
                    lo = -(b.Y + b.Height);
                    hi = -b.Y;
                    return;
                default:
                    lo = b.X;
                    hi = b.X + b.Width;
                    return;
            }
        }

        private static double ReadingX(PdfVectorTextHit h, int rotation)
        {
            switch (rotation)
            {
                case 90:  return h.Bounds.Y;
                case 180: return -(h.Bounds.X + h.Bounds.Width);
                case 270: return -(h.Bounds.Y + h.Bounds.Height);
                default:  return h.Bounds.X;
            }
        }

        private static int CompareReadingOrder(PdfVectorTextHit a, PdfVectorTextHit b, int rotation)
        {
            int cmp = a.LineIndex.CompareTo(b.LineIndex);
            if (cmp != 0) return cmp;
            cmp = ReadingX(a, rotation).CompareTo(ReadingX(b, rotation));
            if (cmp != 0) return cmp;
            // The ordinal text tie-break keeps the order deterministic when two hits share a line
            // and a reading position.
            return string.CompareOrdinal(a.Text, b.Text);
        }

        private static double SmallerSize(double a, double b)
        {
            // A size that is zero, negative or NaN counts as unknown, so the other size wins. The
            // result is 0 only when both are unknown.
            if (!(a > 0)) return b > 0 ? b : 0;
            if (!(b > 0)) return a;
            return a < b ? a : b;
        }

        private static int Find(int[] parent, int i)
        {
            // Path halving: each step points a node at its grandparent, so later lookups on the
            // same chain get shorter. The array changes in place, so callers must not keep a stale
            // root across a Union.
            while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; }
            return i;
        }

        private static void Union(int[] parent, int a, int b)
        {
            int ra = Find(parent, a), rb = Find(parent, b);
            if (ra == rb) return;
            // The smaller index always becomes the root. The merge loop reads
            // lo2/hi2/rx0u/rx1u/minS at the root index, so this rule decides which slot holds the
            // merged extents.
            if (ra < rb) parent[rb] = ra; else parent[ra] = rb;
        }

        /// <summary>
        /// Returns the words of <paramref name="hits"/> forming instances of
        /// <paramref name="find"/> (whitespace runs matched against single spaces).
        /// With the default <c>wholeWord</c> an instance always covers entire
        /// words.
        /// </summary>
        /// <param name="copyHits">
        /// Always build new hits, even for a single-hit instance whose text equals the
        /// hit's own (required when the same word may belong to several instances).
        /// </param>
        internal static List<PdfVectorTextHit> MatchPhrase(List<PdfVectorTextHit> hits, string find,
                                                            bool caseSensitive = false, bool wholeWord = true,
                                                            bool copyHits = false)
        {
            var instances = new List<PdfVectorTextHit>();
            if (String.IsNullOrEmpty(find)) return instances;
            string needle = CollapseWhitespace(find);
            if (needle.Length == 0) return instances;

            int i = 0;
            while (i < hits.Count)
            {
                int line = hits[i].LineIndex;
                int end = i;
                while (end < hits.Count && hits[end].LineIndex == line) end++;
                MatchPhraseOnLine(hits, i, end, needle, caseSensitive, wholeWord, copyHits, instances);
                i = end;
            }
            return instances;
        }

        private static void MatchPhraseOnLine(List<PdfVectorTextHit> hits, int from, int to,
                                              string needle, bool caseSensitive, bool wholeWord,
                                              bool copyHits, List<PdfVectorTextHit> into)
        {
            var line = new StringBuilder();
            var start = new int[to - from];
            var end = new int[to - from];
            for (int i = from; i < to; i++)
            {
                // Words are joined by one space, and start/end record each word's character span.
                // A collapsed multi-word needle can then match across word boundaries.
                if (line.Length > 0) line.Append(' ');
                start[i - from] = line.Length;
                line.Append(hits[i].Text);
                end[i - from] = line.Length;
            }
            string text = line.ToString();
            if (text.Length == 0) return;

            int before = into.Count;
            var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            int at = 0;
            // A needle longer than the remaining text ends the search without calling IndexOf.
            while (at <= text.Length - needle.Length)
            {
                int match = text.IndexOf(needle, at, comparison);
                if (match < 0) break;
                int matchEnd = match + needle.Length;

                int first = -1, last = -1;
                for (int w = 0; w < start.Length; w++)
                {
                    // In whole-word mode, a match counts only if it starts exactly at one word's
                    // start and ends exactly at some word's end.
                    if (start[w] == match) first = w;
                    if (end[w] == matchEnd) last = w;
                }
                // wholeWord: the match must start at a word's left edge and stop at a
                // word's right edge, i.e. cover whole hit texts. Substring mode takes
                // the words under the match's own edges instead.
                if (first < 0 && !wholeWord)
                {
                    for (int w = 0; w < start.Length; w++)
                        if (start[w] <= match && match < end[w]) { first = w; break; }
                }
                if (last < 0 && !wholeWord)
                {
                    for (int w = 0; w < start.Length; w++)
                        if (start[w] < matchEnd && matchEnd <= end[w]) { last = w; break; }
                }

                if (first >= 0 && last >= first)
                {
                    var instance = Merge(hits, from + first, from + last, text.Substring(match, needle.Length), copyHits);
                    // The prefix and suffix hold the parts of the first and last words outside the
                    // match. Both are empty for a whole-word match.
                    instance.MatchPrefix = text.Substring(start[first], match - start[first]);
                    instance.MatchSuffix = text.Substring(matchEnd, end[last] - matchEnd);
                    into.Add(instance);
                    // After a match, the search resumes at its end, so instances never overlap. A
                    // rejected position moves on by one character.
                    at = matchEnd;
                }
                else
                {
                    at = match + 1;
                }
            }

            // The token fallback runs only when the plain search found nothing on this line.
            if (into.Count == before)
                MatchPhraseByTokens(hits, from, to, needle, caseSensitive, copyHits, into);
        }

        /// <summary>OCR routinely fuses a following label onto the same glyph blob
        /// ("Title.Subtitle", vector counters exposing the seam), so when the plain text
        /// search finds nothing the needle's letter/digit tokens are matched against the
        /// line's letter/digit words in sequence, and Merge takes only the matched part
        /// of the hits, keeping the rest as prefix and suffix.</summary>
        private static void MatchPhraseByTokens(List<PdfVectorTextHit> hits, int from, int to,
            string needle, bool caseSensitive, bool copyHits, List<PdfVectorTextHit> into)
        {
            var tokens = Tokens(needle);
            if (tokens.Count == 0) return;

            var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            // One flat run of words for the whole line, so a needle never has to
            // start at a token's first letter.
            var words = new List<string>();
            var ownerFrom = new List<int>();
            var wordStart = new List<int>();
            var wordEnd = new List<int>();
            for (int i = from; i < to; i++)
            {
                string t = hits[i].Text ?? string.Empty;
                int p = 0;
                while (p < t.Length)
                {
                    while (p < t.Length && !char.IsLetterOrDigit(t[p])) p++;
                    int s = p;
                    while (p < t.Length && char.IsLetterOrDigit(t[p])) p++;
                    // Punctuation is dropped. Each alphanumeric word remembers the hit it came
                    // from and its offsets inside that hit's text.
                    if (p > s) { words.Add(t.Substring(s, p - s)); ownerFrom.Add(i); wordStart.Add(s); wordEnd.Add(p); }
                }
            }

            int n = tokens.Count;
            for (int at = 0; at + n <= words.Count; at++)
            {
                bool ok = true;
                for (int t = 0; t < n; t++)
                    if (!string.Equals(words[at + t], tokens[t], comparison)) { ok = false; break; }
                if (!ok) continue;

                int f = ownerFrom[at];
                int l = ownerFrom[at + n - 1];

                var marker = new StringBuilder();
                for (int i = f; i <= l; i++)
                {
                    string t = hits[i].Text ?? string.Empty;
                    // Only the first and last hits are trimmed to the matched word edges. The hits
                    // between them are taken in full.
                    int ws = i == f ? wordStart[at] : 0;
                    int we = i == l ? wordEnd[at + n - 1] : t.Length;
                    if (marker.Length > 0) marker.Append(' ');
                    marker.Append(t, ws, we - ws);
                }
                string markerText = marker.ToString();
                var hit = Merge(hits, f, l, markerText, copyHits);
                hit.MatchPrefix = (hits[f].Text ?? string.Empty).Substring(0, wordStart[at]);
                hit.MatchSuffix = (hits[l].Text ?? string.Empty).Substring(wordEnd[at + n - 1]);
                into.Add(hit);
                // Token matches never overlap. Together with the loop's increment, this resumes
                // right after the last matched word.
                at += n - 1;
            }
        }

        private static List<string> Tokens(string s)
        {
            var result = new List<string>();
            for (int i = 0; i < s.Length;)
            {
                while (i < s.Length && !char.IsLetterOrDigit(s[i])) i++;
                int start = i;
                while (i < s.Length && char.IsLetterOrDigit(s[i])) i++;
                if (i > start) result.Add(s.Substring(start, i - start));
            }
            return result;
        }

        private static PdfVectorTextHit Merge(List<PdfVectorTextHit> hits, int from, int to,
                                              string text, bool copyHits)
        {
            PdfVectorTextHit first = hits[from];
            // A single hit is returned as is when no copy is asked for and its text
            // is unchanged; otherwise a fresh copy carries the new text.
            if (from == to)
            {
                // The shared instance is returned only when nothing about it changes. A caller
                // that mutates it would also change the page's hit.
                if (!copyHits && String.Equals(first.Text, text, StringComparison.Ordinal)) return first;
                return CopyOf(first, text);
            }

            var items = new List<ContentItem>();
            double sum = 0;
            int bold = 0, n = 0;
            for (int i = from; i <= to; i++)
            {
                items.AddRange(hits[i].Items);
                sum += hits[i].Confidence;
                n++;
                if (hits[i].LikelyBold) bold++;
            }
            var merged = new PdfVectorTextHit
            {
                PageNumber = first.PageNumber,
                Text = text,
                Confidence = n > 0 ? sum / n : 0,
                ClusterId = first.ClusterId,
                LineIndex = first.LineIndex,
                LikelyBold = n > 0 && bold * 2 > n,
                Items = items,
                Cluster = first.Cluster
            };
            // Bounds, size, baseline and colour are measured again from the union of items instead
            // of being combined from the hits' values.
            Describe(merged, items, first.Cluster);
            return merged;
        }

        private static PdfVectorTextHit CopyOf(PdfVectorTextHit source, string text)
        {
            return new PdfVectorTextHit
            {
                PageNumber = source.PageNumber,
                Text = text,
                Bounds = source.Bounds,
                Color = source.Color,
                EstimatedFontSize = source.EstimatedFontSize,
                LikelyBold = source.LikelyBold,
                Confidence = source.Confidence,
                ClusterId = source.ClusterId,
                LineIndex = source.LineIndex,
                Items = new List<ContentItem>(source.Items),
                BaselineY = source.BaselineY,
                Cluster = source.Cluster
            };
        }

        /// <summary>Single interior spaces; trims ends and collapses whitespace runs.</summary>
        private static string CollapseWhitespace(string s)
        {
            var sb = new StringBuilder(s.Length);
            bool pendingSpace = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (Char.IsWhiteSpace(c))
                {
                    // Leading whitespace is dropped. A pending space is written only before the
                    // next visible character, so trailing whitespace disappears.
                    if (sb.Length > 0) pendingSpace = true;
                }
                else
                {
                    if (pendingSpace) { sb.Append(' '); pendingSpace = false; }
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
