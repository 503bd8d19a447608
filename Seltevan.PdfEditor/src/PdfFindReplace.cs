/*
 * Finds and replaces text in PDF bytes: every Execute and ExecuteAsync overload ends in
 * ExecuteCore, which loads the whole document into memory, rejects encrypted files, applies the
 * page limit, runs TextReplacer and, when requested, LinkTargetReplacer, then writes the result.
 * When those passes produce changes, WriteWithAugmentedFonts turns their font side effects into
 * new or replaced PDF objects and adds fallback fonts to the Font resources of each affected page.
 * New object numbers come from a counter that starts at the highest number in the cross-reference
 * table. The Register helpers take that counter and return it advanced. PdfRewriter produces the
 * final bytes, either as an incremental update or as a full rewrite.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Seltevan.PdfEditor.Engine;

namespace Seltevan.PdfEditor
{
    /// <summary>
    /// Public API for finding and replacing text in PDF files.
    /// Reads PDF content streams, tokenizes text operators, applies replacements,
    /// and writes the modified PDF without re-rendering the page.
    /// </summary>
    public static class PdfFindReplace
    {
        /// <summary>
        /// Finds text in a PDF file and replaces it with new text.
        /// </summary>
        /// <param name="inputPath">Path to the source PDF.</param>
        /// <param name="outputPath">Path for the modified PDF.</param>
        /// <param name="searchText">Text to search for (literal or regex pattern).</param>
        /// <param name="replaceText">Replacement text (supports $1..$N for regex groups).</param>
        /// <param name="options">Optional search/replace options.</param>
        /// <returns>A <see cref="PdfFindReplaceResult"/> with replacement statistics.</returns>
        public static PdfFindReplaceResult Execute(
            string inputPath,
            string outputPath,
            string searchText,
            string replaceText,
            PdfFindReplaceOptions options = null)
        {
            // The license is initialized before any argument is checked, so this runs even when
            // the call then fails validation.
            EnsureReady();

            // An empty path is rejected the same way as a null one, with ArgumentNullException. An
            // empty searchText or replaceText passes, because those two are only checked for null.
            if (string.IsNullOrEmpty(inputPath)) throw new ArgumentNullException("inputPath");
            if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException("outputPath");
            if (searchText == null) throw new ArgumentNullException("searchText");
            if (replaceText == null) throw new ArgumentNullException("replaceText");

            // The single search/replace pair is wrapped in a one-element list so that the
            // single-pair and multi-pair overloads share one code path.
            var pairs = new System.Collections.Generic.List<FindReplacePair>
            {
                new FindReplacePair { Search = searchText, Replace = replaceText }
            };

            // This delegates to the path-based multi-pair overload, which calls EnsureReady again
            // and does the file I/O.
            return Execute(inputPath, outputPath, pairs, options);
        }

        /// <summary>
        /// Finds and replaces text in a PDF stream (ZIP workflows, blob storage, tests).
        /// </summary>
        public static PdfFindReplaceResult Execute(
            Stream input,
            Stream output,
            string searchText,
            string replaceText,
            PdfFindReplaceOptions options = null)
        {
            // The stream overloads keep the same order as the path overloads: license
            // initialization first, then null checks.
            EnsureReady();

            if (input == null) throw new ArgumentNullException("input");
            if (output == null) throw new ArgumentNullException("output");
            if (searchText == null) throw new ArgumentNullException("searchText");
            if (replaceText == null) throw new ArgumentNullException("replaceText");

            var pairs = new System.Collections.Generic.List<FindReplacePair>
            {
                new FindReplacePair { Search = searchText, Replace = replaceText }
            };

            // This goes straight to ExecuteCore and does no file I/O. The caller keeps ownership
            // of both streams, and neither stream is disposed here.
            return ExecuteCore(input, output, pairs, options ?? new PdfFindReplaceOptions());
        }

        /// <summary>
        /// Finds and replaces multiple pairs in a single pass over the document.
        /// </summary>
        public static PdfFindReplaceResult Execute(
            string inputPath,
            string outputPath,
            IEnumerable<FindReplacePair> pairs,
            PdfFindReplaceOptions options = null)
        {
            // The multi-pair path overload is the only one that touches the file system, and the
            // single-pair path overload delegates to it.
            EnsureReady();

            if (string.IsNullOrEmpty(inputPath)) throw new ArgumentNullException("inputPath");
            if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException("outputPath");
            // Only the pairs sequence itself is checked for null here. Its elements are passed
            // through to ExecuteCore without inspection.
            if (pairs == null) throw new ArgumentNullException("pairs");

            // A missing options object becomes a default one, so ExecuteCore never sees null.
            var opts = options ?? new PdfFindReplaceOptions();

            // The whole input file is read into memory before processing starts. Because the
            // output is written only after ExecuteCore returns, an exception anywhere in
            // processing leaves outputPath unwritten.
            using (var inMs = new MemoryStream(File.ReadAllBytes(inputPath)))
            using (var outMs = new MemoryStream())
            {
                // outMs collects the rewritten bytes, and they are flushed to disk in one
                // WriteAllBytes call.
                var result = ExecuteCore(inMs, outMs, pairs, opts);
                File.WriteAllBytes(outputPath, outMs.ToArray());
                return result;
            }
        }

        private static PdfFindReplaceResult ExecuteCore(
            Stream input,
            Stream output,
            IEnumerable<FindReplacePair> pairs,
            PdfFindReplaceOptions opts)
        {
            // The input is buffered into a byte array so it can be parsed from memory. The same
            // array also serves as the output when nothing changes.
            byte[] pdfBytes;
            using (var inms = new MemoryStream())
            {
                // CopyTo reads from the stream's current position to its end, so a caller who has
                // already read part of the stream gets only the remainder processed.
                input.CopyTo(inms);
                pdfBytes = inms.ToArray();
            }

            // Step 1: Load the PDF document
            var doc = PdfDocument.Load(pdfBytes);

            // Encryption is checked right after loading and before the page limit or any
            // replacement work, so an encrypted file fails without producing output.
            if (doc.IsEncrypted)
            {
                throw new NotSupportedException(
                    "Encrypted PDF files are not supported. Remove the password protection and try again.");
            }

            // The page limit is enforced before replacement, so an over-limit document throws
            // before anything is written to the output.
            EnforcePageLimit(doc.PageCount);

            // Step 2: Apply the text replacements
            var pairList = pairs as IReadOnlyList<FindReplacePair> ?? new System.Collections.Generic.List<FindReplacePair>(pairs);
            // The pairs are turned into a list at most once, and that same list goes to both
            // replacers. This avoids enumerating a lazy sequence twice, since a second enumeration
            // could yield different pairs.
            TextReplacerResult replacerResult = TextReplacer.Execute(doc, pairList, opts);

            // Step 2b: Rewrite link targets if requested
            LinkTargetReplacerResult linkResult = null;
            // Link targets are rewritten only when the option is set, and this pass reuses the
            // same pairs and options as the text pass. linkResult stays null otherwise, and the
            // merge step below checks for that.
            if (opts.UpdateLinkTargets)
            {
                linkResult = LinkTargetReplacer.Execute(doc, pairList, opts);
            }

            // Step 3: Write output — either content patches + fonts, or the original bytes
            // unchanged when there is nothing to apply.
            bool hasLinkMods = linkResult != null && linkResult.Modifications.Count > 0;
            // The document is re-serialized only when at least one pass changed something: content
            // patches, fonts that gained glyphs, or link objects.
            byte[] resultPdf;
            if (replacerResult.Modifications.Count > 0 ||
                replacerResult.AugmentedFonts.Count > 0 ||
                hasLinkMods)
            {
                // Link modifications are passed on only when there are some, so
                // WriteWithAugmentedFonts sees null rather than an empty list in the no-link case.
                resultPdf = WriteWithAugmentedFonts(doc, replacerResult, opts,
                    hasLinkMods ? linkResult.Modifications : null);
            }
            else
            {
                // When nothing changed, the input bytes are returned byte-for-byte, which also
                // preserves the original file's structure.
                resultPdf = pdfBytes;
            }

            // The result goes to the output stream at its current position. The stream is not
            // flushed or rewound here.
            output.Write(resultPdf, 0, resultPdf.Length);

            // Merge result
            var result = new PdfFindReplaceResult
            {
                TotalReplacements = replacerResult.TotalReplacements,
                PagesModified = replacerResult.PagesModified,
                PagesSearched = replacerResult.PagesSearched,
                Details = replacerResult.Details,
                Warnings = replacerResult.Warnings,
                InvisibleTextLayerPages = SortedPageList(replacerResult.InvisibleTextLayerPages)
            };

            // Link results are merged only when the link pass ran. Its replacements are added to
            // the text total, and its details and warnings are appended after those of the text
            // pass.
            if (linkResult != null)
            {
                // For example, 3 text replacements plus 2 link replacements give a
                // TotalReplacements of 5.
                result.TotalReplacements += linkResult.TotalReplacements;
                result.LinkTargetsUpdated = linkResult.LinkTargetsUpdated;
                result.Details.AddRange(linkResult.Details);
                result.Warnings.AddRange(linkResult.Warnings);
            }

            return result;
        }

        /// <summary>Asynchronously find and replace text in a PDF file.</summary>
        public static System.Threading.Tasks.Task<PdfFindReplaceResult> ExecuteAsync(
            string inputPath,
            string outputPath,
            string searchText,
            string replaceText,
            PdfFindReplaceOptions options = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // The cancellation token goes only to Task.Run, so it can stop the work from starting
            // but is not checked once Execute is running.
            return System.Threading.Tasks.Task.Run(() =>
            {
                return Execute(inputPath, outputPath, searchText, replaceText, options);
            }, cancellationToken);
        }

        /// <summary>Asynchronously find and replace text in a PDF stream.</summary>
        public static System.Threading.Tasks.Task<PdfFindReplaceResult> ExecuteAsync(
            Stream input,
            Stream output,
            string searchText,
            string replaceText,
            PdfFindReplaceOptions options = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // This is the stream version of the async wrapper. The caller must keep both streams
            // open until the returned task completes.
            return System.Threading.Tasks.Task.Run(() =>
            {
                return Execute(input, output, searchText, replaceText, options);
            }, cancellationToken);
        }

        /// <summary>Asynchronously find and replace multiple text pairs in a single pass.</summary>
        public static System.Threading.Tasks.Task<PdfFindReplaceResult> ExecuteAsync(
            string inputPath,
            string outputPath,
            IEnumerable<FindReplacePair> pairs,
            PdfFindReplaceOptions options = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // This wraps the multi-pair file overload on a thread-pool thread, so validation
            // exceptions surface through the task rather than at the call.
            return System.Threading.Tasks.Task.Run(() =>
            {
                return Execute(inputPath, outputPath, pairs, options);
            }, cancellationToken);
        }
        /// <summary>
        /// Convert a HashSet of 1-based page numbers to a sorted List.
        /// </summary>
        private static List<int> SortedPageList(HashSet<int> pages)
        {
            // For example, the set {7, 2, 5} becomes the list [2, 5, 7].
            var list = new List<int>(pages);
            list.Sort();
            return list;
        }

        /// <summary>
        /// Write the PDF, adding new embedded TrueType fonts and ToUnicode CMaps as
        /// object modifications alongside the content stream patches.
        /// </summary>
        /// <param name="extraObjMods">Optional extra object modifications (e.g., link target updates) to include.</param>
        private static byte[] WriteWithAugmentedFonts(
            PdfDocument doc, TextReplacerResult replacerResult, PdfFindReplaceOptions opts,
            List<ObjectModification> extraObjMods = null)
        {
            // fontObjMods stays null when no font, fallback or extra object changes exist. The
            // final branch uses that null to pick the plain rewrite methods.
            List<ObjectModification> fontObjMods = null;

            // Create ObjectModifications for augmented fonts (new ToUnicode CMaps)
            if (replacerResult.AugmentedFonts.Count > 0)
            {
                fontObjMods = new List<ObjectModification>();

                foreach (var font in replacerResult.AugmentedFonts)
                {
                    // A font that gained glyphs gets its existing ToUnicode stream replaced in
                    // place. The stream is rebuilt from the font's current mapping and queued with
                    // the content patches, keyed by the stream reference rather than by a page.
                    if (font.ToUnicodeStreamRef != null)
                    {
                        byte[] newCMapData = FontDecoder.BuildToUnicodeCMap(font);
                        replacerResult.Modifications.Add(new StreamModification
                        {
                            PageNumber = 0, // Not a page stream modification
                            ContentStreamRef = font.ToUnicodeStreamRef,
                            NewStreamData = newCMapData,
                            ReplacementCount = 0
                        });
                    }

                    // Update W array in CIDFont dict for Type0 fonts with new glyphs
                    if (font.Subtype == "Type0" && font.CidFontRef != null)
                    {
                        // If the referenced CIDFont does not resolve to a dictionary, its W array
                        // is left alone and the loop moves on without a warning.
                        var cidDict = doc.ResolveObject(font.CidFontRef) as PdfDict;
                        if (cidDict != null)
                        {
                            // The CIDFont dictionary is cloned entry by entry and only W is
                            // replaced. The resolved object is not mutated, and the clone is
                            // written under the same object and generation numbers.
                            var updatedCidDict = new PdfDict();
                            foreach (var kvp in cidDict.Entries)
                                updatedCidDict.Set(kvp.Key, kvp.Value);
                            updatedCidDict.Set("W", FontDecoder.BuildCidWidthArray(font));
                            fontObjMods.Add(new ObjectModification
                            {
                                ObjNum = font.CidFontRef.ObjNum,
                                GenNum = font.CidFontRef.GenNum,
                                NewObject = updatedCidDict
                            });
                        }
                    }
                }
            }

            // Embed multiple fallback font variants as needed
            if (replacerResult.FallbackPageDicts.Count > 0 &&
                replacerResult.FallbackFontVariants.Count > 0)
            {
                if (fontObjMods == null)
                    fontObjMods = new List<ObjectModification>();

                // Find highest existing object number
                int maxObjNum = 0;
                // New objects are numbered upward from the largest key in the xref table. For
                // example, with a maximum of 57, a shared CMap takes 58, the first variant font
                // takes 59, and an embedded TrueType variant's descriptor and font file take 60
                // and 61.
                foreach (var kvp in doc.XrefTable)
                    if (kvp.Key > maxObjNum) maxObjNum = kvp.Key;

                // Determine if any non-Unicode variant needs the WinAnsi-based ToUnicode.
                // All such variants share the same WinAnsi → Unicode CMap.
                bool anyAccentedVariant = false;
                // A single non-Unicode variant is enough to create the shared CMap. Unicode and
                // CJK variants carry their own ToUnicode streams, so they do not need it.
                foreach (string variant in replacerResult.FallbackFontVariants)
                {
                    if (!TextReplacer.IsUnicodeFallbackName(variant))
                    {
                        anyAccentedVariant = true;
                        break;
                    }
                }

                // Create one ToUnicode CMap for all accented variants
                int winAnsiCMapObjNum = -1;
                // winAnsiCMapObjNum stays -1 when there is no such variant, and every later
                // ToUnicode reference is guarded by a check that it is greater than 0.
                if (anyAccentedVariant)
                {
                    // The shared CMap is stored as an uncompressed stream, so Length equals the
                    // raw byte count.
                    winAnsiCMapObjNum = ++maxObjNum;
                    byte[] toUnicodeData = BuildWinAnsiToUnicodeCMap();
                    var cmapDict = new PdfDict();
                    cmapDict.Set("Length", new PdfInt(toUnicodeData.Length));
                    var cmapStream = new PdfStream(cmapDict, toUnicodeData);
                    fontObjMods.Add(new ObjectModification
                    {
                        ObjNum = winAnsiCMapObjNum,
                        GenNum = 0,
                        NewObject = cmapStream
                    });
                }

                // Create font dict for each variant
                var variantFontObjMap = new Dictionary<string, int>();
                foreach (string variantResName in replacerResult.FallbackFontVariants)
                {
                    // The font object number is reserved before the embedding path is chosen. This
                    // way the resource name always maps to this number, whichever kind of font
                    // object ends up stored there.
                    int fontObjNum = ++maxObjNum;
                    variantFontObjMap[variantResName] = fontObjNum;

                    // CJK fallback: embed TrueType font subset
                    if (TextReplacer.IsCjkFallbackName(variantResName) &&
                        replacerResult.CjkUsage.TryGetValue(variantResName, out var cjkUsage) &&
                        cjkUsage.OrderedGids.Count > 0)
                    {
                        // RegisterCjkFallbackFont returns the counter unchanged when subsetting
                        // fails, so comparing it with the value before the call tells success from
                        // failure. On failure fontObjNum is still reserved, and a later path fills
                        // it.
                        int maxObjNumBefore = maxObjNum;
                        maxObjNum = RegisterCjkFallbackFont(
                            fontObjMods, fontObjNum, maxObjNum, cjkUsage, variantResName);
                        if (maxObjNum > maxObjNumBefore)
                            continue; // CJK path succeeded
                        // CJK subsetting failed — fall through to the remaining paths.
                    }

                    // Unicode fallback variants always end their iteration here, either as an
                    // embedded Type0 font or as a non-embedded Type1 font.
                    if (TextReplacer.IsUnicodeFallbackName(variantResName))
                    {
                        // Embed a real TrueType face when the provider supplies one;
                        // otherwise emit a Standard Type1 font.
                        if (FallbackFontProvider.TryGet(variantResName, out var uniData) &&
                            uniData.Program != null)
                        {
                            // This path places the Type0 font at fontObjNum and uses four more
                            // numbers, returned in the advanced counter.
                            maxObjNum = RegisterUnicodeFallbackFont(
                                fontObjMods, fontObjNum, maxObjNum, uniData, replacerResult, variantResName);
                        }
                        else
                        {
                            // Without a font program, the variant becomes a non-embedded Type1
                            // font with WinAnsi encoding. It is tied to the shared CMap only if
                            // one was created.
                            string baseFont = TextReplacer.GetFallbackBaseFont(variantResName);
                            var fontDict = new PdfDict();
                            fontDict.Set("Type", new PdfName("Font"));
                            fontDict.Set("Subtype", new PdfName("Type1"));
                            fontDict.Set("BaseFont", new PdfName(baseFont));
                            fontDict.Set("Encoding", new PdfName("WinAnsiEncoding"));
                            if (winAnsiCMapObjNum > 0)
                                fontDict.Set("ToUnicode", new PdfRef(winAnsiCMapObjNum, 0));
                            fontObjMods.Add(new ObjectModification
                            {
                                ObjNum = fontObjNum,
                                GenNum = 0,
                                NewObject = fontDict
                            });
                        }
                        continue;
                    }

                    // WinAnsi accented fallback: optionally embed a real TrueType
                    // font so the produced PDF renders with consistent glyphs.
                    // Otherwise emit the standard non-embedded Standard Font.
                    FallbackFontData fallbackFile = null;
                    // Only WinAnsi variants reach this point. An embedded font file is looked up
                    // only when the EmbedFallbackFonts option is on, and a failed lookup leaves
                    // fallbackFile null.
                    if (opts.EmbedFallbackFonts && !TextReplacer.IsUnicodeFallbackName(variantResName))
                        FallbackFontProvider.TryGet(variantResName, out fallbackFile);

                    if (fallbackFile != null)
                    {
                        // An embedded variant uses two extra numbers, one for the descriptor and
                        // one for the font file, after its font number.
                        int descriptorObjNum = ++maxObjNum;
                        int fontFileObjNum = ++maxObjNum;

                        var embeddedFontDict = new PdfDict();
                        embeddedFontDict.Set("Type", new PdfName("Font"));
                        embeddedFontDict.Set("Subtype", new PdfName("TrueType"));
                        embeddedFontDict.Set("BaseFont", new PdfName(fallbackFile.BaseFont));
                        embeddedFontDict.Set("Encoding", new PdfName("WinAnsiEncoding"));
                        // FirstChar 32 makes the first Widths entry apply to code 32. The widths
                        // array is copied from the provider exactly as supplied.
                        embeddedFontDict.Set("FirstChar", new PdfInt(32));
                        embeddedFontDict.Set("LastChar", new PdfInt(255));
                        var widthsArr = new PdfArray();
                        for (int w = 0; w < fallbackFile.Widths.Length; w++)
                            widthsArr.Items.Add(new PdfInt(fallbackFile.Widths[w]));
                        embeddedFontDict.Set("Widths", widthsArr);
                        // The font dictionary points at the descriptor, and the descriptor in turn
                        // points at the font file stream below.
                        embeddedFontDict.Set("FontDescriptor", new PdfRef(descriptorObjNum, 0));
                        if (winAnsiCMapObjNum > 0)
                            embeddedFontDict.Set("ToUnicode", new PdfRef(winAnsiCMapObjNum, 0));
                        fontObjMods.Add(new ObjectModification
                        {
                            ObjNum = fontObjNum,
                            GenNum = 0,
                            NewObject = embeddedFontDict
                        });

                        var descDict = new PdfDict();
                        descDict.Set("Type", new PdfName("FontDescriptor"));
                        descDict.Set("FontName", new PdfName(fallbackFile.BaseFont));
                        descDict.Set("Flags", new PdfInt(fallbackFile.Flags));
                        var bboxArr = new PdfArray();
                        foreach (int v in fallbackFile.BBox) bboxArr.Items.Add(new PdfInt(v));
                        descDict.Set("FontBBox", bboxArr);
                        descDict.Set("ItalicAngle", new PdfReal(fallbackFile.ItalicAngle));
                        descDict.Set("Ascent", new PdfInt(fallbackFile.Ascent));
                        descDict.Set("Descent", new PdfInt(fallbackFile.Descent));
                        descDict.Set("CapHeight", new PdfInt(fallbackFile.CapHeight));
                        descDict.Set("StemV", new PdfInt(fallbackFile.StemV));
                        descDict.Set("FontFile2", new PdfRef(fontFileObjNum, 0));
                        fontObjMods.Add(new ObjectModification
                        {
                            ObjNum = descriptorObjNum,
                            GenNum = 0,
                            NewObject = descDict
                        });

                        // The font program is Flate-compressed. Length records the compressed size
                        // and Length1 the uncompressed size of the TrueType data.
                        byte[] fontFileCompressed = FlateCodec.Compress(fallbackFile.FontFile);
                        var fontFileDict = new PdfDict();
                        fontFileDict.Set("Filter", new PdfName("FlateDecode"));
                        fontFileDict.Set("Length", new PdfInt(fontFileCompressed.Length));
                        fontFileDict.Set("Length1", new PdfInt(fallbackFile.FontFile.Length));
                        fontObjMods.Add(new ObjectModification
                        {
                            ObjNum = fontFileObjNum,
                            GenNum = 0,
                            NewObject = new PdfStream(fontFileDict, fontFileCompressed)
                        });
                    }
                    else
                    {
                        // This is the same non-embedded Type1 form as the Unicode branch without a
                        // program. It is used when embedding is off or no font file was found.
                        string baseFont = TextReplacer.GetFallbackBaseFont(variantResName);
                        var fontDict = new PdfDict();
                        fontDict.Set("Type", new PdfName("Font"));
                        fontDict.Set("Subtype", new PdfName("Type1"));
                        fontDict.Set("BaseFont", new PdfName(baseFont));
                        fontDict.Set("Encoding", new PdfName("WinAnsiEncoding"));
                        if (winAnsiCMapObjNum > 0)
                            fontDict.Set("ToUnicode", new PdfRef(winAnsiCMapObjNum, 0));
                        fontObjMods.Add(new ObjectModification
                        {
                            ObjNum = fontObjNum,
                            GenNum = 0,
                            NewObject = fontDict
                        });
                    }
                }

                // Update page dicts to include ALL fallback font variants
                foreach (var kvp in replacerResult.FallbackPageDicts)
                {
                    // Each entry carries the page's reference and its page dictionary as it was
                    // when the replacer recorded it.
                    var pageRef = kvp.Value.Item1;
                    var originalPageDict = kvp.Value.Item2;

                    StreamModification pageStreamMod = null;
                    // The page's content patch, if any, is found by matching object numbers only.
                    // The first match wins.
                    foreach (var mod in replacerResult.Modifications)
                    {
                        if (mod.PageDictRef != null && mod.PageDictRef.ObjNum == pageRef.ObjNum)
                        {
                            pageStreamMod = mod;
                            break;
                        }
                    }

                    // When a content patch exists for the page, the fonts are added to that
                    // patch's page dictionary instead of emitting a second object modification for
                    // the same page object. The dictionary is changed in place.
                    if (pageStreamMod != null)
                    {
                        var currentPageDict = pageStreamMod.OriginalPageDict ?? originalPageDict;
                        AddFallbackFontsToPageDict(doc, currentPageDict, variantFontObjMap);
                        pageStreamMod.OriginalPageDict = currentPageDict;
                    }
                    else
                    {
                        // Pages without a content patch get a cloned page dictionary with the
                        // fonts added, written as a replacement for the page object.
                        var newPageDict = new PdfDict();
                        foreach (var kv in originalPageDict.Entries)
                            newPageDict.Set(kv.Key, kv.Value);
                        AddFallbackFontsToPageDict(doc, newPageDict, variantFontObjMap);
                        fontObjMods.Add(new ObjectModification
                        {
                            ObjNum = pageRef.ObjNum,
                            GenNum = pageRef.GenNum,
                            NewObject = newPageDict
                        });
                    }
                }
            }

            // Merge extra object modifications (e.g., link target updates) into fontObjMods.
            if (extraObjMods != null && extraObjMods.Count > 0)
            {
                // Link modifications ride in the same list, so the object-modification writer is
                // chosen even when there are no font changes.
                if (fontObjMods == null)
                    fontObjMods = new List<ObjectModification>();
                fontObjMods.AddRange(extraObjMods);
            }

            // Pick rewrite path based on whether font/object mods are present
            if (fontObjMods != null && fontObjMods.Count > 0)
            {
                // UseIncrementalUpdate selects between appending an update to the original file
                // and rewriting the whole file. The content patches are passed on in both cases.
                return opts.UseIncrementalUpdate
                    ? PdfRewriter.WriteIncrementalWithObjectMods(doc, replacerResult.Modifications, fontObjMods)
                    : PdfRewriter.WriteFullWithObjectMods(doc, replacerResult.Modifications, fontObjMods);
            }
            else
            {
                return opts.UseIncrementalUpdate
                    ? PdfRewriter.WriteIncremental(doc, replacerResult.Modifications)
                    : PdfRewriter.WriteFull(doc, replacerResult.Modifications);
            }
        }

        /// <summary>
        /// Add all fallback font entries to a page's /Resources /Font dict.
        /// </summary>
        private static void AddFallbackFontsToPageDict(
            PdfDocument doc, PdfDict pageDict, Dictionary<string, int> fallbackObjNums)
        {
            // Resources may be inherited from a parent node in the page tree. Without any
            // Resources, the method returns and the page gets no fallback fonts.
            var resources = doc.GetInheritedAttribute(pageDict, "Resources") as PdfDict;
            if (resources == null) return;

            // Clone Resources dict
            var newResources = new PdfDict();
            // The Resources are cloned and stored on this page, so an inherited or shared
            // Resources dictionary is not changed for other pages.
            foreach (var kvp in resources.Entries)
                newResources.Set(kvp.Key, kvp.Value);

            // Clone existing /Font dict (if any)
            var fontDict = doc.ResolveIfRef(resources.Get("Font")) as PdfDict;
            var newFontDict = new PdfDict();
            if (fontDict != null)
            {
                foreach (var kvp in fontDict.Entries)
                    newFontDict.Set(kvp.Key, kvp.Value);
            }

            // Add ALL fallback font variants
            foreach (var kvp in fallbackObjNums)
            {
                // Every fallback variant is added to every page passed in, whether or not that
                // page uses it. A name that already exists is overwritten with the fallback
                // reference.
                newFontDict.Set(kvp.Key, new PdfRef(kvp.Value, 0));
            }

            newResources.Set("Font", newFontDict);
            pageDict.Set("Resources", newResources);
        }

        /// <summary>
        /// Register an embedded TrueType CJK font subset against the Type0 font
        /// dict at <paramref name="type0ObjNum"/>. Returns the updated maxObjNum
        /// after consuming 4 new object numbers (CIDFont, FontDescriptor,
        /// FontFile2, ToUnicode), or the unchanged value when subsetting fails.
        /// </summary>
        private static int RegisterCjkFallbackFont(
            List<ObjectModification> fontObjMods,
            int type0ObjNum,
            int maxObjNum,
            CjkVariantUsage usage,
            string variantResName)
        {
            // The subset is built from the glyph IDs in the order the replacer recorded them. A
            // null result makes the caller fall back to another embedding path.
            var subset = TrueTypeSubsetBuilder.TryBuild(
                usage.Font.Data, usage.OrderedGids, usage.Font.FontIndex);
            if (subset == null)
                return maxObjNum;

            // Four numbers are consumed only after the subset succeeds, which is what lets the
            // caller detect failure by an unchanged counter.
            int cidFontObjNum = ++maxObjNum;
            int fontDescriptorObjNum = ++maxObjNum;
            int fontFileObjNum = ++maxObjNum;
            int toUnicodeObjNum = ++maxObjNum;

            // For example, a font file named "My Font-Bold 2.ttf" gives the BaseFont
            // EXISCJ+MyFontBold2.
            string baseFont = "EXISCJ+" + SanitizeFontName(
                System.IO.Path.GetFileNameWithoutExtension(usage.Font.Path));

            // Type0 dict
            var type0Dict = new PdfDict();
            type0Dict.Set("Type", new PdfName("Font"));
            type0Dict.Set("Subtype", new PdfName("Type0"));
            type0Dict.Set("BaseFont", new PdfName(baseFont));
            type0Dict.Set("Encoding", new PdfName("Identity-H"));
            var descArr = new PdfArray();
            descArr.Items.Add(new PdfRef(cidFontObjNum, 0));
            type0Dict.Set("DescendantFonts", descArr);
            type0Dict.Set("ToUnicode", new PdfRef(toUnicodeObjNum, 0));

            // The Type0 dictionary takes the number the caller already reserved, so existing
            // resource references point at it.
            fontObjMods.Add(new ObjectModification
            {
                ObjNum = type0ObjNum,
                GenNum = 0,
                NewObject = type0Dict
            });

            // CIDFont dict (DW + W)
            var font = usage.Font.Program;
            // A font without a positive units-per-em value is treated as having 1000 units, which
            // leaves its widths unscaled.
            int unitsPerEm = font.UnitsPerEm > 0 ? font.UnitsPerEm : 1000;

            var cidFontDict = new PdfDict();
            cidFontDict.Set("Type", new PdfName("Font"));
            cidFontDict.Set("Subtype", new PdfName("CIDFontType2"));
            cidFontDict.Set("BaseFont", new PdfName(baseFont));
            var cidSystemInfo = new PdfDict();
            cidSystemInfo.Set("Registry", new PdfStr("Adobe", false));
            cidSystemInfo.Set("Ordering", new PdfStr("Identity", false));
            cidSystemInfo.Set("Supplement", new PdfInt(0));
            cidFontDict.Set("CIDSystemInfo", cidSystemInfo);
            cidFontDict.Set("FontDescriptor", new PdfRef(fontDescriptorObjNum, 0));
            // Identity-H + CIDToGIDMap Identity so CIDs == new subset GIDs
            cidFontDict.Set("CIDToGIDMap", new PdfName("Identity"));
            // DW gives a width of 1000 to any CID that the W array does not list.
            cidFontDict.Set("DW", new PdfInt(1000));

            // W array: one (CID [W]) pair per subset GID, widths scaled from
            // original font metrics into PDF 1/1000 em.
            var wArr = new PdfArray();
            for (int i = 0; i < usage.OrderedGids.Count; i++)
            {
                int origGid = usage.OrderedGids[i];
                int pdfWidth;
                // A missing or non-positive width falls back to 1000. Otherwise the width is
                // scaled to 1/1000 em; for example, a raw width of 1024 at 2048 units per em
                // becomes 500.
                if (!font.GlyphIdToWidth.TryGetValue(origGid, out int rawWidth) || rawWidth <= 0)
                {
                    pdfWidth = 1000;
                }
                else
                {
                    pdfWidth = (int)System.Math.Round(rawWidth * 1000.0 / unitsPerEm);
                }

                wArr.Items.Add(new PdfInt(i + 1)); // new CID = 1 + index
                var widthArr = new PdfArray();
                widthArr.Items.Add(new PdfInt(pdfWidth));
                wArr.Items.Add(widthArr);
            }
            cidFontDict.Set("W", wArr);

            fontObjMods.Add(new ObjectModification
            {
                ObjNum = cidFontObjNum,
                GenNum = 0,
                NewObject = cidFontDict
            });

            // FontDescriptor dict
            var fontDescriptorDict = new PdfDict();
            // The descriptor metrics are fixed values written for every CJK subset. They are not
            // read from the font program.
            fontDescriptorDict.Set("Type", new PdfName("FontDescriptor"));
            fontDescriptorDict.Set("FontName", new PdfName(baseFont));
            // Flags: symbolic (bit 3, value 4) — keep simple, no serif/italic/script.
            fontDescriptorDict.Set("Flags", new PdfInt(4));
            var bboxArr = new PdfArray();
            foreach (int v in new[] { -200, -250, 1100, 1000 })
                bboxArr.Items.Add(new PdfInt(v));
            fontDescriptorDict.Set("FontBBox", bboxArr);
            fontDescriptorDict.Set("ItalicAngle", new PdfReal(0));
            fontDescriptorDict.Set("Ascent", new PdfInt(880));
            fontDescriptorDict.Set("Descent", new PdfInt(-120));
            fontDescriptorDict.Set("CapHeight", new PdfInt(880));
            fontDescriptorDict.Set("StemV", new PdfInt(80));
            fontDescriptorDict.Set("FontFile2", new PdfRef(fontFileObjNum, 0));

            fontObjMods.Add(new ObjectModification
            {
                ObjNum = fontDescriptorObjNum,
                GenNum = 0,
                NewObject = fontDescriptorDict
            });

            // FontFile2 stream (FlateDecode)
            byte[] compressedFontData = FlateCodec.Compress(subset.FontData);
            var fontFileDict = new PdfDict();
            fontFileDict.Set("Filter", new PdfName("FlateDecode"));
            fontFileDict.Set("Length", new PdfInt(compressedFontData.Length));
            fontFileDict.Set("Length1", new PdfInt(subset.FontData.Length));

            fontObjMods.Add(new ObjectModification
            {
                ObjNum = fontFileObjNum,
                GenNum = 0,
                NewObject = new PdfStream(fontFileDict, compressedFontData)
            });

            // ToUnicode CMap (CID -> Unicode char)
            byte[] cmapData = BuildCidToUnicodeCMap(usage.CidToChar);
            var cmapDict = new PdfDict();
            cmapDict.Set("Length", new PdfInt(cmapData.Length));

            fontObjMods.Add(new ObjectModification
            {
                ObjNum = toUnicodeObjNum,
                GenNum = 0,
                NewObject = new PdfStream(cmapDict, cmapData)
            });

            return maxObjNum;
        }

        /// <summary>
        /// Turn the discovered font's file name (without path or extension) into
        /// a PDF name subset tag suffix. Keeps only ASCII alphanumerics.
        /// </summary>
        private static string SanitizeFontName(string name)
        {
            // An empty name, or a name with no ASCII letters or digits, becomes "CJKFont".
            // Characters outside A–Z, a–z and 0–9, including non-ASCII letters, are dropped.
            if (string.IsNullOrEmpty(name)) return "CJKFont";
            var sb = new System.Text.StringBuilder(name.Length);
            foreach (char c in name)
            {
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') ||
                    (c >= '0' && c <= '9'))
                    sb.Append(c);
            }
            return sb.Length > 0 ? sb.ToString() : "CJKFont";
        }

        /// <summary>
        /// Register an embedded TrueType fallback font into the PDF object-modification list.
        /// Builds Type0/Identity-H + CIDFontType2 + FontDescriptor + FontFile2 + ToUnicode
        /// so the replacement glyph renders regardless of the target viewer's default
        /// font and stays extractable as real Unicode text.
        /// Returns the updated maxObjNum after consuming the new objects.
        /// </summary>
        private static int RegisterUnicodeFallbackFont(
            System.Collections.Generic.List<ObjectModification> fontObjMods,
            int type0ObjNum,
            int maxObjNum,
            FallbackFontData uniData,
            TextReplacerResult replacerResult,
            string variantResName)
        {
            // This method has no failure return: four numbers are always consumed, in the order
            // CIDFont, descriptor, font file and ToUnicode.
            int cidFontObjNum = ++maxObjNum;
            int fontDescriptorObjNum = ++maxObjNum;
            int fontFileObjNum = ++maxObjNum;
            int toUnicodeObjNum = ++maxObjNum;

            // A variant with no recorded CID usage gets an empty map. That yields an empty W
            // array, an unsubsetted font file and a CMap with no character entries.
            if (!replacerResult.FallbackCidUsage.TryGetValue(
                    variantResName, out var cidToChar))
            {
                cidToChar = new System.Collections.Generic.Dictionary<int, char>();
            }

            string baseFont = "EXISFB+" + uniData.BaseFont;

            var type0Dict = new PdfDict();
            type0Dict.Set("Type", new PdfName("Font"));
            type0Dict.Set("Subtype", new PdfName("Type0"));
            type0Dict.Set("BaseFont", new PdfName(baseFont));
            type0Dict.Set("Encoding", new PdfName("Identity-H"));
            var descArr = new PdfArray();
            descArr.Items.Add(new PdfRef(cidFontObjNum, 0));
            type0Dict.Set("DescendantFonts", descArr);
            type0Dict.Set("ToUnicode", new PdfRef(toUnicodeObjNum, 0));
            fontObjMods.Add(new ObjectModification
            {
                ObjNum = type0ObjNum,
                GenNum = 0,
                NewObject = type0Dict
            });

            var cidFontDict = new PdfDict();
            cidFontDict.Set("Type", new PdfName("Font"));
            cidFontDict.Set("Subtype", new PdfName("CIDFontType2"));
            cidFontDict.Set("BaseFont", new PdfName(baseFont));
            var cidSystemInfo = new PdfDict();
            cidSystemInfo.Set("Registry", new PdfStr("Adobe", false));
            cidSystemInfo.Set("Ordering", new PdfStr("Identity", false));
            cidSystemInfo.Set("Supplement", new PdfInt(0));
            cidFontDict.Set("CIDSystemInfo", cidSystemInfo);
            cidFontDict.Set("FontDescriptor", new PdfRef(fontDescriptorObjNum, 0));
            cidFontDict.Set("CIDToGIDMap", new PdfName("Identity"));
            // Default width — glyphs get explicit widths via the CID-keyed W array
            // below, so DW matters mainly for un-mapped CIDs.
            cidFontDict.Set("DW", new PdfInt(500));

            // CIDs are sorted so that the W array lists them in ascending order.
            var sortedCids = new System.Collections.Generic.List<int>(cidToChar.Keys);
            sortedCids.Sort();
            var wArr = new PdfArray();
            foreach (int cid in sortedCids)
            {
                int pdfWidth;
                // The glyph's advance is used directly only when the character looks up to the
                // same glyph ID as the CID. Otherwise the raw advance for that glyph ID is scaled;
                // for example, 1229 at 2048 units per em rounds to 600. When neither is available,
                // the width is 500.
                if (uniData.Program.TryGetGlyph(cidToChar[cid], out int g, out int adv) && g == cid)
                {
                    pdfWidth = adv;
                }
                else if (uniData.Program.GlyphIdToWidth.TryGetValue(cid, out int rawAdv) &&
                         uniData.Program.UnitsPerEm > 0)
                {
                    pdfWidth = (int)System.Math.Round(rawAdv * 1000.0 / uniData.Program.UnitsPerEm);
                }
                else
                {
                    pdfWidth = 500;
                }
                wArr.Items.Add(new PdfInt(cid));
                var widthArr = new PdfArray();
                widthArr.Items.Add(new PdfInt(pdfWidth));
                wArr.Items.Add(widthArr);
            }
            cidFontDict.Set("W", wArr);

            fontObjMods.Add(new ObjectModification
            {
                ObjNum = cidFontObjNum,
                GenNum = 0,
                NewObject = cidFontDict
            });

            var fontDescriptorDict = new PdfDict();
            fontDescriptorDict.Set("Type", new PdfName("FontDescriptor"));
            fontDescriptorDict.Set("FontName", new PdfName(baseFont));
            fontDescriptorDict.Set("Flags", new PdfInt(uniData.Flags));
            var bboxArr = new PdfArray();
            foreach (int v in uniData.BBox) bboxArr.Items.Add(new PdfInt(v));
            fontDescriptorDict.Set("FontBBox", bboxArr);
            fontDescriptorDict.Set("ItalicAngle", new PdfReal(uniData.ItalicAngle));
            fontDescriptorDict.Set("Ascent", new PdfInt(uniData.Ascent));
            fontDescriptorDict.Set("Descent", new PdfInt(uniData.Descent));
            fontDescriptorDict.Set("CapHeight", new PdfInt(uniData.CapHeight));
            fontDescriptorDict.Set("StemV", new PdfInt(uniData.StemV));
            fontDescriptorDict.Set("FontFile2", new PdfRef(fontFileObjNum, 0));

            fontObjMods.Add(new ObjectModification
            {
                ObjNum = fontDescriptorObjNum,
                GenNum = 0,
                NewObject = fontDescriptorDict
            });

            // Subsetting here keeps the original glyph IDs, so CIDs stay equal to GIDs under the
            // Identity map. The subset replaces the full font only when it is non-null and
            // strictly smaller.
            byte[] sourceForEmbed = uniData.FontFile;
            if (cidToChar.Count > 0)
            {
                byte[] subset = TrueTypeSubsetBuilder.TryBuildPreservingGids(
                    sourceForEmbed, cidToChar.Keys, 0);
                if (subset != null && subset.Length < sourceForEmbed.Length)
                    sourceForEmbed = subset;
            }

            byte[] compressedFontData = FlateCodec.Compress(sourceForEmbed);
            var fontFileDict = new PdfDict();
            fontFileDict.Set("Filter", new PdfName("FlateDecode"));
            fontFileDict.Set("Length", new PdfInt(compressedFontData.Length));
            fontFileDict.Set("Length1", new PdfInt(sourceForEmbed.Length));

            fontObjMods.Add(new ObjectModification
            {
                ObjNum = fontFileObjNum,
                GenNum = 0,
                NewObject = new PdfStream(fontFileDict, compressedFontData)
            });

            // The same CID-to-character map drives both the W array and the ToUnicode stream, so
            // both list exactly the same CIDs.
            byte[] cmapData = BuildCidToUnicodeCMap(cidToChar);
            var cmapDict = new PdfDict();
            cmapDict.Set("Length", new PdfInt(cmapData.Length));

            fontObjMods.Add(new ObjectModification
            {
                ObjNum = toUnicodeObjNum,
                GenNum = 0,
                NewObject = new PdfStream(cmapDict, cmapData)
            });

            return maxObjNum;
        }

        /// <summary>
        /// Build a ToUnicode CMap stream (CID → UTF-16) that maps each used CID back to Unicode.
        /// </summary>
        private static byte[] BuildCidToUnicodeCMap(
            System.Collections.Generic.Dictionary<int, char> usage)
        {
            // Sorting the keys gives the CMap a stable, ascending order of entries.
            var keys = new System.Collections.Generic.List<int>(usage.Keys);
            keys.Sort();

            var sb = new System.Text.StringBuilder();
            sb.Append("/CIDInit /ProcSet findresource begin\n");
            sb.Append("12 dict begin\n");
            sb.Append("begincmap\n");
            sb.Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n");
            sb.Append("/CMapName /Adobe-Identity-UCS def\n");
            sb.Append("/CMapType 2 def\n");
            // The two-byte codespace matches Identity-H, where each CID is written as two bytes.
            sb.Append("1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");

            // The PDF CMap format allows at most 100 entries per beginbfchar block, so the entries
            // are split into blocks. For example, 250 keys give blocks of 100, 100 and 50.
            const int groupSize = 100;
            for (int i = 0; i < keys.Count; i += groupSize)
            {
                int groupEnd = Math.Min(i + groupSize, keys.Count);
                int count = groupEnd - i;
                sb.Append(count).Append(" beginbfchar\n");
                for (int j = i; j < groupEnd; j++)
                {
                    // Each line maps a CID to one UTF-16 code unit. For example, CID 31 mapped to
                    // 'A' is written as <001F> <0041>.
                    sb.AppendFormat("<{0:X4}> <{1:X4}>\n", keys[j], (int)usage[keys[j]]);
                }
                sb.Append("endbfchar\n");
            }

            sb.Append("endcmap\n");
            sb.Append("CMapName currentdict /CMap defineresource pop\n");
            sb.Append("end\nend\n");

            return System.Text.Encoding.ASCII.GetBytes(sb.ToString());
        }

        /// <summary>
        /// Build a simple ToUnicode CMap that maps WinAnsiEncoding character codes (bytes)
        /// to Unicode: 0x20-0x7E and 0xA0-0xFF map directly, and the 0x80-0x9F specials
        /// map to their Unicode codepoints.
        /// This ensures text extraction works correctly.
        /// </summary>
        private static byte[] BuildWinAnsiToUnicodeCMap()
        {
            // WinAnsi codes whose Unicode codepoint differs from the byte value
            var overrides = new (int b, int unicode)[]
            {
                (0x80, 0x20AC), (0x82, 0x201A), (0x83, 0x0192), (0x84, 0x201E),
                (0x85, 0x2026), (0x86, 0x2020), (0x87, 0x2021), (0x88, 0x02C6),
                (0x89, 0x2030), (0x8A, 0x0160), (0x8B, 0x2039), (0x8C, 0x0152),
                (0x8E, 0x017D),
                (0x91, 0x2018), (0x92, 0x2019), (0x93, 0x201C), (0x94, 0x201D),
                (0x95, 0x2022), (0x96, 0x2013), (0x97, 0x2014), (0x98, 0x02DC),
                (0x99, 0x2122), (0x9A, 0x0161), (0x9B, 0x203A), (0x9C, 0x0153),
                (0x9E, 0x017E), (0x9F, 0x0178),
            };

            var sb = new System.Text.StringBuilder();
            sb.Append("/CIDInit /ProcSet findresource begin\n");
            sb.Append("12 dict begin\n");
            sb.Append("begincmap\n");
            sb.Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n");
            sb.Append("/CMapName /Adobe-Identity-UCS def\n");
            sb.Append("/CMapType 2 def\n");
            // Here the codespace is one byte, matching the single-byte WinAnsi codes used by the
            // fallback fonts.
            sb.Append("1 begincodespacerange\n<00> <FF>\nendcodespacerange\n");
            // Map 0x20-0x7E and 0xA0-0xFF identity
            sb.Append("2 beginbfrange\n");
            // Both ranges map each code to the Unicode value equal to itself. Codes below 0x20,
            // 0x7F and any 0x80–0x9F code missing from the table below get no mapping.
            sb.Append("<20> <7E> <0020>\n");
            sb.Append("<A0> <FF> <00A0>\n");
            sb.Append("endbfrange\n");
            // Map special WinAnsi characters
            sb.Append(overrides.Length).Append(" beginbfchar\n");
            foreach (var (b, unicode) in overrides)
            {
                sb.AppendFormat("<{0:X2}> <{1:X4}>\n", b, unicode);
            }
            sb.Append("endbfchar\n");
            sb.Append("endcmap\n");
            sb.Append("CMapName currentdict /CMap defineresource pop\n");
            sb.Append("end\nend\n");

            return System.Text.Encoding.ASCII.GetBytes(sb.ToString());
        }

        private static void EnsureReady()
        {
            // Every Execute overload calls this before any argument checks, and the async
            // overloads reach it through Execute.
            Seltevan.PdfEditor.Licensing.LicenseGuard.EnsureInitialized();
        }

        /// <summary>
        /// Enforces the trial/license page limit for a document with the given page count.
        /// </summary>
        public static void EnforcePageLimit(int pageCount)
        {
            // This is public, so callers can check the page limit separately. ExecuteCore calls it
            // after loading and before any replacement work.
            Seltevan.PdfEditor.Licensing.LicenseGuard.EnforcePageLimit(pageCount);
        }
    }
}
