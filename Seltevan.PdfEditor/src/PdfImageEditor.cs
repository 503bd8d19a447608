using Seltevan.PdfEditor.Engine;
using Seltevan.PdfEditor.Licensing;

namespace Seltevan.PdfEditor;

/// <summary>
/// Finds the distinct raster image objects in a PDF and replaces them with a substitute image.
/// Replacement targets the image object itself, so all references share the same substitute, and the
/// result is written as an incremental update.
/// </summary>
public static class PdfImageEditor
{
    // ── FindImages ──────────────────────────────────────────────────────

    /// <summary>
    /// Enumerates all distinct image XObjects in the PDF. Every image object is returned once, with the
    /// pages that reference it, its pixel dimensions, bits-per-component, and color space.
    /// </summary>
    public static PdfImageFinderResult FindImages(string inputPath)
    {
        LicenseGuard.EnsureInitialized();

        if (string.IsNullOrEmpty(inputPath))
            throw new ArgumentNullException(nameof(inputPath));

        // The whole file is read into memory because the same bytes are both parsed and, for
        // replacement, returned unchanged or extended by an incremental update.
        byte[] data = File.ReadAllBytes(inputPath);
        var doc = PdfDocument.Load(data);

        // Encryption is checked before the page limit so that an encrypted file fails with
        // NotSupportedException whatever its page count.
        if (doc.IsEncrypted)
            throw new NotSupportedException("Encrypted PDF files are not supported. Remove the password protection and try again.");

        // The page limit is enforced only after loading, since the page count is known only from
        // the parsed document.
        LicenseGuard.EnforcePageLimit(doc.PageCount);

        return FindImagesCore(doc);
    }

    /// <summary>
    /// Enumerates all distinct image XObjects from a PDF stream.
    /// </summary>
    public static PdfImageFinderResult FindImages(Stream input)
    {
        LicenseGuard.EnsureInitialized();

        if (input == null)
            throw new ArgumentNullException(nameof(input));

        // The stream is copied in full from its current position; a non-seekable or partly read
        // stream yields only the remaining bytes, and the caller keeps ownership of the stream.
        byte[] data;
        using (var ms = new MemoryStream())
        {
            input.CopyTo(ms);
            data = ms.ToArray();
        }

        var doc = PdfDocument.Load(data);

        if (doc.IsEncrypted)
            throw new NotSupportedException("Encrypted PDF files are not supported. Remove the password protection and try again.");

        LicenseGuard.EnforcePageLimit(doc.PageCount);

        return FindImagesCore(doc);
    }

    /// <summary>
    /// Asynchronously enumerates all distinct image XObjects in the PDF at <paramref name="inputPath"/>.
    /// </summary>
    public static Task<PdfImageFinderResult> FindImagesAsync(string inputPath, CancellationToken cancellationToken = default)
    {
        // The token only prevents the work from starting; once FindImages is running it is not
        // observed.
        return Task.Run(() => FindImages(inputPath), cancellationToken);
    }

    // ── ReplaceAll ──────────────────────────────────────────────────────

    /// <summary>
    /// Replaces every distinct raster image in the document with a single replacement, scaled with
    /// <see cref="ImageScaleMode.MatchOriginalSize"/>. Equivalent to
    /// <c>Replace(inputPath, outputPath, replacementImage)</c> without options.
    /// </summary>
    public static PdfImageReplaceResult ReplaceAll(string inputPath, string outputPath, byte[] replacementImage)
    {
        return Replace(inputPath, outputPath, replacementImage, null);
    }

    /// <summary>
    /// Replaces every distinct raster image in the PDF stream. See <see cref="Replace(string,string,byte[],PdfImageReplaceOptions)"/>.
    /// </summary>
    public static PdfImageReplaceResult ReplaceAll(Stream input, Stream output, byte[] replacementImage)
    {
        return Replace(input, output, replacementImage, null);
    }

    /// <summary>
    /// Asynchronously replaces every distinct raster image in the PDF.
    /// </summary>
    public static Task<PdfImageReplaceResult> ReplaceAllAsync(
        string inputPath,
        string outputPath,
        byte[] replacementImage,
        CancellationToken cancellationToken = default)
    {
        // As with the other async wrappers, cancellation takes effect only before the synchronous
        // call begins.
        return Task.Run(() => ReplaceAll(inputPath, outputPath, replacementImage), cancellationToken);
    }

    /// <summary>
    /// Replaces distinct raster images in the PDF at <paramref name="inputPath"/> with
    /// <paramref name="replacementImage"/>, optionally scoping the replacement with
    /// <see cref="PdfImageReplaceOptions.PageRange"/> and <see cref="PdfImageReplaceOptions.ImageIndices"/>,
    /// and scaling with <see cref="PdfImageReplaceOptions.ScaleMode"/>.
    /// </summary>
    public static PdfImageReplaceResult Replace(
        string inputPath,
        string outputPath,
        byte[] replacementImage,
        PdfImageReplaceOptions? options = null)
    {
        LicenseGuard.EnsureInitialized();

        if (string.IsNullOrEmpty(inputPath))
            throw new ArgumentNullException(nameof(inputPath));
        if (string.IsNullOrEmpty(outputPath))
            throw new ArgumentNullException(nameof(outputPath));
        if (replacementImage == null)
            throw new ArgumentNullException(nameof(replacementImage));

        byte[] data = File.ReadAllBytes(inputPath);
        var doc = PdfDocument.Load(data);

        if (doc.IsEncrypted)
            throw new NotSupportedException("Encrypted PDF files are not supported. Remove the password protection and try again.");

        LicenseGuard.EnforcePageLimit(doc.PageCount);

        ReplaceResult result = ReplaceCore(doc, data, replacementImage, options);

        // The output file is written only after the whole result is built, so a failure in
        // replacement leaves any existing output file untouched.
        File.WriteAllBytes(outputPath, result.OutputData);

        return new PdfImageReplaceResult
        {
            ImagesReplaced = result.ImagesReplaced,
            ImagesFound = result.ImagesFound,
            PagesSearched = result.PagesSearched
        };
    }

    /// <summary>
    /// Replaces distinct raster images in the PDF stream. See <see cref="Replace(string,string,byte[],PdfImageReplaceOptions)"/>.
    /// </summary>
    public static PdfImageReplaceResult Replace(
        Stream input,
        Stream output,
        byte[] replacementImage,
        PdfImageReplaceOptions? options = null)
    {
        LicenseGuard.EnsureInitialized();

        if (input == null)
            throw new ArgumentNullException(nameof(input));
        if (output == null)
            throw new ArgumentNullException(nameof(output));
        if (replacementImage == null)
            throw new ArgumentNullException(nameof(replacementImage));

        byte[] data;
        using (var ms = new MemoryStream())
        {
            input.CopyTo(ms);
            data = ms.ToArray();
        }

        var doc = PdfDocument.Load(data);

        if (doc.IsEncrypted)
            throw new NotSupportedException("Encrypted PDF files are not supported. Remove the password protection and try again.");

        LicenseGuard.EnforcePageLimit(doc.PageCount);

        ReplaceResult result = ReplaceCore(doc, data, replacementImage, options);

        // The result is written at the output stream's current position, and the stream is neither
        // flushed nor disposed here.
        output.Write(result.OutputData, 0, result.OutputData.Length);

        return new PdfImageReplaceResult
        {
            ImagesReplaced = result.ImagesReplaced,
            ImagesFound = result.ImagesFound,
            PagesSearched = result.PagesSearched
        };
    }

    /// <summary>
    /// Asynchronously replaces distinct raster images in the PDF.
    /// </summary>
    public static Task<PdfImageReplaceResult> ReplaceAsync(
        string inputPath,
        string outputPath,
        byte[] replacementImage,
        PdfImageReplaceOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() => Replace(inputPath, outputPath, replacementImage, options), cancellationToken);
    }

    // ── Core logic ──────────────────────────────────────────────────────

    private static PdfImageFinderResult FindImagesCore(PdfDocument doc)
    {
        // Enumerate every distinct image object in the PDF.
        List<PdfImageInfo> allImages = ImageReplacerEngine.FindImages(doc);

        return new PdfImageFinderResult
        {
            Images = allImages,
            TotalImages = allImages.Count,
            PagesSearched = doc.PageCount
        };
    }

    /// <summary>
    /// Targets are chosen by object number, so an image drawn on several pages or several times is
    /// replaced once and every reference sees the new image.
    /// </summary>
    private static ReplaceResult ReplaceCore(
        PdfDocument doc,
        byte[] originalData,
        byte[] replacementImage,
        PdfImageReplaceOptions? options)
    {
        // 1. Enumerate all distinct image objects.
        List<PdfImageInfo> allImages = ImageReplacerEngine.FindImages(doc);

        // 2. Determine which image object numbers to target for replacement.
        HashSet<int> targetObjNums = new HashSet<int>();

        // Duplicate page numbers or indices in the options collapse into sets; an empty array,
        // unlike null, matches nothing and so replaces nothing.
        HashSet<int>? pageFilter = options?.PageRange != null
            ? new HashSet<int>(options.PageRange)
            : null;

        HashSet<int>? indexFilter = options?.ImageIndices != null
            ? new HashSet<int>(options.ImageIndices)
            : null;

        foreach (PdfImageInfo img in allImages)
        {
            // The index filter and page filter are combined with AND: an image must pass both to
            // be targeted.
            if (indexFilter != null && !indexFilter.Contains(img.Index))
                continue;

            if (pageFilter != null)
            {
                bool pageMatch = false;
                // One referencing page inside the range is enough; for example, an image on pages
                // 2 and 9 is replaced with PageRange {9}, and then also changes on page 2.
                foreach (int pn in img.PageNumbers)
                {
                    if (pageFilter.Contains(pn))
                    {
                        pageMatch = true;
                        break;
                    }
                }
                if (!pageMatch)
                    continue;
            }

            targetObjNums.Add(img.ObjectNumber);
        }

        int imagesReplaced = 0;
        byte[] outputData;

        // With no targets the input bytes are returned untouched, and no incremental update is
        // written.
        if (targetObjNums.Count > 0)
        {
            // Capture pixel dimensions before replacement (for scaling content stream)
            Dictionary<int, (int Width, int Height)> origDimensions = new Dictionary<int, (int Width, int Height)>();
            foreach (PdfImageInfo img in allImages)
            {
                if (targetObjNums.Contains(img.ObjectNumber))
                {
                    // Dimensions are taken from the enumeration made before replacement, because
                    // after ReplaceImages the image objects describe the new picture.
                    origDimensions[img.ObjectNumber] = (img.PixelWidth, img.PixelHeight);
                }
            }

            // 3. Replace all target image streams.
            List<ImageStreamReplacement> replacements = ImageReplacerEngine.ReplaceImages(
                doc, replacementImage, targetObjNums);

            // The count comes from the replacements actually produced, which can be fewer than the
            // targeted objects.
            imagesReplaced = replacements.Count;

            List<StreamModification> mods = new List<StreamModification>();
            foreach (ImageStreamReplacement r in replacements)
            {
                // Each replacement rewrites the image object at its own number, generation 0,
                // carrying the new dictionary in place of the old one.
                mods.Add(new StreamModification
                {
                    ContentStreamRef = new PdfRef(r.ObjNum, 0),
                    NewStreamData = r.NewStreamData,
                    OriginalStreamDict = r.NewDict,
                    IsRawStream = r.IsRawStream
                });
            }

            // 4. If scaling is enabled, adjust content streams
            ImageScaleMode scaleMode = options?.ScaleMode ?? ImageScaleMode.MatchOriginalSize;

            // Scaling is skipped when nothing was replaced, so content streams are not rewritten
            // for a no-op.
            if (scaleMode != ImageScaleMode.MatchOriginalSize && imagesReplaced > 0)
            {
                // The replacement's pixel size is read once and shared by every target, since all
                // targets receive the same image.
                ImageReplacerEngine.GetReplacementDimensions(replacementImage, out int scaleRepWidth, out int scaleRepHeight);

                Dictionary<int, ImageScalingInfo> scalingInfos = new Dictionary<int, ImageScalingInfo>();
                foreach (KeyValuePair<int, (int Width, int Height)> orig in origDimensions)
                {
                    if (!replacements.Exists(r => r.ObjNum == orig.Key))
                        continue;

                    scalingInfos[orig.Key] = new ImageScalingInfo
                    {
                        ObjNum = orig.Key,
                        OriginalPixelWidth = orig.Value.Width,
                        OriginalPixelHeight = orig.Value.Height,
                        ReplacementPixelWidth = scaleRepWidth,
                        ReplacementPixelHeight = scaleRepHeight
                    };
                }

                // Content-stream edits are added after the image edits so that a single
                // incremental update carries both.
                List<StreamModification> scaleMods = ImageScalingEngine.AdjustContentStreams(doc, scaleMode, scalingInfos);
                mods.AddRange(scaleMods);
            }

            // 5. Serialize with an incremental update.
            outputData = PdfRewriter.WriteIncremental(doc, mods);
        }
        else
        {
            outputData = originalData;
        }

        return new ReplaceResult
        {
            OutputData = outputData,
            ImagesReplaced = imagesReplaced,
            ImagesFound = allImages.Count,
            PagesSearched = doc.PageCount
        };
    }

    private class ReplaceResult
    {
        public byte[] OutputData { get; set; } = Array.Empty<byte>();
        public int ImagesReplaced { get; set; }
        public int ImagesFound { get; set; }
        public int PagesSearched { get; set; }
    }
}
