/*
 * Builds a flowing multi-page document from content given in reading order instead of coordinates.
 * The builder records the page size, four margins, optional header and footer models, and an
 * ordered list of LayoutContentItem objects such as paragraphs, spacing, rules, images, QR codes,
 * tables and page breaks. Build hands the whole builder to PdfLayoutEngine.Layout, which returns a
 * page builder. That builder's PageModels count goes through the page-limit check before its own
 * Build produces the bytes. PdfHeaderFooterBuilder fills a header or footer model in the same way
 * PdfPageBuilder fills a page.
 */
using Seltevan.PdfEditor.Engine;
using Seltevan.PdfEditor.Licensing;

namespace Seltevan.PdfEditor
{
    // ------------------------------------------------------------------
    // PdfDocumentBuilder
    // ------------------------------------------------------------------

    public class PdfDocumentBuilder
    {
        /// <summary>
        /// Filled through the same PdfMetadataBuilder type that PdfBuilder uses, so metadata calls
        /// add up.
        /// </summary>
        internal PdfMetadataModel DocMetadata { get; } = new PdfMetadataModel();
        /// <summary>
        /// Page size and margins are in points, and the defaults give US Letter with one-inch (72
        /// point) margins.
        /// </summary>
        internal double PageWidth { get; private set; } = 612;
        internal double PageHeight { get; private set; } = 792;
        internal double MarginTop { get; private set; } = 72;
        internal double MarginRight { get; private set; } = 72;
        internal double MarginBottom { get; private set; } = 72;
        internal double MarginLeft { get; private set; } = 72;
        /// <summary>
        /// Stays null until Header or Footer is called.
        /// </summary>
        internal LayoutHeaderFooterModel? HeaderModel { get; private set; }
        internal LayoutHeaderFooterModel? FooterModel { get; private set; }
        /// <summary>
        /// Items are handed to the layout engine in insertion order.
        /// </summary>
        internal List<LayoutContentItem> ContentItems { get; } = new List<LayoutContentItem>();

        PdfDocumentBuilder() { }

        public static PdfDocumentBuilder Create() => new PdfDocumentBuilder();

        public PdfDocumentBuilder WithMetadata(Action<PdfMetadataBuilder> configure)
        {
            if (configure is null) throw new ArgumentNullException(nameof(configure));
            var mb = new PdfMetadataBuilder(DocMetadata);
            configure(mb);
            return this;
        }

        public PdfDocumentBuilder PageSize(PdfPageSize size)
        {
            // Uses the size table in GetPageDimensions, whose values match PdfPageBuilder.Size.
            GetPageDimensions(size, out double w, out double h);
            PageWidth = w;
            PageHeight = h;
            return this;
        }

        public PdfDocumentBuilder PageSize(double width, double height)
        {
            if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
            if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
            PageWidth = width;
            PageHeight = height;
            return this;
        }

        public PdfDocumentBuilder Margins(double top, double right, double bottom, double left)
        {
            // Zero is allowed and negatives are rejected. All four checks run before any
            // assignment, so a throw leaves every margin unchanged.
            if (top < 0) throw new ArgumentOutOfRangeException(nameof(top));
            if (right < 0) throw new ArgumentOutOfRangeException(nameof(right));
            if (bottom < 0) throw new ArgumentOutOfRangeException(nameof(bottom));
            if (left < 0) throw new ArgumentOutOfRangeException(nameof(left));
            MarginTop = top;
            MarginRight = right;
            MarginBottom = bottom;
            MarginLeft = left;
            return this;
        }

        public PdfDocumentBuilder Margins(double all)
        {
            if (all < 0) throw new ArgumentOutOfRangeException(nameof(all));
            // The chained assignment sets all four sides to the same value.
            MarginTop = MarginRight = MarginBottom = MarginLeft = all;
            return this;
        }

        public PdfDocumentBuilder Header(Action<PdfHeaderFooterBuilder> configure)
        {
            if (configure is null) throw new ArgumentNullException(nameof(configure));
            // Each call builds a new model and replaces any earlier header, so calling Header
            // twice keeps only the second configuration.
            var model = new LayoutHeaderFooterModel();
            var hb = new PdfHeaderFooterBuilder(model);
            configure(hb);
            HeaderModel = model;
            return this;
        }

        public PdfDocumentBuilder Footer(Action<PdfHeaderFooterBuilder> configure)
        {
            if (configure is null) throw new ArgumentNullException(nameof(configure));
            var model = new LayoutHeaderFooterModel();
            var hb = new PdfHeaderFooterBuilder(model);
            configure(hb);
            FooterModel = model;
            return this;
        }

        /// <summary>
        /// Adds a paragraph of text.
        /// </summary>
        public PdfDocumentBuilder AddParagraph(string text, double fontSize = 12, Action<PdfTextOptions>? options = null)
        {
            if (text is null) throw new ArgumentNullException(nameof(text));
            // Without options, the style fields keep LayoutParagraphItem's own defaults. With
            // options, every style field is copied, including the Helvetica and black that
            // PdfTextOptions starts with.
            var item = new LayoutParagraphItem { Text = text, FontSize = fontSize };
            if (options is not null)
            {
                var opts = new PdfTextOptions();
                options(opts);
                item.FontName = opts.FontNameValue;
                item.Red = opts.RedValue;
                item.Green = opts.GreenValue;
                item.Blue = opts.BlueValue;
                item.Bold = opts.BoldValue;
                item.Italic = opts.ItalicValue;
            }
            ContentItems.Add(item);
            return this;
        }

        /// <summary>Adds vertical spacing between content items.</summary>
        public PdfDocumentBuilder AddSpacing(double points)
        {
            // Zero spacing is accepted; only negative values throw.
            if (points < 0) throw new ArgumentOutOfRangeException(nameof(points));
            ContentItems.Add(new LayoutSpacingItem { Points = points });
            return this;
        }

        /// <summary>Adds a horizontal rule in the content flow.</summary>
        public PdfDocumentBuilder AddHorizontalRule(double thickness = 1.0, double red = 0, double green = 0, double blue = 0)
        {
            // Thickness must be strictly positive, and colour components are clamped to 0..1, so
            // red 2 becomes 1.
            if (thickness <= 0) throw new ArgumentOutOfRangeException(nameof(thickness));
            ContentItems.Add(new LayoutHorizontalRuleItem
            {
                Thickness = thickness,
                Red = Clamp01(red),
                Green = Clamp01(green),
                Blue = Clamp01(blue)
            });
            return this;
        }

        public PdfDocumentBuilder AddImage(byte[] imageBytes, double width, double height)
        {
            if (imageBytes is null) throw new ArgumentNullException(nameof(imageBytes));
            if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
            if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
            // Only the bytes and the requested size are recorded; no format detection happens
            // here.
            ContentItems.Add(new LayoutImageItem { ImageData = imageBytes, Width = width, Height = height });
            return this;
        }

        public PdfDocumentBuilder AddQrCode(string content, double sizePoints = 72, PdfHorizontalAlignment alignment = PdfHorizontalAlignment.Left, Action<QrAppearance>? configure = null)
        {
            if (content is null) throw new ArgumentNullException(nameof(content));
            // The configure callback runs after SizePoints is set and can override it; the artwork
            // is then built at once, when the item is added.
            var appearance = new QrAppearance { SizePoints = sizePoints };
            configure?.Invoke(appearance);

            var artwork = BarcodeArtwork.Create(content, appearance, appearance.Caption, new List<string>(), "AddQrCode");
            ContentItems.Add(new LayoutQrItem { Artwork = artwork, Alignment = alignment });
            return this;
        }

        public PdfDocumentBuilder AddTable(Action<PdfTableBuilder> configure)
        {
            if (configure is null) throw new ArgumentNullException(nameof(configure));
            // The table model is filled by the callback before it is wrapped in an item, so an
            // exception in configure adds nothing to the content list.
            var model = new LayoutTableModel();
            var tb = new PdfTableBuilder(model);
            configure(tb);
            ContentItems.Add(new LayoutTableItem { Table = model });
            return this;
        }

        /// <summary>Forces a page break.</summary>
        public PdfDocumentBuilder AddPageBreak()
        {
            // Carries no data; its place in ContentItems marks where the break falls.
            ContentItems.Add(new LayoutPageBreakItem());
            return this;
        }

        public byte[] Build()
        {
            LicenseGuard.EnsureInitialized();
            // Layout runs before the page-limit check because the page count is known only after
            // content has flowed onto pages.
            var builder = PdfLayoutEngine.Layout(this);
            LicenseGuard.EnforcePageLimit(builder.PageModels.Count);
            return builder.Build();
        }

        public void BuildToFile(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException(nameof(path));
            var pdf = Build();
            // Build finishes before the file is written, so a failure does not touch the target
            // path.
            File.WriteAllBytes(path, pdf);
        }

        public void BuildToStream(Stream stream)
        {
            if (stream is null) throw new ArgumentNullException(nameof(stream));
            var pdf = Build();
            stream.Write(pdf, 0, pdf.Length);
        }

        /// <summary>
        /// Values are in points, and an unrecognised enum value yields Letter.
        /// </summary>
        internal static void GetPageDimensions(PdfPageSize size, out double width, out double height)
        {
            switch (size)
            {
                case PdfPageSize.Letter: width = 612; height = 792; break;
                case PdfPageSize.Legal: width = 612; height = 1008; break;
                case PdfPageSize.A4: width = 595.28; height = 841.89; break;
                case PdfPageSize.A3: width = 841.89; height = 1190.55; break;
                case PdfPageSize.A5: width = 419.53; height = 595.28; break;
                case PdfPageSize.Tabloid: width = 792; height = 1224; break;
                default: width = 612; height = 792; break;
            }
        }

        /// <summary>
        /// Values below 0 become 0 and values above 1 become 1, so -0.5 gives 0.
        /// </summary>
        static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);
    }

    // ------------------------------------------------------------------
    // PdfHeaderFooterBuilder
    // ------------------------------------------------------------------

    public class PdfHeaderFooterBuilder
    {
        /// <summary>
        /// The same model instance that the owning Header or Footer call assigns once configure
        /// returns.
        /// </summary>
        readonly LayoutHeaderFooterModel _model;

        internal PdfHeaderFooterBuilder(LayoutHeaderFooterModel model)
        {
            _model = model;
        }

        public PdfHeaderFooterBuilder AddText(string text, PdfHorizontalAlignment alignment = PdfHorizontalAlignment.Left, double fontSize = 10, Action<PdfTextOptions>? options = null)
        {
            if (text is null) throw new ArgumentNullException(nameof(text));
            // Header and footer text defaults to size 10 and left alignment, while page numbers
            // default to centre.
            var item = new LayoutHFTextItem { Text = text, Alignment = alignment, FontSize = fontSize };
            if (options is not null)
            {
                var opts = new PdfTextOptions();
                options(opts);
                item.FontName = opts.FontNameValue;
                item.Red = opts.RedValue;
                item.Green = opts.GreenValue;
                item.Blue = opts.BlueValue;
                item.Bold = opts.BoldValue;
                item.Italic = opts.ItalicValue;
            }
            _model.Items.Add(item);
            return this;
        }

        /// <summary>Adds a page-number item; tokens {page} and {pages} are substituted at layout time.</summary>
        public PdfHeaderFooterBuilder AddPageNumber(string format = "Page {page} of {pages}", PdfHorizontalAlignment alignment = PdfHorizontalAlignment.Center, double fontSize = 10, Action<PdfTextOptions>? options = null)
        {
            if (format is null) throw new ArgumentNullException(nameof(format));
            // Only a null format is rejected; an empty string is accepted.
            var item = new LayoutHFPageNumberItem { Format = format, Alignment = alignment, FontSize = fontSize };
            if (options is not null)
            {
                var opts = new PdfTextOptions();
                options(opts);
                item.FontName = opts.FontNameValue;
                item.Red = opts.RedValue;
                item.Green = opts.GreenValue;
                item.Blue = opts.BlueValue;
                item.Bold = opts.BoldValue;
                item.Italic = opts.ItalicValue;
            }
            _model.Items.Add(item);
            return this;
        }

        public PdfHeaderFooterBuilder AddLine(double thickness = 0.5, double red = 0, double green = 0, double blue = 0)
        {
            // Colours are clamped as in AddHorizontalRule, but thickness is stored as given with
            // no range check.
            _model.Items.Add(new LayoutHFLineItem
            {
                Thickness = thickness,
                Red = Clamp01(red),
                Green = Clamp01(green),
                Blue = Clamp01(blue)
            });
            return this;
        }

        /// <summary>
        /// Same clamp as PdfTextOptions uses, so Clamp01(1.2) gives 1.
        /// </summary>
        static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);
    }
}
