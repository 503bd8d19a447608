/*
 * Builds a new PDF from pages laid out with absolute coordinates, through a fluent API.
 * PdfBuilder.Create starts an empty builder. WithMetadata and AddPage hand callers
 * PdfMetadataBuilder and PdfPageBuilder objects that write straight into the internal models the
 * builder owns. Each page model collects an ordered list of PdfPageItem subclasses for text,
 * images, lines, rectangles and raw content. Build passes the whole builder to PdfBuilderEngine,
 * which reads these internal models to produce the bytes, and BuildToFile and BuildToStream only
 * wrap Build.
 */
using Seltevan.PdfEditor.Engine;
using Seltevan.PdfEditor.Licensing;

namespace Seltevan.PdfEditor
{
    public class PdfBuilder
    {
        /// <summary>
        /// Every PdfMetadataBuilder created by WithMetadata writes into this one instance, so
        /// repeated calls overwrite only the fields they set.
        /// </summary>
        internal PdfMetadataModel Metadata { get; } = new PdfMetadataModel();
        /// <summary>
        /// Pages are kept in the order AddPage was called, and the engine receives them in that
        /// order.
        /// </summary>
        internal List<PdfPageModel> PageModels { get; } = new List<PdfPageModel>();

        /// <summary>
        /// Private, so Create is the only way to obtain an instance.
        /// </summary>
        PdfBuilder()
        {
        }

        public static PdfBuilder Create()
        {
            return new PdfBuilder();
        }

        public PdfBuilder WithMetadata(Action<PdfMetadataBuilder> configure)
        {
            if (configure is null) throw new ArgumentNullException(nameof(configure));
            var mb = new PdfMetadataBuilder(Metadata);
            configure(mb);
            return this;
        }

        public PdfBuilder AddPage(Action<PdfPageBuilder> configure)
        {
            if (configure is null) throw new ArgumentNullException(nameof(configure));
            // A fresh model is made for each call and added only after configure returns, so a
            // callback that throws leaves no half-built page in the list.
            var pageModel = new PdfPageModel();
            var pb = new PdfPageBuilder(pageModel);
            configure(pb);
            PageModels.Add(pageModel);
            return this;
        }

        public byte[] Build()
        {
            // Initialisation is checked first, then an empty page list is rejected, then the page
            // count goes to the page-limit check, all before PdfBuilderEngine runs.
            LicenseGuard.EnsureInitialized();
            if (PageModels.Count == 0)
                throw new InvalidOperationException("At least one page must be added before building.");
            LicenseGuard.EnforcePageLimit(PageModels.Count);
            return PdfBuilderEngine.Build(this);
        }

        public void BuildToFile(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException(nameof(path));
            var pdf = Build();
            // Build finishes before the file is opened, so a failed build never creates or
            // truncates the target file.
            File.WriteAllBytes(path, pdf);
        }

        public void BuildToStream(Stream stream)
        {
            if (stream is null) throw new ArgumentNullException(nameof(stream));
            var pdf = Build();
            // Writes at the stream's current position; the stream is not flushed or closed.
            stream.Write(pdf, 0, pdf.Length);
        }

    }

    public class PdfMetadataBuilder
    {
        readonly PdfMetadataModel _model;

        /// <summary>
        /// Holds the owner's model instance, so each setter takes effect at once with no separate
        /// commit step.
        /// </summary>
        internal PdfMetadataBuilder(PdfMetadataModel model)
        {
            _model = model;
        }

        public PdfMetadataBuilder Title(string title)
        {
            _model.Title = title;
            return this;
        }

        public PdfMetadataBuilder Author(string author)
        {
            _model.Author = author;
            return this;
        }

        public PdfMetadataBuilder Subject(string subject)
        {
            _model.Subject = subject;
            return this;
        }

        public PdfMetadataBuilder Creator(string creator)
        {
            _model.Creator = creator;
            return this;
        }

        public PdfMetadataBuilder Keywords(string keywords)
        {
            _model.Keywords = keywords;
            return this;
        }
    }

    public class PdfPageBuilder
    {
        readonly PdfPageModel _model;

        internal PdfPageBuilder(PdfPageModel model)
        {
            _model = model;
        }

        public PdfPageBuilder Size(PdfPageSize size)
        {
            // Sizes are in PDF points at 72 per inch: Letter 612 × 792 is 8.5 × 11 in, and A4
            // 595.28 × 841.89 is 210 × 297 mm. Any other enum value falls back to Letter.
            switch (size)
            {
                case PdfPageSize.Letter:
                    _model.Width = 612; _model.Height = 792; break;
                case PdfPageSize.Legal:
                    _model.Width = 612; _model.Height = 1008; break;
                case PdfPageSize.A4:
                    _model.Width = 595.28; _model.Height = 841.89; break;
                case PdfPageSize.A3:
                    _model.Width = 841.89; _model.Height = 1190.55; break;
                case PdfPageSize.A5:
                    _model.Width = 419.53; _model.Height = 595.28; break;
                case PdfPageSize.Tabloid:
                    _model.Width = 792; _model.Height = 1224; break;
                default:
                    _model.Width = 612; _model.Height = 792; break;
            }
            return this;
        }

        public PdfPageBuilder Size(double widthPoints, double heightPoints)
        {
            // Zero and negative sizes are rejected, and because both checks run before assignment,
            // a throw leaves the previous size in place.
            if (widthPoints <= 0) throw new ArgumentOutOfRangeException(nameof(widthPoints));
            if (heightPoints <= 0) throw new ArgumentOutOfRangeException(nameof(heightPoints));
            _model.Width = widthPoints;
            _model.Height = heightPoints;
            return this;
        }

        public PdfPageBuilder AddText(string text, double x, double y, double fontSize = 12, Action<PdfTextOptions>? options = null)
        {
            if (text is null) throw new ArgumentNullException(nameof(text));
            // Without an options callback the item keeps its own defaults: Helvetica, black, not
            // bold, not italic.
            var item = new PdfTextItem { Text = text, X = x, Y = y, FontSize = fontSize };
            if (options is not null)
            {
                // A new PdfTextOptions starts at Helvetica and black, so a callback that only
                // calls Bold still yields black Helvetica text.
                var opts = new PdfTextOptions();
                options(opts);
                item.FontName = opts.FontNameValue;
                item.Red = opts.RedValue; item.Green = opts.GreenValue; item.Blue = opts.BlueValue;
                item.Bold = opts.BoldValue; item.Italic = opts.ItalicValue;
            }
            _model.Items.Add(item);
            return this;
        }

        public PdfPageBuilder AddImage(byte[] imageBytes, double x, double y, double width, double height)
        {
            if (imageBytes is null) throw new ArgumentNullException(nameof(imageBytes));
            if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
            if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
            var format = DetectImageFormat(imageBytes);
            _model.Items.Add(new PdfImageItem { ImageData = imageBytes, Format = format, X = x, Y = y, Width = width, Height = height });
            return this;
        }

        internal static PdfImageFormat DetectImageFormat(byte[] data)
        {
            // Compares the first eight bytes with the PNG file signature. Any other content,
            // including arrays shorter than eight bytes, is classed as JPEG with no further check.
            if (data.Length >= 8 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47 &&
                data[4] == 0x0D && data[5] == 0x0A && data[6] == 0x1A && data[7] == 0x0A)
                return PdfImageFormat.Png;

            return PdfImageFormat.Jpeg;
        }

        public PdfPageBuilder AddLine(double x1, double y1, double x2, double y2, double strokeWidth = 1, double red = 0, double green = 0, double blue = 0)
        {
            // Coordinates, stroke width and colour components are stored exactly as given; nothing
            // here clamps them.
            _model.Items.Add(new PdfLineItem { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, StrokeWidth = strokeWidth, Red = red, Green = green, Blue = blue });
            return this;
        }

        public PdfPageBuilder AddQrCode(string content, double x, double y, double sizePoints = 72, Action<QrAppearance>? configure = null)
        {
            if (content is null) throw new ArgumentNullException(nameof(content));
            // The configure callback runs after SizePoints is set, so it can override the size
            // passed as an argument.
            var appearance = new QrAppearance { SizePoints = sizePoints };
            configure?.Invoke(appearance);

            // The artwork is rendered right away at (x, y) in RGB into a string and stored as a
            // raw content item, so changing the appearance object later has no effect on the page.
            var artwork = BarcodeArtwork.Create(content, appearance, appearance.Caption, new List<string>(), "AddQrCode");
            var sb = new System.Text.StringBuilder();
            artwork.Render(sb, x, y, StampColorSpace.Rgb);
            return AddRawContent(sb.ToString());
        }

        /// <summary>
        /// Appends the given content text to the page unchanged; AddQrCode uses it to store its
        /// rendered output.
        /// </summary>
        internal PdfPageBuilder AddRawContent(string content)
        {
            _model.Items.Add(new PdfRawContentItem { Content = content });
            return this;
        }

        public PdfPageBuilder AddRectangle(double x, double y, double width, double height,
            bool fill = false, double strokeWidth = 1,
            double strokeRed = 0, double strokeGreen = 0, double strokeBlue = 0,
            double fillRed = 0.9, double fillGreen = 0.9, double fillBlue = 0.9)
        {
            // The fill colour defaults to a light grey of 0.9 per component, and the stroke
            // defaults to black at width 1.
            _model.Items.Add(new PdfRectangleItem
            {
                X = x, Y = y, Width = width, Height = height,
                Fill = fill, StrokeWidth = strokeWidth,
                StrokeRed = strokeRed, StrokeGreen = strokeGreen, StrokeBlue = strokeBlue,
                FillRed = fillRed, FillGreen = fillGreen, FillBlue = fillBlue
            });
            return this;
        }
    }

    public class PdfTextOptions
    {
        internal string FontNameValue { get; private set; } = "Helvetica";
        internal double RedValue { get; private set; }
        internal double GreenValue { get; private set; }
        internal double BlueValue { get; private set; }
        internal bool BoldValue { get; private set; }
        internal bool ItalicValue { get; private set; }

        public PdfTextOptions Font(string fontName)
        {
            // A null font name resets to Helvetica instead of being stored.
            FontNameValue = fontName ?? "Helvetica";
            return this;
        }

        public PdfTextOptions Color(double red, double green, double blue)
        {
            // Each component is clamped to 0..1, so Color(1.5, -0.2, 0.4) stores 1, 0 and 0.4.
            RedValue = Clamp01(red);
            GreenValue = Clamp01(green);
            BlueValue = Clamp01(blue);
            return this;
        }

        public PdfTextOptions Bold(bool bold = true)
        {
            BoldValue = bold;
            return this;
        }

        public PdfTextOptions Italic(bool italic = true)
        {
            ItalicValue = italic;
            return this;
        }

        static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);
    }

    internal class PdfMetadataModel
    {
        public string? Title { get; set; }
        public string? Author { get; set; }
        public string? Subject { get; set; }
        public string? Creator { get; set; }
        public string? Keywords { get; set; }
    }

    internal class PdfPageModel
    {
        /// <summary>
        /// A page whose Size is never called stays at US Letter, 612 × 792 points.
        /// </summary>
        public double Width { get; set; } = 612;
        public double Height { get; set; } = 792;
        public List<PdfPageItem> Items { get; } = new List<PdfPageItem>();
    }

    internal abstract class PdfPageItem
    {
    }

    internal class PdfTextItem : PdfPageItem
    {
        public string Text { get; set; } = string.Empty;
        public double X { get; set; }
        public double Y { get; set; }
        public double FontSize { get; set; } = 12;
        public string FontName { get; set; } = "Helvetica";
        public double Red { get; set; }
        public double Green { get; set; }
        public double Blue { get; set; }
        public bool Bold { get; set; }
        public bool Italic { get; set; }
    }

    internal class PdfImageItem : PdfPageItem
    {
        /// <summary>
        /// Starts empty; AddImage always replaces it with the caller's bytes.
        /// </summary>
        public byte[] ImageData { get; set; } = System.Array.Empty<byte>();
        public PdfImageFormat Format { get; set; }
        /// <summary>
        /// An alias whose getter and setter both go straight to ImageData.
        /// </summary>
        [System.Obsolete("Use ImageData and Format instead")]
        public byte[] JpegData { get => ImageData; set => ImageData = value; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    internal class PdfRawContentItem : PdfPageItem
    {
        public string Content { get; set; } = string.Empty;
    }

    internal class PdfLineItem : PdfPageItem
    {
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }
        public double StrokeWidth { get; set; } = 1;
        public double Red { get; set; }
        public double Green { get; set; }
        public double Blue { get; set; }
    }

    internal class PdfRectangleItem : PdfPageItem
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public bool Fill { get; set; }
        public double StrokeWidth { get; set; } = 1;
        public double StrokeRed { get; set; }
        public double StrokeGreen { get; set; }
        public double StrokeBlue { get; set; }
        /// <summary>
        /// These defaults match the fill parameters of AddRectangle.
        /// </summary>
        public double FillRed { get; set; } = 0.9;
        public double FillGreen { get; set; } = 0.9;
        public double FillBlue { get; set; } = 0.9;
    }
}
