/*
 * Ranks candidate fonts by how closely their glyph outlines match filled vector paths from a PDF
 * content stream that belong to a known text. MatchItems calls Prepare, which groups the filled
 * paths into glyph shapes from left to right, pairs them with the non-whitespace characters, and
 * rasterizes the chosen shapes into square cells. Each candidate is then scored in parallel by
 * Score. Score maps the characters to glyph ids, rasterizes those glyphs the same way, and
 * combines overlap with penalties for aspect, word width, pitch, count and bold. Candidate rasters
 * go in a bounded process-wide cache, and per-call outline dictionaries are passed between the
 * helpers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;

namespace Seltevan.PdfEditor.Engine
{
    /// <summary>
    /// Rankt standaard- en embedded-fonts op hoe dicht hun vormen bij een invoer-<see cref="ContentItem"/>
    /// liggen (merknaam-onafhankelijk).
    /// </summary>
    internal static class FontMatcher
    {
        // Het glyph wordt op de celhoogte geschaald (HeightFill); alleen als het dan te breed is,
        // bepaalt WidthFill de factor. Beide assen delen één factor, zodat de verhoudingen blijven.
        private const double HeightFill = 0.86;
        /// <summary>
        /// Example for size 16: a 10×10 box gets 16*0.86/10 = 1.376, which is 13.76 pixels wide and
        /// fits under 15.04. A 20×10 box would be 27.52 pixels wide, so the factor drops to
        /// 15.04/20 = 0.752.
        /// </summary>
        private const double WidthFill = 0.94;

        // Eerste ronde over alle fonts draait op een GROFFER raster.
        private const int CoarseRasterSize = 16;

        // Alleen de topkandidaten krijgen daarna de volledige rasterscore en verschijnen in de
        // uitvoer.
        private const int RefineCount = 40;

        /// <summary>
        /// Rasters start white (255), and Iou counts a pixel as ink only when it is below this
        /// value.
        /// </summary>
        private const byte InkThreshold = 128;
        /// <summary>
        /// Multiplies the per-glyph aspect difference, which is capped at 1, so aspect costs at
        /// most 0.5 per glyph.
        /// </summary>
        private const double AspectPenaltyWeight = 0.5;
        /// <summary>
        /// Also reused in Score, scaled by the share of characters the candidate cannot map.
        /// </summary>
        private const double BoldMismatchPenalty = 0.15;

        // Relatieve afwijking van de woordbreedte waarboven een kandidaat score 0 krijgt.
        private const double WidthRatioTolerance = 0.35;
        /// <summary>
        /// Scaled in Prepare by countDiff/largerCount, so a glyph count far from the character
        /// count costs up to 0.15.
        /// </summary>
        private const double MaxCountMismatchPenalty = 0.15;
        /// <summary>
        /// Caps PitchPenalty and is also the factor for the width penalty, which therefore stays
        /// below 0.35*0.2 = 0.07.
        /// </summary>
        private const double MaxPitchPenalty = 0.2;

        // Raster-cache met een harde bovengrens voorkomt onbegrensde retentie over een lang
        // proces-levensduur (ingebakken / per-document fonts); bij overschrijden wordt geleegd.
        private const int RasterCacheCapacity = 4000;

        // De procesbrede cache wordt door de parallelle kandidaatscore lock-vrij gelezen/gevuld.
        private static readonly ConcurrentDictionary<string, GrayBitmap> RasterCache
            = new ConcurrentDictionary<string, GrayBitmap>();

        /// <summary>
        /// Rangschikt alle kandidaten tegen de geometrie van <paramref name="items"/>, met de tekst
        /// die erbij hoort.
        /// </summary>
        public static IReadOnlyList<PdfFontMatch> MatchItems(IList<ContentItem> items, string text, bool? likelyBold, PdfFontMatchOptions options)
        {
            // A null options object behaves like default options.
            var opt = options ?? new PdfFontMatchOptions();
            var result = new List<PdfFontMatch>();
            // Empty items or empty text give an empty list, not null.
            if (items == null || items.Count == 0 || string.IsNullOrEmpty(text)) return result;

            // Null means there are no usable glyph shapes, the text is only whitespace, or no
            // chosen pair has a positive size.
            SourceModel prepared = Prepare(items, text, opt);
            if (prepared == null) return result;

            IReadOnlyList<FontCandidate> pool = opt.EmbeddedOnly
                ? HostFontCatalog.EmbeddedOnly()
                : HostFontCatalog.All();
            if (pool.Count == 0) return result;

            // MaxCandidates of zero or less means no cap; with a cap, only the first entries of
            // the pool, in catalog order, are scored.
            int cap = opt.MaxCandidates > 0 ? opt.MaxCandidates : pool.Count;
            int total = pool.Count < cap ? pool.Count : cap;

            // De fijne en de grove ronde verschillen alleen in de rastergrootte. Bij een klein
            // gevraagd raster of weinig kandidaten is er niets te verfijnen, dan is de ENE ronde al de
            // definitieve score.
            int fine = opt.RasterSize > 4 ? opt.RasterSize : 4;
            // Example: RasterSize 32 with 100 candidates scores all at 16 first and rescores the
            // best 40 at 32. RasterSize 20, or 40 candidates or fewer, gives one pass at the
            // requested size.
            bool refine = fine > 20 && total > RefineCount;
            int firstPass = refine ? CoarseRasterSize : fine;

            // Elke kandidaat schrijft in zijn eigen array-slot: de ronde is dus deelbaar. Een
            // uitzondering markeert alleen die ene kandidaat als mislukt.
            var scores = new double[total];
            // Each iteration writes only scores[i]. Score itself returns -1 for an unusable font,
            // the same marker an exception leaves.
            Parallel.For(0, total, i =>
            {
                try { scores[i] = Score(pool[i], prepared, likelyBold, firstPass); }
                catch { scores[i] = -1; }
            });

            // Alleen de topkandidaten worden opnieuw gescoord op het fijne raster; de rest valt
            // uit de uitvoer.
            bool[] comparable = null;
            if (refine)
            {
                // TopIndices drops negative scores, so fewer than RefineCount indices can come
                // back.
                List<int> order = TopIndices(scores, RefineCount);
                comparable = new bool[total];
                Parallel.For(0, order.Count, k =>
                {
                    int i = order[k];
                    try { scores[i] = Score(pool[i], prepared, likelyBold, fine); }
                    catch { scores[i] = -1; }
                    // Set even when the rescore failed; the -1 score still excludes that candidate
                    // below.
                    comparable[i] = true;
                });
            }

            var matches = new List<PdfFontMatch>(total);
            for (int i = 0; i < total; i++)
            {
                // Fonts with a 0 score (for example a word width that is too far off) stay in the
                // output; only -1 is dropped.
                if (scores[i] < 0) continue;
                // In a refined run, candidates that only have a coarse score are left out, because
                // coarse and fine scores are not on the same scale.
                if (comparable != null && !comparable[i]) continue;
                FontCandidate c = pool[i];
                matches.Add(new PdfFontMatch
                {
                    Family = c.Family,
                    Style = c.Style,
                    FullName = c.FullName,
                    IsBold = c.IsBold,
                    IsItalic = c.IsItalic,
                    IsEmbeddedFallback = c.IsEmbeddedFallback,
                    Path = c.Path,
                    FontIndex = c.FontIndex,
                    Score = scores[i]
                });
            }

            // Sorted after the parallel loops, so the order does not depend on thread timing.
            matches.Sort(CompareMatches);

            // MaxResults of zero or less keeps every match.
            int keep = opt.MaxResults > 0 && opt.MaxResults < matches.Count ? opt.MaxResults : matches.Count;
            if (keep < matches.Count) matches.RemoveRange(keep, matches.Count - keep);
            return matches;
        }

        /// <summary>Tests gebruiken dit om de procesbrede raster-cache te isoleren tussen testgevallen.</summary>
        internal static void ResetCacheForTest()
        {
            RasterCache.Clear();
        }

        // --- bron -------------------------------------------------------------
        private sealed class SourceModel
        {
            /// <summary>
            /// Chars, Shapes, Aspect, Coarse and Fine are parallel arrays indexed by chosen pair. A
            /// shape with no size keeps Aspect 0 and null rasters, and Score skips those entries.
            /// </summary>
            public char[] Chars = Array.Empty<char>();
            public GlyphShape[] Shapes = Array.Empty<GlyphShape>();
            public double[] Aspect = Array.Empty<double>();
            public GrayBitmap[] Coarse = Array.Empty<GrayBitmap>();
            public GrayBitmap[] Fine = Array.Empty<GrayBitmap>();
            /// <summary>
            /// At least 4. Score compares its size argument with this value to choose Fine or
            /// Coarse.
            /// </summary>
            public int FineSize;
            public double CountPenalty;
            /// <summary>
            /// Ink span of the kept glyphs divided by the tallest glyph height, so it has no unit
            /// and can be compared with a ratio from font units.
            /// </summary>
            public double WidthRatio;

            // Het volledige lettersegment (niet alleen de gekozen paren) voor de pitch-check.
            public char[] AllChars = Array.Empty<char>();
            /// <summary>
            /// Left ink edge per pair, or NaN where the shape has no width. PitchPenalty skips any
            /// neighbour pair that touches a NaN.
            /// </summary>
            public double[] AllX0 = Array.Empty<double>();
            /// <summary>
            /// True when whitespace came before that character in the text. A pair separated by
            /// whitespace is not used as letter pitch.
            /// </summary>
            public bool[] SpaceBefore = Array.Empty<bool>();
        }

        /// <summary>
        /// The box starts inverted, so Width and Height stay negative until Add sees a point.
        /// GroupGlyphs removes shapes that never got a positive size.
        /// </summary>
        private sealed class GlyphShape
        {
            public readonly List<double[][]> Contours = new List<double[][]>();
            public double X0 = double.MaxValue, Y0 = double.MaxValue;
            public double X1 = double.MinValue, Y1 = double.MinValue;
            /// <summary>
            /// Copied only from the first path of the group; later merged paths keep this rule.
            /// </summary>
            public bool EvenOdd;

            public double Width { get { return X1 - X0; } }
            public double Height { get { return Y1 - Y0; } }

            /// <summary>
            /// Contours with fewer than two points are skipped. Points with fewer than two
            /// coordinates are kept in the contour but do not widen the box.
            /// </summary>
            public void Add(List<double[][]> contours)
            {
                for (int i = 0; i < contours.Count; i++)
                {
                    double[][] c = contours[i];
                    if (c == null || c.Length < 2) continue;
                    Contours.Add(c);
                    for (int j = 0; j < c.Length; j++)
                    {
                        double[] p = c[j];
                        if (p == null || p.Length < 2) continue;
                        if (p[0] < X0) X0 = p[0];
                        if (p[0] > X1) X1 = p[0];
                        if (p[1] < Y0) Y0 = p[1];
                        if (p[1] > Y1) Y1 = p[1];
                    }
                }
            }
        }

        private static SourceModel Prepare(IList<ContentItem> items, string text, PdfFontMatchOptions o)
        {
            List<GlyphShape> glyphs = GroupGlyphs(items);
            if (glyphs.Count == 0) return null;

            // Witruimte valt weg; per teken wordt onthouden of er witruimte vóór stond.
            int textLen = 0;
            // Counts only non-whitespace characters, because glyphs are paired with those.
            for (int i = 0; i < text.Length; i++) if (!char.IsWhiteSpace(text[i])) textLen++;
            if (textLen == 0) return null;

            var chars = new char[textLen];
            var spaceBefore = new bool[textLen];
            // Example: text " a b" gives chars [a, b] and spaceBefore [true, true]; leading
            // whitespace also sets the flag.
            int at = 0; bool gap = false;
            for (int i = 0; i < text.Length; i++)
            {
                if (char.IsWhiteSpace(text[i])) { gap = true; continue; }
                spaceBefore[at] = gap; gap = false;
                chars[at++] = text[i];
            }

            // Glyphs and characters are paired by position; extra glyphs or characters stay
            // unpaired. Example: 5 glyphs and 4 characters give 4 pairs and a count penalty of
            // 0.15*1/5 = 0.03.
            int pairs = glyphs.Count < chars.Length ? glyphs.Count : chars.Length;
            int countDiff = Math.Abs(glyphs.Count - chars.Length);
            int largerCount = glyphs.Count > chars.Length ? glyphs.Count : chars.Length;

            // MaxGlyphsCompared of zero or less compares all pairs; ChoosePairs never picks more
            // than pairs indices anyway.
            int limit = o.MaxGlyphsCompared > 0 ? o.MaxGlyphsCompared : pairs;

            // Letters en cijfers gaan voor leestekens.
            List<int> chosen = ChoosePairs(chars, pairs, limit);

            var model = new SourceModel();
            // GroupGlyphs returned at least one glyph, so largerCount is positive here.
            model.CountPenalty = largerCount == 0 ? 0 : MaxCountMismatchPenalty * countDiff / largerCount;
            model.FineSize = o.RasterSize > 4 ? o.RasterSize : 4;

            int n = chosen.Count;
            model.Chars = new char[n];
            model.Shapes = new GlyphShape[n];
            model.Aspect = new double[n];
            model.Coarse = new GrayBitmap[n];
            model.Fine = new GrayBitmap[n];

            // Alle paren in documentvolgorde, voor de pitch-check.
            model.AllChars = new char[pairs];
            model.AllX0 = new double[pairs];
            model.SpaceBefore = new bool[pairs];
            for (int j = 0; j < pairs; j++)
            {
                model.AllChars[j] = chars[j];
                model.AllX0[j] = glyphs[j].Width > 0 ? glyphs[j].X0 : double.NaN;
                model.SpaceBefore[j] = spaceBefore[j];
            }

            double minX = double.MaxValue, maxX = double.MinValue, maxH = 0;
            int kept = 0;
            for (int k = 0; k < n; k++)
            {
                GlyphShape g = glyphs[chosen[k]];
                model.Chars[k] = chars[chosen[k]];
                model.Shapes[k] = g;

                // A skipped shape stays in Chars, so Score still looks up its glyph id and the
                // width check still sees it.
                if (g.Width <= 0 || g.Height <= 0) continue;

                model.Aspect[k] = g.Width / g.Height;
                model.Coarse[k] = Rasterize(g.Contours, g.X0, g.Y0, g.X1, g.Y1, g.EvenOdd, CoarseRasterSize);
                // With FineSize equal to the coarse size, one bitmap serves both arrays.
                model.Fine[k] = model.FineSize == CoarseRasterSize
                    ? model.Coarse[k]
                    : Rasterize(g.Contours, g.X0, g.Y0, g.X1, g.Y1, g.EvenOdd, model.FineSize);

                if (g.X0 < minX) minX = g.X0;
                if (g.X1 > maxX) maxX = g.X1;
                if (g.Height > maxH) maxH = g.Height;
                kept++;
            }
            if (kept == 0) return null;

            // Example: kept glyphs spanning x 10 to 70 with a tallest height of 20 give 60/20 = 3.
            model.WidthRatio = maxH > 0 && maxX > minX ? (maxX - minX) / maxH : 0;
            return model;
        }

        /// <summary>
        /// Pass 0 takes letters and digits and pass 1 the rest, both only among the first pairs
        /// positions and up to limit. Example: chars "a,b." with limit 2 picks 0 and 2 in pass 0,
        /// and pass 1 adds nothing.
        /// </summary>
        private static List<int> ChoosePairs(char[] chars, int pairs, int limit)
        {
            var chosen = new List<int>(limit);
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < pairs && chosen.Count < limit; i++)
                {
                    bool word = char.IsLetterOrDigit(chars[i]);
                    if (word == (pass == 0)) chosen.Add(i);
                }
            }
            // Puts the picks back in document order, so Chars and Shapes run left to right.
            chosen.Sort();
            return chosen;
        }

        // --- contour- en glyphgroepering uit de inhoudsstroom ---------------
        private static List<GlyphShape> GroupGlyphs(IList<ContentItem> items)
        {
            // Keeps only filled, non-clip paths whose bounds and contour points both have positive
            // width and height; Bounds is read as x0, y0, x1, y1.
            var fills = new List<ContentItem>(items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                ContentItem it = items[i];
                if (it == null) continue;
                if (it.Kind != ContentItemKind.Path || it.Paint == PathPaint.Stroke) continue;
                if (it.IsClip) continue;
                if (it.Paint == PathPaint.None) continue;
                if (it.Contours == null || it.Contours.Count == 0) continue;
                // Alleen een kader met echte hoogte en breedte is een glyph.
                if (it.Bounds[2] <= it.Bounds[0]) continue;
                if (it.Bounds[3] <= it.Bounds[1]) continue;
                if (!HasArea(it.Contours)) continue;
                fills.Add(it);
            }
            var result = new List<GlyphShape>();
            if (fills.Count == 0) return result;

            // Van links naar rechts; bij gelijke x0 komt de grootste y0 als eerste.
            fills.Sort(delegate (ContentItem a, ContentItem b)
            {
                // Sorting by left edge lets each path be compared only with the glyph built just
                // before it.
                int c = a.Bounds[0].CompareTo(b.Bounds[0]);
                if (c != 0) return c;
                return b.Bounds[1].CompareTo(a.Bounds[1]);
            });

            GlyphShape current = null;
            for (int i = 0; i < fills.Count; i++)
            {
                ContentItem it = fills[i];
                double x0 = it.Bounds[0], x1 = it.Bounds[2];

                bool startNew = true;
                if (current != null)
                {
                    double ovl = Math.Min(current.X1, x1) - Math.Max(current.X0, x0);
                    double narrow = Math.Min(current.Width, x1 - x0);
                    // A path joins the current glyph when its horizontal overlap is at least half
                    // the narrower width. Example: current 10–20 and path 14–18 overlap by 4 ≥
                    // 0.5*4, so they merge (such as a dot over a stem). A path at 18–28 overlaps
                    // by 2 < 5 and starts a new glyph.
                    startNew = !(ovl > 0 && narrow > 0 && ovl >= 0.5 * narrow);
                }

                if (startNew)
                {
                    current = new GlyphShape { EvenOdd = it.EvenOdd };
                    result.Add(current);
                }

                current.Add(it.Contours);
            }

            // Runs backwards so RemoveAt does not shift entries still to be checked.
            for (int i = result.Count - 1; i >= 0; i--)
            {
                if (result[i].Width <= 0 || result[i].Height <= 0) result.RemoveAt(i);
            }
            return result;
        }

        /// <summary>
        /// Same extent test as GlyphShape.Add, but here it only decides whether a path may become
        /// part of a glyph.
        /// </summary>
        private static bool HasArea(List<double[][]> contours)
        {
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            for (int i = 0; i < contours.Count; i++)
            {
                double[][] c = contours[i];
                if (c == null) continue;
                for (int j = 0; j < c.Length; j++)
                {
                    double[] p = c[j];
                    if (p == null || p.Length < 2) continue;
                    if (p[0] < x0) x0 = p[0];
                    if (p[0] > x1) x1 = p[0];
                    if (p[1] < y0) y0 = p[1];
                    if (p[1] > y1) y1 = p[1];
                }
            }
            return x1 > x0 && y1 > y0;
        }

        // --- score ----------------------------------------------------------

        private static double Score(FontCandidate candidate, SourceModel src, bool? likelyBold, int size)
        {
            // Returns -1 when the font cannot be used at all, 0 when the word width is too far
            // off, and otherwise a value clamped to 0..1.
            byte[] data = candidate.LoadData();
            if (data == null || data.Length == 0) return -1;

            int upem = TrueTypeGlyphOutlines.UnitsPerEm(data, candidate.FontIndex);
            if (upem <= 0) return -1;

            TrueTypeFontProgram program = candidate.LoadProgram();
            if (program == null) return -1;

            int n = src.Chars.Length;
            var gids = new int[n];

            int matchedChars = 0;
            for (int i = 0; i < n; i++)
            {
                int gid;
                // Glyph id 0 counts as missing, just like a character with no mapping; -1 marks
                // that slot for the loops below.
                if (program.UnicodeToGlyphId.TryGetValue(src.Chars[i], out gid) && gid > 0)
                {
                    gids[i] = gid;
                    matchedChars++;
                }
                else
                {
                    gids[i] = -1;
                }
            }

            if (matchedChars == 0) return -1;

            // De woordbreedte wordt pas bepaald nadat zeker is dat dit font glyphs voor de tekst heeft.
            var polys = new Dictionary<int, List<double[][]>>(matchedChars);
            var gidBox = new Dictionary<int, double[]>(matchedChars);
            // Flattening tolerance of 0.15% of the em; with 1000 units per em it is 1.5 units.
            double tol = upem * 0.0015;

            // polys and gidBox are filled on demand and shared by all helpers of this call, so
            // each outline is converted once per candidate and call.
            double widthPenalty = WidthMismatchPenalty(data, candidate.FontIndex, src, gids, polys, gidBox, tol);
            if (widthPenalty < 0) return 0; // woordbreedte wijkt te ver af

            string key = CandidateKey(candidate);
            double sum = 0; int shaped = 0;

            for (int i = 0; i < n; i++)
            {
                if (gids[i] < 0) continue;

                // On the fine pass size equals FineSize; any other size uses the 16-pixel source
                // rasters.
                GrayBitmap targetR = size == src.FineSize ? src.Fine[i] : src.Coarse[i];
                if (targetR == null) continue;
                GrayBitmap cand = CandidateRaster(candidate, key, data, gids[i], size, polys, gidBox, tol);
                if (cand == null) continue;

                double iou = Iou(targetR, cand);

                double[] b = GlyphBox(data, candidate.FontIndex, gids[i], polys, gidBox, tol);
                // Both aspects are width/height of the ink box, so source units and font units do
                // not matter. A missing or flat candidate box counts as aspect 0.
                double candAspect = b != null && b[3] > b[1] ? (b[2] - b[0]) / (b[3] - b[1]) : 0;
                double aspectDiff = Math.Abs(src.Aspect[i] - candAspect);
                if (aspectDiff > 1) aspectDiff = 1;

                // Example: overlap 0.8 and aspect difference 0.2 give 0.8 - 0.5*0.2 = 0.7 for this
                // glyph.
                double v = iou - AspectPenaltyWeight * aspectDiff;
                if (v < 0) v = 0;
                sum += v;
                shaped++;
            }

            if (shaped == 0) return -1;
            double score = sum / shaped;

            score -= src.CountPenalty;
            score -= widthPenalty;

            // De letterafstand wordt alleen op het fijne raster meegewogen.
            if (size > CoarseRasterSize || size == src.FineSize)
            {
                // In a single-pass run the size is FineSize, so pitch always counts; only the
                // coarse first round of a refined run skips it.
                score -= PitchPenalty(data, candidate.FontIndex, program, src, polys, gidBox, tol);
            }

            // Een vette markering tegenover een normale letter kost een vaste straf.
            if (likelyBold.HasValue && likelyBold.Value != candidate.IsBold)
            {
                // Only applies when boldness was given; null means no bold check.
                score -= BoldMismatchPenalty;
            }

            if (matchedChars < n)
            {
                // Example: 8 of 10 characters mapped costs 0.15*2/10 = 0.03.
                score -= BoldMismatchPenalty * (n - matchedChars) / n;
            }

            if (score < 0) score = 0;
            if (score > 1) score = 1;
            return score;
        }

        // --- letterafstand ---------------------------------------------------

        private static double PitchPenalty(byte[] data, int fontIndex, TrueTypeFontProgram program, SourceModel src,
            Dictionary<int, List<double[][]>> polys, Dictionary<int, double[]> boxes, double tol)
        {
            // Minstens vijf tekens nodig.
            int m = src.AllChars.Length;
            // Five characters give at most four neighbour pairs, the minimum the list overload
            // needs.
            if (m < 5) return 0;

            var pitches = new List<double>(m);
            var adv = new List<double>(m);

            for (int j = 0; j + 1 < m; j++)
            {
                // Flag j+1 marks whitespace between characters j and j+1.
                if (src.SpaceBefore[j + 1]) continue; // witruimte ertussen: geen gewone letterafstand

                double x0 = src.AllX0[j], x1 = src.AllX0[j + 1];
                if (double.IsNaN(x0) || double.IsNaN(x1)) continue;

                double pitch = x1 - x0;
                if (pitch <= 0) continue;

                int gidL, gidR;
                if (!program.UnicodeToGlyphId.TryGetValue(src.AllChars[j],     out gidL) || gidL <= 0) continue;
                if (!program.UnicodeToGlyphId.TryGetValue(src.AllChars[j + 1], out gidR) || gidR <= 0) continue;

                double[] boxL = GlyphBox(data, fontIndex, gidL, polys, boxes, tol);
                double[] boxR = GlyphBox(data, fontIndex, gidR, polys, boxes, tol);
                if (boxL == null || boxR == null) continue;

                // The source pitch runs from left ink edge to left ink edge, so the candidate's is
                // the left glyph's advance plus the shift between the two left ink edges. Example:
                // advance 600, left x0 50 and right x0 30 give 580.
                double candPitch = TrueTypeGlyphOutlines.AdvanceWidth(data, fontIndex, gidL)
                                 + boxR[0] - boxL[0];
                if (candPitch <= 0) continue;

                pitches.Add(pitch);
                adv.Add(candPitch);
            }

            return PitchPenalty(pitches, adv);
        }

        // internal voor de tests.
        internal static double PitchPenalty(List<double> pitches, List<double> candidates)
        {
            // Each ratio turns a source pitch into candidate units. A uniform scale keeps the
            // ratios equal and costs nothing; only their spread is penalized.
            int m = pitches.Count;
            if (m < 4 || candidates.Count != m) return 0;

            // gemiddelde ratio tussen bron- en kandidaat-afstand
            double sr = 0, srr = 0;
            for (int j = 0; j < m; j++)
            {
                double r = pitches[j] / candidates[j];
                sr += r;
                srr += r * r;
            }
            double meanR = sr / m;
            if (!(meanR > 0)) return 0;

            // Population variance; rounding can make it slightly negative, hence the clamp.
            double var = srr / m - meanR * meanR;
            if (var < 0) var = 0;

            // Relatieve spreiding van de ratio's, met een kleine vrije marge.
            double slope = Math.Sqrt(var) / meanR - 0.06;
            // The coefficient of variation minus a margin of 0.06. Example: mean 0.01 and
            // deviation 0.0011 give 0.11 - 0.06 = 0.05 and a penalty of 0.04; from a coefficient
            // of 0.31 up, the cap of 0.2 applies.
            if (slope <= 0) return 0;
            double penalty = slope * 0.8;
            return penalty > MaxPitchPenalty ? MaxPitchPenalty : penalty;
        }

        // -1 = de woordbreedte wijkt meer af dan de tolerantie; 0 = niets te meten; anders een penalty.
        private static double WidthMismatchPenalty(byte[] data, int fontIndex, SourceModel src, int[] gids,
            Dictionary<int, List<double[][]>> polys, Dictionary<int, double[]> boxes, double tol)
        {
            // Measures from the first to the last chosen character the candidate can map. With
            // fewer than two such characters there is nothing to compare.
            if (src.WidthRatio <= 0) return 0;

            int first = -1, last = -1;
            for (int i = 0; i < gids.Length; i++)
                if (gids[i] >= 0) { if (first < 0) first = i; last = i; }
            if (first < 0 || first == last) return 0;

            // De advances van alle glyphs behalve de laatste, plus de inkt van de eerste tot en met
            // de laatste glyph.
            double advance = 0, maxH = 0;
            for (int i = first; i < last; i++)
            {
                // An unmapped character between first and last has no advance, so the width is not
                // measured.
                if (gids[i] < 0) return 0;
                advance += TrueTypeGlyphOutlines.AdvanceWidth(data, fontIndex, gids[i]);
            }

            double[] a = GlyphBox(data, fontIndex, gids[first], polys, boxes, tol);
            double[] b = GlyphBox(data, fontIndex, gids[last],  polys, boxes, tol);
            if (a == null || b == null) return 0;

            for (int i = first; i <= last; i++)
            {
                if (gids[i] < 0) continue;
                double[] bx = GlyphBox(data, fontIndex, gids[i], polys, boxes, tol);
                if (bx == null) continue;
                double h = bx[3] - bx[1];
                if (h > maxH) maxH = h;
            }

            if (maxH <= 0) return 0;

            // Eenheidloos, net als src.WidthRatio.
            double candWidth = advance + b[2] - a[0];
            // Example: advances 1200, a[0] 40 and b[2] 520 give 1680; with maxH 700 that is 2.4.
            // Against a source ratio of 2.0 the mismatch is 0.2 and the penalty 0.04; against 1.5
            // it is 0.6, above 0.35, so -1.
            if (candWidth <= 0) return 0;

            double mismatch = Math.Abs(candWidth / maxH - src.WidthRatio) / src.WidthRatio;
            if (mismatch > WidthRatioTolerance) return -1;

            return mismatch * MaxPitchPenalty;
        }

        // contour-box {x0,y0,x1,y1} of null
        private static double[] GlyphBox(byte[] data, int fontIndex, int gid,
            Dictionary<int, List<double[][]>> polys, Dictionary<int, double[]> boxes, double tol)
        {
            double[] box;
            // A null box is also cached, so a glyph with no usable outline is read only once.
            if (boxes.TryGetValue(gid, out box)) return box;
            EnsureGlyph(data, fontIndex, gid, polys, boxes, tol);
            return boxes[gid];
        }

        // Haalt de polylijnen en de bijbehorende contour-box voor een glyph op en bewaart ze.
        private static void EnsureGlyph(byte[] data, int fontIndex, int gid,
            Dictionary<int, List<double[][]>> polys, Dictionary<int, double[]> boxes, double tol)
        {
            // A key in polys means the glyph was already loaded, even when it holds null.
            if (polys.ContainsKey(gid)) return;

            GlyphOutline o = TrueTypeGlyphOutlines.GetOutline(data, fontIndex, gid);
            List<double[][]> c = o == null ? null
                : TrueTypeGlyphOutlines.ToPolylines(o, Matrix3x2.Identity, tol);
            // An empty polyline list is stored as null, like a missing outline.
            if (c != null && c.Count == 0) c = null;

            double[] box = null;
            if (c != null)
            {
                double x0 = double.MaxValue, y0 = double.MaxValue;
                double x1 = double.MinValue, y1 = double.MinValue;
                for (int i = 0; i < c.Count; i++)
                {
                    double[][] p = c[i];
                    for (int j = 0; j < p.Length; j++)
                    {
                        if (p[j][0] < x0) x0 = p[j][0];
                        if (p[j][0] > x1) x1 = p[j][0];
                        if (p[j][1] < y0) y0 = p[j][1];
                        if (p[j][1] > y1) y1 = p[j][1];
                    }
                }
                // Contours whose points span no area are dropped, so polys and boxes always agree
                // on null.
                if (x1 > x0 && y1 > y0) box = new[] { x0, y0, x1, y1 };
                else c = null;
            }

            // Both dictionaries always get an entry, which is why GlyphBox and CandidateRaster can
            // index them directly afterwards.
            polys[gid] = c;
            boxes[gid] = box;
        }

        // Kandidaat-rasters worden procesbreed bewaard onder font, glyph en rastergrootte.
        private static GrayBitmap CandidateRaster(FontCandidate candidate, string key, byte[] data, int gid, int size,
            Dictionary<int, List<double[][]>> polys, Dictionary<int, double[]> boxes, double tol)
        {
            // Font key, glyph id and raster size together identify the bitmap; the same glyph at
            // 16 and at the fine size are separate entries.
            string rasterKey = key + "|" + gid + "|" + size;
            GrayBitmap cached;
            if (RasterCache.TryGetValue(rasterKey, out cached)) return cached;

            EnsureGlyph(data, candidate.FontIndex, gid, polys, boxes, tol);

            List<double[][]> c = polys[gid];
            double[] box = boxes[gid];
            // Scaled on its own contour box into the same kind of cell as the source, so the
            // overlap compares shapes and not font sizes; always filled with the nonzero rule.
            GrayBitmap r = (c == null || box == null) ? null
                : Rasterize(c, box[0], box[1], box[2], box[3], false, size);

            if (r != null)
            {
                // At 4000 entries the whole cache is emptied before the new bitmap is added, so
                // its size stays near the cap.
                if (RasterCache.Count >= RasterCacheCapacity) RasterCache.Clear();
                RasterCache[rasterKey] = r;
            }
            return r;
        }

        private static string CandidateKey(FontCandidate c)
        {
            // Fonts with no path are keyed by family and style with a '*' prefix; the font index
            // separates faces in one file.
            string path = c.Path ?? ("*" + c.Family + "/" + c.Style);
            return path + "#" + c.FontIndex.ToString();
        }

        // Schaalt de box in een vierkante cel en centreert hem daarin.
        private static GrayBitmap Rasterize(List<double[][]> contours, double x0, double y0, double x1, double y1, bool evenOdd, int size)
        {
            // Returns null for empty contours or a box with zero, negative, NaN or infinite size.
            double bw = x1 - x0, bh = y1 - y0;
            if (!(bw > 0) || !(bh > 0) || contours == null || contours.Count == 0) return null;
            if (double.IsNaN(bw) || double.IsNaN(bh) || double.IsInfinity(bw) || double.IsInfinity(bh)) return null;

            double sc = size * HeightFill / bh;
            if (bw * sc > size * WidthFill) sc = size * WidthFill / bw;
            if (!(sc > 0) || double.IsInfinity(sc)) return null;

            var bmp = new GrayBitmap(size, size, 255);
            // cellW is the square in source units that maps to size pixels. Example: 10×10 at size
            // 16 gives 11.63, so the box is padded by 0.81 on each side in both directions, and
            // the y window ends at the top edge voy.
            double cellW = size / sc;
            double vox = x0 - (cellW - bw) / 2.0;
            double voy = y1 + (cellW - bh) / 2.0;
            PathRasterizer.FillContours(bmp, contours, evenOdd,
                new[] { vox, voy - cellW, vox + cellW, voy }, sc, 0);
            return bmp;
        }

        private static double Iou(GrayBitmap a, GrayBitmap b)
        {
            // Rasters of different sizes score 0 instead of being compared.
            if (a.Width != b.Width || a.Height != b.Height) return 0;

            byte[] pa = a.Pixels, pb = b.Pixels;
            int inter = 0, union = 0;
            for (int i = 0; i < pa.Length; i++)
            {
                bool ia = pa[i] < InkThreshold, ib = pb[i] < InkThreshold;
                if (ia && ib) inter++;
                if (ia || ib) union++;
            }
            // Example: 30 shared ink pixels in a union of 50 give 0.6; two blank rasters give 0.
            return union == 0 ? 0 : (double)inter / union;
        }

        /// <summary>
        /// Highest score first, with ties broken by lower index, so the same scores always pick the
        /// same candidates.
        /// </summary>
        private static List<int> TopIndices(double[] scores, int n)
        {
            var idx = new List<int>(scores.Length);
            for (int i = 0; i < scores.Length; i++) if (scores[i] >= 0) idx.Add(i);
            idx.Sort(delegate (int a, int b)
            {
                int c = scores[b].CompareTo(scores[a]);
                return c != 0 ? c : a.CompareTo(b);
            });
            if (idx.Count > n) idx.RemoveRange(n, idx.Count - n);
            return idx;
        }

        /// <summary>
        /// Highest score first.
        /// </summary>
        private static int CompareMatches(PdfFontMatch a, PdfFontMatch b)
        {
            int c = b.Score.CompareTo(a.Score);
            if (c != 0) return c;

            // Bij gelijke score gaan ingebedde fonts voor.
            c = (!a.IsEmbeddedFallback ? 1 : 0).CompareTo(!b.IsEmbeddedFallback ? 1 : 0);
            if (c != 0) return c;

            // Remaining ties are ordered by family, style and path with ordinal comparison, with
            // null read as empty, so equal scores still come out in a fixed order.
            c = string.CompareOrdinal(a.Family ?? "", b.Family ?? "");
            if (c != 0) return c;
            c = string.CompareOrdinal(a.Style ?? "", b.Style ?? "");
            if (c != 0) return c;
            return string.CompareOrdinal(a.Path ?? "", b.Path ?? "");
        }
    }
}
