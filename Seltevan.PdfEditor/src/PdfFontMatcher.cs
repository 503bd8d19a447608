using System;
using System.Collections.Generic;
using System.IO;
using Seltevan.PdfEditor.Engine;
using Seltevan.PdfEditor.Licensing;

namespace Seltevan.PdfEditor
{
    /// <summary>
    /// Finds installed fonts whose glyph outlines match an extracted PDF's text.
    /// </summary>
    public static class PdfFontMatcher
    {
        /// <summary>Identifies the font used to draw one extracted text run.</summary>
        public static IReadOnlyList<PdfFontMatch> Match(
            PdfVectorTextHit hit, PdfFontMatchOptions? o = null)
        {
            // License initialization is checked before argument validation, so an unlicensed call
            // fails even when hit is null.
            LicenseGuard.EnsureInitialized();
            if (hit == null) throw new ArgumentNullException(nameof(hit));
            // The prefix and suffix are joined around the hit text so the matcher compares the
            // full drawn run, not just the matched substring.
            string text = hit.MatchPrefix + hit.Text + hit.MatchSuffix;
            return FontMatcher.MatchItems(hit.Items, text, hit.LikelyBold, o);
        }

        /// <summary>
        /// Compares installed font shapes with the vector shapes inside a PDF region.
        /// </summary>
        public static IReadOnlyList<PdfFontMatch> Match(
            string inputPath, int pageNumber, PdfRect region, string text,
            bool? likelyBold = null, PdfFontMatchOptions? options = null)
        {
            // Every public overload checks the license first; MatchCore itself does not, so new
            // entry points must call this too.
            LicenseGuard.EnsureInitialized();
            if (inputPath == null) throw new ArgumentNullException(nameof(inputPath));
            // The whole file is read into memory and handed to the byte-array path, which does the
            // remaining null and range checks.
            return MatchCore(File.ReadAllBytes(inputPath), pageNumber, region, text,
                likelyBold, options);
        }

        /// <summary>Byte[] form of <see cref="Match(string,int,PdfRect,String,System.Nullable{Boolean},PdfFontMatchOptions)"/>.</summary>
        public static IReadOnlyList<PdfFontMatch> Match(
            byte[] data, int pageNumber, PdfRect region, string text,
            bool? likelyBold = null, PdfFontMatchOptions? options = null)
        {
            LicenseGuard.EnsureInitialized();
            return MatchCore(data, pageNumber, region, text, likelyBold, options);
        }

        /// <summary>
        /// Shared by the path and byte-array overloads; the page number here is 1-based, unlike the
        /// 0-based page numbers in replacement results.
        /// </summary>
        private static IReadOnlyList<PdfFontMatch> MatchCore(
            byte[] data, int pageNumber, PdfRect region, string text,
            bool? likelyBold, PdfFontMatchOptions? options)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (region == null) throw new ArgumentNullException(nameof(region));
            if (text == null) throw new ArgumentNullException(nameof(text));
            var doc = PdfDocument.Load(data);
            // The page limit is enforced against the whole document's page count, even though only
            // one page is examined.
            LicenseGuard.EnforcePageLimit(doc.PageCount);
            // Pages are 1-based; 0 or a value past the last page throws with the valid range in
            // the message.
            if (pageNumber < 1 || pageNumber > doc.PageCount)
                throw new ArgumentOutOfRangeException(nameof(pageNumber),
                    $"Page {pageNumber} is outside 1..{doc.PageCount}.");
            // Geometry ONLY (vector paths/contours): text and images are left out of the extraction.
            var items = ContentGeometry.Extract(doc, doc.Pages[pageNumber - 1],
                new ContentGeometryOptions
                {
                    IncludeText = false, IncludeImages = false, IncludePaths = true,
                    IncludeContours = true, SplitSubpaths = true
                });
            // The region is treated as X, Y plus positive Width and Height; a negative width or
            // height makes the box empty, so no paths are kept.
            double x0 = region.X, y0 = region.Y, x1 = region.X + region.Width,
                y1 = region.Y + region.Height;
            var kept = new List<ContentItem>();
            for (int i = 0; i < items.Count; i++)
            {
                ContentItem it = items[i];
                // Clip paths and unpainted paths draw nothing visible, so they cannot be glyph
                // shapes and are skipped.
                if (it.Kind != ContentItemKind.Path || it.IsClip || it.Paint == PathPaint.None) continue;
                // Bounds hold x0, y0, x1, y1; an item counts by its centre, e.g. bounds 10, 20,
                // 30, 40 give a centre of 20, 30.
                double cx = (it.Bounds[0] + it.Bounds[2]) * 0.5, cy = (it.Bounds[1] + it.Bounds[3]) * 0.5;
                // Edges are inclusive, so a centre lying exactly on the region border is kept; a
                // path straddling the border is kept only when its centre is inside.
                if (cx < x0 || cx > x1 || cy < y0 || cy > y1) continue;
                kept.Add(it);
            }
            // An empty kept list is still passed on to the matcher rather than treated as an error
            // here.
            return FontMatcher.MatchItems(kept, text, likelyBold, options);
        }
    }

    /// <summary>A scored match between a document font and an installed font face.</summary>
    public sealed class PdfFontMatch
    {
        public string Family { get; set; } = "";
        public string Style { get; set; } = "Regular";
        public string FullName { get; set; } = "";
        public bool IsBold { get; set; }
        public bool IsItalic { get; set; }
        public bool IsEmbeddedFallback { get; set; }
        public string? Path { get; set; }
        public int FontIndex { get; set; }
        public double Score { get; set; }
        public override string ToString() => $"{Family} {Style} ({Score:0.000})";
    }

    /// <summary>Tuning options for identifying the likely source font of a PDF text run.</summary>
    public sealed class PdfFontMatchOptions
    {
        /// <summary>Only compare installed fonts embedded in the PDF, including subset fonts.</summary>
        public bool EmbeddedOnly { get; set; }
        /// <summary>Largest number of font candidates compared; 0 = no limit.</summary>
        public int MaxCandidates { get; set; } = 400;
        /// <summary>Most extracted glyphs rendered per font; further ones are sampled evenly.</summary>
        public int MaxGlyphsCompared { get; set; } = 6;
        /// <summary>Glyph raster resolution, from 16 to 96 pixels.</summary>
        public int RasterSize { get; set; } = 48;
        /// <summary>Candidates returned, capped at 64.</summary>
        public int MaxResults { get; set; } = 10;
    }
}
