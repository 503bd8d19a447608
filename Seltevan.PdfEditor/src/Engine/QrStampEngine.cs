/*
 * Stamps QR codes into PDF pages by rewriting each affected page's content stream. Prepare runs
 * first and builds the per-call RunContext: the loaded, decrypted document and its bytes, the
 * token values, the warnings, the output colour space and any encryption to restore. Each entry
 * point then walks the pages, expands tokens in the payload and caption with Expand, renders the
 * artwork into operator text, and turns the rewrapped stream into a StreamModification. Finish
 * consumes those modifications, and the warnings and unknown tokens gathered along the way are
 * copied into the result just before it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// Burns QR codes straight into a file's page content: decrypt, write an incremental update with one
/// re-wrapped content stream per changed page, and re-encrypt with the restored standard-security
/// params. Two modes: stamp at a fixed margin-anchored position, or overwrite "{{QR:Name}}"
/// placeholders the caller typed into the page text.
/// </summary>
internal static class QrStampEngine
{
    // Both entry points: decrypt → validate → for each target page either (stamp) append a wrapped
    // overlay, or (placeholders) remove the placeholder text runs and append the codes in their place →
    // write the incremental update → re-encrypt with the restored params. When no page changes, no
    // incremental update is written.

    public static byte[] ApplyPositioned(
        byte[] data, QrStampOptions options, string? inputPath, CancellationToken ct, out QrStampResult result)
    {
        // The file name comes from options.FileName, then the input path's file name, then an
        // empty string, so {FileName} expands to "" when neither is given.
        var ctx = Prepare(data, options.Password, options.OutputOwnerPassword, options.AllowSignedInput,
            options.FileName ?? (inputPath is null ? "" : Path.GetFileName(inputPath)), options.Date,
            options.DateFormat, options.Values);
        var doc = ctx.Doc;
        // The hash covers the bytes as received, before any decryption.
        result = new QrStampResult { InputSha256 = ctx.InputSha256 };

        // Bates numbers must be in the context before the first Expand call, because Expand reads
        // them per page; using {Bates} without Bates options is rejected here instead of falling
        // through to the value lookup.
        if (options.Bates is not null)
            ctx.BatesNumbers = BatesStampEngine.ComputeNumbers(doc, options.Bates);
        else if (options.Content.IndexOf("{Bates}", StringComparison.OrdinalIgnoreCase) >= 0
                 || (options.Caption ?? "").IndexOf("{Bates}", StringComparison.OrdinalIgnoreCase) >= 0)
            throw new ArgumentException(
                "{Bates} is used but QrStampOptions.Bates is not set — supply the Bates numbering options it should follow.");

        if (string.IsNullOrEmpty(options.Content))
            throw new ArgumentException("QrStampOptions.Content is empty.");

        // An explicit PageRange overrides the page selection.
        var targets = TargetPages(doc.PageCount, options.Pages, options.PageRange);
        var mods = new List<StreamModification>();
        foreach (var page in doc.Pages)
        {
            ct.ThrowIfCancellationRequested();
            if (!targets.Contains(page.PageNumber)) continue;

            var where = $"Page {page.PageNumber}";
            // Expansion runs per page because {Page}, {Bates} and similar tokens differ from page
            // to page.
            var content = Expand(options.Content, ctx, page.PageNumber, doc.PageCount);
            var caption = options.Caption is null ? null : Expand(options.Caption, ctx, page.PageNumber, doc.PageCount);
            var art = BarcodeArtwork.Create(content, options, caption, ctx.Warnings, where);

            var geo = StampGeometry.For(doc, page);
            var (x, y) = Place(options, geo, art.Width, art.Height);
            // The 0.5-unit tolerance keeps rounding from raising the warning; a code that
            // overflows is still drawn.
            if (x < -0.5 || y < -0.5 || x + art.Width > geo.VisualWidth + 0.5 || y + art.Height > geo.VisualHeight + 0.5)
                ctx.Warnings.Add($"{where}: the code extends past the visible page edge; reduce the size or margin.");

            var sb = new StringBuilder();
            // The cm operator comes first so that the artwork can be placed in visual coordinates,
            // with the origin at the bottom-left of the page as displayed, whatever the page
            // rotation.
            sb.Append(geo.VisualToContentCm());
            art.Render(sb, x, y, ctx.ColorSpace);
            var modified = WrapAndAppend(doc, page, null, sb.ToString(), ctx.Warnings);
            // Null means the content stream could not be read; the page is left out of the counts
            // and the code details.
            if (modified is null) continue;
            mods.Add(PageModification(page, modified));
            // This mode draws one code per page, so both counters rise together.
            result.PagesStamped++;
            result.CodesDrawn++;
            result.Codes.Add(Detail(page.PageNumber, art, x, y, null));
        }

        // UnknownTokens is a case-insensitive set, so a token repeated across pages is reported
        // once.
        if (ctx.UnknownTokens.Count > 0)
            ctx.Warnings.Add("Unknown token(s) left as typed: {" + string.Join("}, {", ctx.UnknownTokens) + "}.");
        result.Warnings.AddRange(ctx.Warnings);
        return Finish(ctx, mods);
    }

    public static byte[] ApplyPlaceholders(
        byte[] data, QrPlaceholderOptions options, string? inputPath, CancellationToken ct, out QrStampResult result)
    {
        var ctx = Prepare(data, options.Password, options.OutputOwnerPassword, options.AllowSignedInput,
            options.FileName ?? (inputPath is null ? "" : Path.GetFileName(inputPath)), options.Date,
            options.DateFormat, options.Values);
        var doc = ctx.Doc;
        result = new QrStampResult { InputSha256 = ctx.InputSha256 };

        // Unlike TargetPages, no bounds check is applied: numbers outside the document simply
        // match no page, and a null range means every page.
        HashSet<int>? pageSet = options.PageRange is not null ? new HashSet<int>(options.PageRange) : null;
        var mods = new List<StreamModification>();
        foreach (var page in doc.Pages)
        {
            ct.ThrowIfCancellationRequested();
            if (pageSet is not null && !pageSet.Contains(page.PageNumber)) continue;

            byte[] original;
            Dictionary<string, FontInfo> fonts;
            List<ContentOperator> ops;
            List<FoundPlaceholder> found;
            try
            {
                original = doc.GetPageContentStreamData(page);
            }
            catch (NotSupportedException ex)
            {
                ctx.Warnings.Add($"Page {page.PageNumber}: content stream could not be read ({ex.Message}); skipped.");
                continue;
            }
            // Pages with empty content cannot hold placeholder text and are skipped without a
            // warning.
            if (original.Length == 0) continue;

            fonts = FontDecoder.LoadPageFonts(doc, page);
            ops = ContentStreamParser.Parse(original);
            // The same ops list is rebuilt into the new page content later, so the removals made
            // here are what take the placeholder text off the page.
            found = PlaceholderLocator.FindAndRemove(ops, fonts);
            if (found.Count == 0) continue;

            // Visual-space bounds of each placeholder run (content space may be rotated).
            var geo = StampGeometry.For(doc, page);
            // One builder per page: a single cm, followed by every code drawn for this page's
            // placeholders.
            var sb = new StringBuilder();
            sb.Append(geo.VisualToContentCm());
            var drawn = 0;
            foreach (var f in found)
            {
                // The doubled braces in the interpolated string yield the literal "{{QR:Name}}"
                // text.
                var where = $"Page {page.PageNumber}, placeholder {{{{QR:{f.Name}}}}}";
                var payload = ResolvePlaceholder(f.Name, options, ctx, page.PageNumber, doc.PageCount, where);
                var caption = options.Caption is null ? null
                    : Expand(options.Caption, ctx, page.PageNumber, doc.PageCount);
                var art = BarcodeArtwork.Create(payload, options, caption, ctx.Warnings, where);
                double x = double.MaxValue, y = double.MaxValue, yTop = double.MinValue;
                // All four corners are mapped because rotation can swap or flip the axes; the
                // minimum x and maximum y over them give the left and top of the run as displayed.
                foreach (var (cx, cy) in new[] { (f.MinX, f.MinY), (f.MaxX, f.MinY), (f.MaxX, f.MaxY), (f.MinX, f.MaxY) })
                {
                    var (vx, vy) = geo.ContentToVisual(cx, cy);
                    x = Math.Min(x, vx);
                    yTop = Math.Max(yTop, vy);
                }
                // Top edge at the top of the text, anchored at its left end.
                y = yTop - art.Height;
                art.Render(sb, x, y, ctx.ColorSpace);
                drawn++;
                result.Codes.Add(Detail(page.PageNumber, art, x, y, f.Name));
            }

            // The rebuilt bytes are the original stream minus the removed placeholder runs, and
            // they are passed on so that WrapAndAppend does not read the stream again.
            var rebuilt = TextReplacer.RebuildContentStream(ops, original);
            var modified = WrapAndAppend(doc, page, rebuilt, sb.ToString(), ctx.Warnings);
            if (modified is null) continue;
            mods.Add(PageModification(page, modified));
            result.PagesStamped++;
            result.CodesDrawn += drawn;
        }

        // This warning also appears when pages with placeholders were skipped because their
        // streams could not be read.
        if (result.CodesDrawn == 0)
            ctx.Warnings.Add("No {{QR:Name}} placeholders were found in the page text (placeholders inside "
                             + "form XObjects or in outlined text are not detected).");
        if (ctx.UnknownTokens.Count > 0)
            ctx.Warnings.Add("Unknown token(s) left as typed: {" + string.Join("}, {", ctx.UnknownTokens) + "}.");
        result.Warnings.AddRange(ctx.Warnings);
        return Finish(ctx, mods);
    }

    // Per-code content for a placeholder: the Values entry whose key matches the placeholder name
    // ("{{QR:Name}}" → "Name") case-insensitively, else the name itself as a fallback payload. With
    // RequireValues, a name without a value is an error rather than a fallback.
    private static string ResolvePlaceholder(
        string name, QrPlaceholderOptions options, RunContext ctx, int page, int pageCount, string where)
    {
        if (options.Values is not null)
        {
            // The first key that matches case-insensitively wins, and the value itself is
            // expanded, so it may contain tokens such as {Page}.
            foreach (var kv in options.Values)
                if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase))
                    return Expand(kv.Value ?? "", ctx, page, pageCount);
        }
        if (options.RequireValues)
        {
            var available = options.Values is null || options.Values.Count == 0
                ? "(none supplied)" : string.Join(", ", options.Values.Keys);
            throw new ArgumentException($"{where}: no value named \"{name}\". Available values: {available}.");
        }
        // Without a value, the placeholder name is used as the payload; Expand leaves it as it is
        // unless it contains '{'.
        return Expand(name, ctx, page, pageCount);
    }

    // ---- Setup (signature guards + encryption restore state) ----

    private static RunContext Prepare(byte[] data, string? password, string? ownerPassword, bool allowSigned,
        string fileName, DateTime? date, string? dateFormat, IDictionary<string, string>? values)
    {
        // DateTime.Now is read once per run, so every page of one call gets the same date.
        var ctx = new RunContext { InputSha256 = Sha256Hex(data), FileName = fileName ?? "",
            Date = date ?? DateTime.Now, DateFormat = string.IsNullOrEmpty(dateFormat) ? "yyyy-MM-dd" : dateFormat,
            Values = values };

        // The first load uses no password, only to detect whether the file is encrypted.
        var doc = PdfDocument.Load(data);
        var working = data;
        if (doc.IsEncrypted)
        {
            if (password is null)
                throw new NotSupportedException("The PDF is password protected. Supply the password (Password option) to stamp it; the output is re-encrypted with the same password and permissions.");

            var encryptInfo = PdfDecryptor.GetInfo(doc);
            // This load only checks the password and the signatures; the working bytes come from
            // PdfSecurity.Decrypt below.
            var decryptedDoc = PdfDocument.Load(data, password);
            if (decryptedDoc.IsEncrypted)
                throw new InvalidOperationException("Failed to decrypt PDF. Incorrect password.");
            // A file that opens with an empty user password keeps an empty user password on restore;
            // otherwise the supplied password becomes the user password of the output.
            bool userEmptyOnInput = !PdfDocument.Load(data, "").IsEncrypted;
            bool signedAndEncrypted = BatesStampEngine.IsSigned(decryptedDoc);
            working = PdfSecurity.Decrypt(data, password);
            // The document is reloaded from the decrypted bytes, so page edits and the incremental
            // update are built on plaintext objects.
            doc = PdfDocument.Load(working);
            ctx.Encryption = new EncryptionToRestore
            {
                UserPassword = userEmptyOnInput ? "" : password,
                OwnerPassword = ownerPassword ?? password,
                Permissions = encryptInfo.PermissionFlags,
            };
            // The warning states that revisions below 6 are replaced by AES-256 on output, while
            // the permission flags are carried over unchanged.
            if (encryptInfo.Revision < 6)
                ctx.Warnings.Add($"The output is re-encrypted with AES-256 (the input used encryption revision {encryptInfo.Revision}); " +
                                 "open password and permissions are unchanged.");
            if (ownerPassword is null && userEmptyOnInput)
                ctx.Warnings.Add("The supplied password is kept as the owner password of the output.");
            if (signedAndEncrypted)
            {
                if (!allowSigned)
                    throw new NotSupportedException("Input PDF carries digital signatures. Stamping will invalidate them. Set AllowSignedInput = true to proceed anyway.");
                ctx.Warnings.Add("Input PDF was signed and encrypted; re-encrypting rewrites the file, so the signatures are no longer valid.");
            }
        }
        else if (BatesStampEngine.IsSigned(doc))
        {
            if (!allowSigned)
                throw new NotSupportedException("Input PDF carries digital signatures. Stamping will invalidate them. Set AllowSignedInput = true to proceed anyway, or stamp before signing.");
            ctx.Warnings.Add("Input PDF was signed; viewers will report it as modified after signing. Stamp before signing where possible.");
        }

        // The page limit is checked against the readable (decrypted) document.
        Licensing.LicenseGuard.EnforcePageLimit(doc.PageCount);

        ctx.Doc = doc;
        ctx.WorkingBytes = working;
        // The colour space is chosen once per document and used for every code.
        ctx.ColorSpace = ColorSpaceFor(doc);
        return ctx;
    }

    // No changed pages → the working bytes go back without an incremental tail; otherwise an incremental
    // update is written with one re-wrapped content stream per processed page. Re-encryption comes last.
    private static byte[] Finish(RunContext ctx, List<StreamModification> mods)
    {
        // With no changes, unencrypted input comes back as the same array that was passed in,
        // while encrypted input is re-encrypted below anyway, so its bytes are rewritten.
        var updated = mods.Count == 0
            ? ctx.WorkingBytes
            : PdfRewriter.WriteIncrementalWithObjectMods(ctx.Doc, mods, new List<ObjectModification>());
        if (ctx.Encryption is not null)
            updated = PdfEncryptor.Encrypt(updated, ctx.Encryption.UserPassword,
                ctx.Encryption.OwnerPassword, ctx.Encryption.Permissions);
        return updated;
    }

    // The existing content is wrapped in a q…Q pair and the overlay goes after it, so the page's own
    // graphics state does not carry over into the overlay. rebuiltContent replaces the page content
    // (placeholder runs removed) and is wrapped as well.
    private static byte[]? WrapAndAppend(PdfDocument doc, PdfPage page, byte[]? rebuiltContent,
        string overlay, List<string> warnings)
    {
        byte[] original;
        if (rebuiltContent is not null)
        {
            original = rebuiltContent;
        }
        else
        {
            try
            {
                original = doc.GetPageContentStreamData(page);
            }
            catch (NotSupportedException ex)
            {
                warnings.Add($"Page {page.PageNumber}: content stream could not be read ({ex.Message}); page left unstamped.");
                return null;
            }
        }
        // Latin-1 maps each character from 0 to 255 to a single byte, so the operator text is
        // written byte for byte.
        var prefix = Latin1.GetBytes("q\n");
        // The newline before Q separates it from the original's last token; an original ending in
        // "ET" becomes "q\n…ET\nQ\n" followed by the overlay.
        var suffix = Latin1.GetBytes("\nQ\n" + overlay);
        var result = new byte[prefix.Length + original.Length + suffix.Length];
        Buffer.BlockCopy(prefix, 0, result, 0, prefix.Length);
        Buffer.BlockCopy(original, 0, result, prefix.Length, original.Length);
        Buffer.BlockCopy(suffix, 0, result, prefix.Length + original.Length, suffix.Length);
        return result;
    }

    // The page dict without /Contents, paired with the new content stream.
    private static StreamModification PageModification(PdfPage page, byte[] newContent)
    {
        // Contents is left out because the new content stream takes its place.
        var newDict = new PdfDict();
        foreach (var kvp in page.PageDict.Entries)
            if (kvp.Key != "Contents")
                newDict.Set(kvp.Key, kvp.Value);
        return new StreamModification
        {
            PageNumber = page.PageNumber,
            PageDictRef = page.PageRef,
            OriginalPageDict = newDict,
            NewStreamData = newContent,
            ReplacementCount = 0,
        };
    }

    /// <summary>
    /// Version is 0 when the artwork carries no QR data; values are rounded only for reporting, and
    /// the bounds are in visual space.
    /// </summary>
    private static QrStampDetail Detail(int page, BarcodeArtwork art, double x, double y, string? name)
    {
        return new QrStampDetail
        {
            PageNumber = page,
            Content = art.Content,
            PlaceholderName = name,
            Version = art.Qr?.Version ?? 0,
            ModuleSizeMm = Math.Round(art.ModuleMm, 4),
            Bounds = new PdfRect(Math.Round(x, 3), Math.Round(y, 3),
                Math.Round(art.Width, 3), Math.Round(art.Height, 3)),
        };
    }

    /// <summary>
    /// Page numbers outside 1 to pageCount are dropped and duplicates collapse; for example,
    /// pageCount 5 with range {0, 3, 3, 9} gives {3}, and an empty document always gives an empty
    /// set.
    /// </summary>
    internal static HashSet<int> TargetPages(int pageCount, QrPageSelection selection, int[]? range)
    {
        var set = new HashSet<int>();
        if (range is not null)
        {
            foreach (var p in range)
                if (p >= 1 && p <= pageCount) set.Add(p);
            return set;
        }
        switch (selection)
        {
            case QrPageSelection.FirstPage:
                if (pageCount > 0) set.Add(1);
                break;
            case QrPageSelection.LastPage:
                if (pageCount > 0) set.Add(pageCount);
                break;
            // The default case covers all pages and any selection value not listed above.
            default:
                for (int i = 1; i <= pageCount; i++) set.Add(i);
                break;
        }
        return set;
    }

    // Margin + position → bottom-left in visual units.
    internal static (double X, double Y) Place(QrStampOptions o, StampGeometry geo, double w, double h)
    {
        // Inches are converted to points at 72 per inch; on a 612-wide page with a 0.5 in margin
        // (36) and a width of 72, the right edge lands at x = 504.
        var m = o.MarginInches * 72.0;
        var pw = geo.VisualWidth;
        var ph = geo.VisualHeight;
        var left = m;
        var centerX = (pw - w) / 2;
        var right = pw - m - w;
        var bottom = m;
        var top = ph - m - h;
        switch (o.Position)
        {
            case QrPosition.TopLeft: return (left, top);
            case QrPosition.TopCenter: return (centerX, top);
            case QrPosition.TopRight: return (right, top);
            case QrPosition.BottomLeft: return (left, bottom);
            case QrPosition.BottomCenter: return (centerX, bottom);
            case QrPosition.Center: return (centerX, (ph - h) / 2);
            // Custom coordinates are used as given, and the margin is ignored.
            case QrPosition.Custom: return (o.X, o.Y);
            // BottomRight and any other value land at the bottom-right corner.
            default: return (right, bottom);
        }
    }

    // ---- Tokens (built-in names first, then values by case-insensitive name) ----

    private static readonly Regex TokenPattern = new(@"\{([A-Za-z_][A-Za-z0-9_ .\-]*)\}", RegexOptions.CultureInvariant);

    private static string Expand(string template, RunContext ctx, int page, int pageCount)
    {
        // A template without '{' cannot hold a token, so the regex is skipped.
        if (template.IndexOf('{') < 0) return template;
        return TokenPattern.Replace(template, m =>
        {
            // Trailing spaces are allowed by the pattern and trimmed here, so "{Page }" resolves
            // as "Page".
            var raw = m.Groups[1].Value.Trim();
            // Built-in names are checked before Values, so a value named "Page" or "Date" is never
            // reached.
            switch (raw.ToLowerInvariant())
            {
                case "filename": return ctx.FileName;
                case "filenamenoext": return Path.GetFileNameWithoutExtension(ctx.FileName);
                case "page": return page.ToString(System.Globalization.CultureInfo.InvariantCulture);
                case "pagecount": return pageCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
                case "date": return ctx.Date.ToString(ctx.DateFormat, System.Globalization.CultureInfo.InvariantCulture);
                case "inputsha256": return ctx.InputSha256;
                case "bates":
                    if (ctx.BatesNumbers is not null)
                    {
                        if (ctx.BatesNumbers.TryGetValue(page, out var b)) return b;
                        // A page that the Bates options skip gets an empty string and a warning,
                        // not the raw token.
                        ctx.Warnings.Add($"Page {page}: no Bates number (the Bates options skip this page); {{Bates}} left empty.");
                        return "";
                    }
                    // Without a Bates configuration, "Bates" can still be supplied through Values.
                    break;   // no Bates config → fall through to values
            }
            if (ctx.Values is not null)
                foreach (var kvp in ctx.Values)
                    if (string.Equals(kvp.Key, raw, StringComparison.OrdinalIgnoreCase))
                        return kvp.Value ?? "";
            // An unmatched token is recorded and returned as m.Value, which is the original text
            // including its braces.
            ctx.UnknownTokens.Add(raw);
            return m.Value;
        });
    }

    /// <summary>
    /// Produces 64 lowercase hex characters for the 32-byte digest.
    /// </summary>
    private static string Sha256Hex(byte[] data)
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(data);
        var sb = new StringBuilder(hash.Length * 2);
        foreach (var b in hash) sb.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    // First output intent with a destination profile decides: /N 4 → CMYK, /N 1 → gray, otherwise RGB.
    private static StampColorSpace ColorSpaceFor(PdfDocument doc)
    {
        // Any exception while reading the output intents falls back to RGB.
        try
        {
            var catalog = doc.GetCatalogDict();
            if (doc.ResolveIfRef(catalog?.Get("OutputIntents")) is not PdfArray intents) return StampColorSpace.Rgb;
            foreach (var item in intents.Items)
            {
                if (doc.ResolveIfRef(item) is not PdfDict oi) continue;
                if (doc.ResolveIfRef(oi.Get("DestOutputProfile")) is not PdfStream profile) continue;
                if (profile.Dict.Get("N") is PdfInt n)
                {
                    if (n.Value == 4) return StampColorSpace.Cmyk;
                    if (n.Value == 1) return StampColorSpace.Gray;
                }
                // Only the first intent that has a dictionary and a profile stream decides; a
                // missing /N or one other than 1 or 4 gives RGB, and any later intents are
                // ignored.
                return StampColorSpace.Rgb;
            }
        }
        catch { }
        return StampColorSpace.Rgb;
    }

    private static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");

    /// <summary>
    /// Mutable state for a single call, shared by Prepare, Expand, the entry points and Finish.
    /// </summary>
    private sealed class RunContext
    {
        public PdfDocument Doc = null!;
        /// <summary>
        /// Holds the decrypted bytes for encrypted input, otherwise the input array itself.
        /// </summary>
        public byte[] WorkingBytes = Array.Empty<byte>();
        public DateTime Date;
        public IDictionary<string, string>? Values;
        public string InputSha256 = "";
        public string FileName = "";
        public string DateFormat = "yyyy-MM-dd";
        public List<string> Warnings = new();
        public HashSet<string> UnknownTokens = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by page number; null means no Bates options were given.
        /// </summary>
        public Dictionary<int, string>? BatesNumbers;
        public StampColorSpace ColorSpace;
        /// <summary>
        /// Null for unencrypted input, in which case Finish skips re-encryption.
        /// </summary>
        public EncryptionToRestore? Encryption;
    }

    private sealed class EncryptionToRestore
    {
        public string UserPassword = "";
        public string OwnerPassword = "";
        /// <summary>
        /// The permission flags read from the input's encryption info, restored unchanged.
        /// </summary>
        public int Permissions;
    }
}
