/*
 * Checks PDF bytes against a fixed set of PDF/A rules and rewrites documents to repair the
 * violations it can. Every public Validate, Convert and async entry point reduces its input to a
 * byte array and passes it to ValidateCore or ConvertCore. The async forms run the synchronous
 * ones on the thread pool. ValidateCore loads the document, inspects the catalog, trailer, info
 * dictionary and page font resources, and records each problem as a coded violation that is marked
 * as auto-fixable or not. ConvertCore runs that validation first, copies every in-use object into
 * a new writer while editing the catalog, info dictionary, pages and names dictionary as the
 * fixable codes require, appends new metadata, ICC and output-intent objects, and then builds a
 * fresh trailer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Seltevan.PdfEditor.Engine;

namespace Seltevan.PdfEditor
{
    /// <summary>
    /// Provides PDF/A validation and conversion suitable for long-term archival.
    /// Supports PDF/A-1b (ISO 19005-1), PDF/A-2b (ISO 19005-2), and PDF/A-3b (ISO 19005-3).
    /// </summary>
    public static class PdfAConverter
    {
        // ── Validate ─────────────────────────────────────────────────

        public static PdfAValidationResult Validate(string path,
            PdfALevel level = PdfALevel.PdfA2b)
        {
            // An empty path is rejected with ArgumentNullException just like a null one, and the
            // whole file is read into memory before loading.
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException(nameof(path));
            byte[] data = System.IO.File.ReadAllBytes(path);
            return ValidateCore(data, level);
        }

        /// <summary>
        /// Validates bytes already in memory; the array is handed straight to ValidateCore.
        /// </summary>
        public static PdfAValidationResult Validate(byte[] pdfData,
            PdfALevel level = PdfALevel.PdfA2b)
        {
            if (pdfData == null) throw new ArgumentNullException(nameof(pdfData));
            return ValidateCore(pdfData, level);
        }

        /// <summary>
        /// The stream is read from its current position to its end into a memory buffer; it is
        /// neither rewound nor disposed here.
        /// </summary>
        public static PdfAValidationResult Validate(Stream stream,
            PdfALevel level = PdfALevel.PdfA2b)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            byte[] data;
            using (var ms = new MemoryStream())
            { stream.CopyTo(ms); data = ms.ToArray(); }
            return ValidateCore(data, level);
        }

        // ── Convert ──────────────────────────────────────────────────

        public static byte[] Convert(byte[] inputData,
            PdfALevel level = PdfALevel.PdfA2b)
        {
            // License initialization runs before the argument check, so even a null input goes
            // through it first.
            EnsureReady();
            if (inputData == null) throw new ArgumentNullException(nameof(inputData));
            byte[] output;
            // When the input is already compliant, the returned array is the very array passed in,
            // not a copy.
            ConvertCore(inputData, level, out output);
            return output;
        }

        /// <summary>
        /// Reads the whole file, converts it and returns the new bytes without writing anything to
        /// disk.
        /// </summary>
        public static byte[] Convert(string inputPath,
            PdfALevel level = PdfALevel.PdfA2b)
        {
            EnsureReady();
            if (string.IsNullOrEmpty(inputPath)) throw new ArgumentNullException(nameof(inputPath));
            byte[] data = System.IO.File.ReadAllBytes(inputPath);
            byte[] output;
            ConvertCore(data, level, out output);
            return output;
        }

        /// <summary>
        /// The output file is written only after conversion returns, so an exception from
        /// ConvertCore leaves outputPath untouched. Input and output may name the same file because
        /// the input is fully read first.
        /// </summary>
        public static void Convert(string inputPath, string outputPath,
            PdfALevel level = PdfALevel.PdfA2b)
        {
            EnsureReady();
            if (string.IsNullOrEmpty(inputPath)) throw new ArgumentNullException(nameof(inputPath));
            if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException(nameof(outputPath));
            byte[] data = System.IO.File.ReadAllBytes(inputPath);
            byte[] output;
            ConvertCore(data, level, out output);
            System.IO.File.WriteAllBytes(outputPath, output);
        }

        /// <summary>
        /// Buffers the stream from its current position into memory before conversion, like the
        /// validating stream overload.
        /// </summary>
        public static byte[] Convert(Stream input,
            PdfALevel level = PdfALevel.PdfA2b)
        {
            EnsureReady();
            if (input == null) throw new ArgumentNullException(nameof(input));
            byte[] data;
            using (var ms = new MemoryStream()) { input.CopyTo(ms); data = ms.ToArray(); }
            byte[] output;
            ConvertCore(data, level, out output);
            return output;
        }

        // ── Async ────────────────────────────────────────────────────

        public static Task<PdfAValidationResult> ValidateAsync(string path,
            PdfALevel level = PdfALevel.PdfA2b, CancellationToken cancellationToken = default)
        {
            // The token is only passed to Task.Run, so it can keep the work from starting but is
            // not observed once validation is running.
            return Task.Run(() => Validate(path, level), cancellationToken);
        }

        public static Task<PdfAValidationResult> ValidateAsync(byte[] pdfData,
            PdfALevel level = PdfALevel.PdfA2b, CancellationToken cancellationToken = default)
        {
            return Task.Run(() => Validate(pdfData, level), cancellationToken);
        }

        public static Task<byte[]> ConvertAsync(byte[] inputData,
            PdfALevel level = PdfALevel.PdfA2b, CancellationToken cancellationToken = default)
        {
            // Cancellation works the same way as in the validating wrappers, and license
            // initialization happens on the worker thread inside Convert.
            return Task.Run(() => Convert(inputData, level), cancellationToken);
        }

        public static Task<byte[]> ConvertAsync(string inputPath,
            PdfALevel level = PdfALevel.PdfA2b, CancellationToken cancellationToken = default)
        {
            return Task.Run(() => Convert(inputPath, level), cancellationToken);
        }

        public static Task ConvertAsync(string inputPath, string outputPath,
            PdfALevel level = PdfALevel.PdfA2b, CancellationToken cancellationToken = default)
        {
            // Runs the file-to-file conversion on the thread pool; exceptions from reading,
            // converting or writing surface through the returned task.
            return Task.Run(() => Convert(inputPath, outputPath, level), cancellationToken);
        }

        // ══════════════════════════════════════════════════════════════
        //  PDF/A Validation
        // ══════════════════════════════════════════════════════════════

        private static PdfAValidationResult ValidateCore(byte[] data, PdfALevel level)
        {
            // Parsing happens before any check, so input that cannot be loaded throws from Load
            // instead of producing violations.
            PdfDocument doc = PdfDocument.Load(data);

            var result = new PdfAValidationResult { TargetLevel = level };

            // Encryption ends validation at once: the result carries only this violation and no
            // other rule is examined.
            if (doc.IsEncrypted)
            {
                result.Violations.Add(new PdfAViolation
                {
                    Code = "HAS_ENCRYPTION",
                    Message = "Document is encrypted. PDF/A forbids encryption.",
                    CanAutoFix = false
                });
                result.IsCompliant = false;
                return result;
            }

            // This is null when the trailer has no /Root reference or the reference does not
            // resolve to a dictionary. In that case the metadata, output intent, JavaScript and
            // font checks are skipped, but the trailer ID, transparency and creation date checks
            // still run.
            var catalog = ResolveCatalog(doc);

            // 1. XMP Metadata
            bool hasXmpMetadata = false;
            byte[]? xmpData = null;
            if (catalog != null)
            {
                var metaObj = catalog.Get("Metadata");
                var metaStream = doc.ResolveIfRef(metaObj) as PdfStream;
                if (metaStream != null)
                {
                    hasXmpMetadata = true;
                    // If decoding the stream's filters throws, the undecoded bytes are used, so
                    // the conformance parse still gets data and validation carries on.
                    try { xmpData = metaStream.GetDecodedData(); }
                    catch { xmpData = metaStream.RawData; }
                }
            }

            if (!hasXmpMetadata)
            {
                result.Violations.Add(new PdfAViolation
                {
                    Code = "NO_XMP",
                    Message = "Missing XMP metadata stream in document catalog.",
                    CanAutoFix = true
                });
            }

            // When there is no metadata stream, both NO_XMP and NO_PDFA_ID are added, and
            // conversion later counts two fixes for one new stream. When a stream exists but its
            // data is null, neither identification violation is added.
            if (hasXmpMetadata && xmpData != null)
            {
                var pdfaInfo = XmpMetadata.ParsePdfAConformance(xmpData);
                // Only Item1 of the parsed tuple is consulted; the message treats it as whether
                // part and conformance identification was found.
                if (!pdfaInfo.Item1)
                {
                    result.Violations.Add(new PdfAViolation
                    {
                        Code = "NO_PDFA_ID",
                        Message = "XMP metadata does not contain PDF/A conformance identification " +
                                  "(pdfaid:part/conformance).",
                        CanAutoFix = true
                    });
                }
            }
            else if (!hasXmpMetadata)
            {
                result.Violations.Add(new PdfAViolation
                {
                    Code = "NO_PDFA_ID",
                    Message = "No XMP metadata present; PDF/A conformance identification is missing.",
                    CanAutoFix = true
                });
            }

            // 2. OutputIntent with ICC Profile
            bool hasOutputIntents = false;
            bool hasIccProfile = false;
            if (catalog != null)
            {
                // The array only has to be non-empty; its entries are then scanned for an output
                // intent whose /DestOutputProfile resolves to a stream.
                var outputIntentsObj = doc.ResolveIfRef(catalog.Get("OutputIntents"));
                var outputIntents = outputIntentsObj as PdfArray;
                if (outputIntents != null && outputIntents.Count > 0)
                {
                    hasOutputIntents = true;
                    foreach (var oiObj in outputIntents.Items)
                    {
                        // Entries that are not dictionaries are skipped, and the scan stops at the
                        // first intent that has a profile stream.
                        var oiDict = doc.ResolveIfRef(oiObj) as PdfDict;
                        if (oiDict == null) continue;
                        var destProfile = doc.ResolveIfRef(oiDict.Get("DestOutputProfile"));
                        if (destProfile is PdfStream) { hasIccProfile = true; break; }
                    }
                }
            }

            if (!hasOutputIntents)
            {
                result.Violations.Add(new PdfAViolation
                {
                    Code = "NO_OUTPUT_INTENT",
                    Message = "Missing /OutputIntents array in document catalog.",
                    CanAutoFix = true
                });
            }

            // As with the metadata pair, an absent /OutputIntents array produces both
            // NO_OUTPUT_INTENT and NO_ICC_PROFILE.
            if (hasOutputIntents && !hasIccProfile)
            {
                result.Violations.Add(new PdfAViolation
                {
                    Code = "NO_ICC_PROFILE",
                    Message = "Output intent does not contain an ICC color profile.",
                    CanAutoFix = true
                });
            }
            else if (!hasOutputIntents)
            {
                result.Violations.Add(new PdfAViolation
                {
                    Code = "NO_ICC_PROFILE",
                    Message = "No output intent present; ICC color profile is required for PDF/A.",
                    CanAutoFix = true
                });
            }

            // 3. JavaScript Detection
            if (catalog != null)
            {
                // Any one of four signals counts: an /OpenAction whose /S is JavaScript, any
                // catalog /AA entry, a /JavaScript entry in the names dictionary, or an /AA entry
                // on any page.
                bool hasJavaScript = false;

                var openActionObj = doc.ResolveIfRef(catalog.Get("OpenAction"));
                var openAction = openActionObj as PdfDict;
                if (openAction != null)
                {
                    string? openActionS = openAction.GetName("S");
                    if (openActionS == "JavaScript")
                        hasJavaScript = true;
                }

                // A catalog /AA entry is enough by itself; the actions inside it are not
                // inspected.
                if (catalog.Get("AA") != null)
                    hasJavaScript = true;

                var namesObj = doc.ResolveIfRef(catalog.Get("Names"));
                var namesDict = namesObj as PdfDict;
                if (namesDict != null)
                {
                    if (doc.ResolveIfRef(namesDict.Get("JavaScript")) != null)
                        hasJavaScript = true;
                }

                // Pages are walked only when no catalog-level signal was found, and the walk stops
                // at the first page that has /AA.
                if (!hasJavaScript)
                {
                    foreach (var page in doc.Pages)
                    {
                        if (page.PageDict.Get("AA") != null)
                        {
                            hasJavaScript = true;
                            break;
                        }
                    }
                }

                if (hasJavaScript)
                {
                    result.Violations.Add(new PdfAViolation
                    {
                        Code = "HAS_JAVASCRIPT",
                        Message = "Document contains JavaScript actions, which are forbidden in PDF/A.",
                        CanAutoFix = true
                    });
                }
            }

            // 4. Document ID in trailer
            var trailerId = doc.Trailer.Get("ID") as PdfArray;
            // The trailer /ID is read directly, without resolving an indirect reference, and it
            // must be an array with at least two entries.
            if (trailerId == null || trailerId.Count < 2)
            {
                result.Violations.Add(new PdfAViolation
                {
                    Code = "NO_DOCUMENT_ID",
                    Message = "Missing /ID array in trailer. PDF/A requires a document identifier.",
                    CanAutoFix = true
                });
            }

            // 5. Embedded Fonts
            if (catalog != null)
            {
                // Font checks only add violations; they never stop validation.
                CheckUnembeddedFonts(doc, result);
            }

            // 5b. PDF/A Level U — Unicode mappings check
            if (IsUVariant(level) && catalog != null)
            {
                // Runs only for the U levels and adds Unicode-mapping violations on top of the
                // embedding check.
                CheckMissingUnicodeMappings(doc, result);
            }

            // 6. Transparency (PDF/A-1b specific)
            if (level == PdfALevel.PdfA1b)
            {
                // At most one HAS_TRANSPARENCY violation is recorded, because the loop breaks at
                // the first page whose /Group has subtype Transparency. Levels other than 1b skip
                // this check entirely.
                foreach (var page in doc.Pages)
                {
                    var groupObj = doc.ResolveIfRef(page.PageDict.Get("Group"));
                    var group = groupObj as PdfDict;
                    if (group != null)
                    {
                        string? gs = group.GetName("S");
                        if (gs == "Transparency")
                        {
                            result.Violations.Add(new PdfAViolation
                            {
                                Code = "HAS_TRANSPARENCY",
                                Message = "Page uses transparency group, which is forbidden in PDF/A-1b.",
                                CanAutoFix = false
                            });
                            break;
                        }
                    }
                }
            }

            // 7. Info dictionary /CreationDate
            bool hasCreationDate = false;
            // A document with no info dictionary and one with an empty or absent CreationDate
            // string both lead to the same violation.
            var infoDict = doc.GetInfoDict();
            if (infoDict != null)
            {
                var creationDate = doc.GetInfoString(infoDict, "CreationDate");
                if (!string.IsNullOrEmpty(creationDate))
                    hasCreationDate = true;
            }

            if (!hasCreationDate)
            {
                result.Violations.Add(new PdfAViolation
                {
                    Code = "MISSING_CREATION_DATE",
                    Message = "No /CreationDate in document info dictionary.",
                    CanAutoFix = true
                });
            }

            // The document is compliant only when there are no violations at all, fixable or not.
            result.IsCompliant = result.Violations.Count == 0;
            return result;
        }

        // ── Font embedding check ─────────────────────────────────────

        private static void CheckUnembeddedFonts(PdfDocument doc, PdfAValidationResult result)
        {
            // Fonts are de-duplicated across all pages by BaseFont, falling back to the resource
            // key, so each name is reported at most once. When two different font dictionaries
            // share a BaseFont, only the first one met is checked.
            var checkedFonts = new HashSet<string>(StringComparer.Ordinal);

            foreach (var page in doc.Pages)
            {
                var resObj = doc.ResolveIfRef(page.PageDict.Get("Resources"));
                var res = resObj as PdfDict;
                if (res == null) continue;

                var fontResObj = doc.ResolveIfRef(res.Get("Font"));
                var fontRes = fontResObj as PdfDict;
                if (fontRes == null) continue;

                // Resource entries that do not resolve to a dictionary are skipped without a
                // violation.
                foreach (var kvp in fontRes.Entries)
                {
                    var fontObj = doc.ResolveIfRef(kvp.Value);
                    var fontDict = fontObj as PdfDict;
                    if (fontDict == null) continue;

                    string fontName = fontDict.GetName("BaseFont") ?? kvp.Key;
                    if (checkedFonts.Contains(fontName)) continue;
                    checkedFonts.Add(fontName);

                    string? subtype = fontDict.GetName("Subtype");

                    PdfDict? fdDict = doc.ResolveIfRef(fontDict.Get("FontDescriptor")) as PdfDict;

                    // Type0 fonts have their FontDescriptor in the descendant font
                    if (subtype == "Type0")
                    {
                        // Only the first descendant font is consulted. If that descendant has no
                        // descriptor, fdDict becomes null even when the Type0 dictionary itself
                        // had one.
                        var descArr = doc.ResolveIfRef(fontDict.Get("DescendantFonts")) as PdfArray;
                        if (descArr != null && descArr.Count > 0)
                        {
                            var descFont = doc.ResolveIfRef(descArr[0]) as PdfDict;
                            if (descFont != null)
                                fdDict = doc.ResolveIfRef(descFont.Get("FontDescriptor")) as PdfDict;
                        }
                    }

                    // Reaching this point without a descriptor ends the check for this font; Type3
                    // and Type0 fonts in this state add nothing.
                    if (fdDict == null)
                    {
                        // Only Type1/TrueType fonts without a descriptor are flagged
                        if (subtype == "Type1" || subtype == "TrueType")
                        {
                            result.Violations.Add(new PdfAViolation
                            {
                                Code = "UNEMBEDDED_FONT",
                                Message = $"Font '{fontName}' ({subtype}) has no font descriptor and is not embedded.",
                                CanAutoFix = false
                            });
                        }
                        continue;
                    }

                    // Any one of the three font-file keys that resolves to a stream counts as
                    // embedded; the stream contents are not examined.
                    bool embedded = false;
                    if (doc.ResolveIfRef(fdDict.Get("FontFile")) is PdfStream)
                        embedded = true;
                    else if (doc.ResolveIfRef(fdDict.Get("FontFile2")) is PdfStream)
                        embedded = true;
                    else if (doc.ResolveIfRef(fdDict.Get("FontFile3")) is PdfStream)
                        embedded = true;

                    if (!embedded)
                    {
                        result.Violations.Add(new PdfAViolation
                        {
                            Code = "UNEMBEDDED_FONT",
                            Message = $"Font '{fontName}' ({subtype ?? "unknown"}) is not embedded.",
                            CanAutoFix = false
                        });
                    }
                }
            }
        }

        // ══════════════════════════════════════════════════════════════
        //  PDF/A Conversion
        // ══════════════════════════════════════════════════════════════

        private static PdfAConversionResult ConvertCore(byte[] data, PdfALevel level, out byte[] outputData)
        {
            // The input is parsed here and parsed again inside ValidateCore, so each conversion
            // loads the document twice.
            PdfDocument doc = PdfDocument.Load(data);

            // Unlike validation, encrypted input makes conversion throw instead of returning a
            // result.
            if (doc.IsEncrypted)
                throw new NotSupportedException(
                    "Encrypted PDF files are not supported. Remove the password protection and try again.");

            // The page-count check runs before any validation or writing, so an exception here
            // produces no output.
            Licensing.LicenseGuard.EnforcePageLimit(doc.PageCount);

            var validationBefore = ValidateCore(data, level);
            var conversionResult = new PdfAConversionResult { Level = level };

            // Compliant input is returned as the same array, so the output shares the caller's
            // data and no rewrite or version change takes place.
            if (validationBefore.IsCompliant)
            {
                conversionResult.Success = true;
                outputData = data;
                return conversionResult;
            }

            // Violations are split by their CanAutoFix flag. The fixable codes go into a set that
            // drives every later decision, with duplicates collapsing into one entry, while each
            // non-fixable violation is kept whole to report back.
            var fixableCodeSet = new HashSet<string>(StringComparer.Ordinal);
            var nonFixable = new List<PdfAViolation>();
            foreach (var v in validationBefore.Violations)
            {
                if (v.CanAutoFix)
                    fixableCodeSet.Add(v.Code);
                else
                    nonFixable.Add(v);
            }

            // The header version is only ever raised, never lowered. For example, a 1.5 source
            // that targets 2b becomes 1.7 while a 1.7 source keeps its version. For 1b, anything
            // below 1.4 becomes 1.4 and higher versions stay as they are.
            string outputVersion = doc.Version;
            if (level == PdfALevel.PdfA2b || level == PdfALevel.PdfA3b ||
                level == PdfALevel.PdfA2u || level == PdfALevel.PdfA3u)
            {
                if (CompareVersions(outputVersion, "1.7") < 0)
                    outputVersion = "1.7";
            }
            else if (level == PdfALevel.PdfA1b)
            {
                if (CompareVersions(outputVersion, "1.4") < 0)
                    outputVersion = "1.4";
            }

            var writer = new PdfDocumentWriter(outputVersion);

            // ── Step 1: Collect all in-use objects, skipping object-stream containers ──
            var regularEntries = new List<PdfCrossRefEntry>();
            int originalMaxObjNum = 0;
            // Free entries and object 0 are excluded; originalMaxObjNum tracks the highest in-use
            // number so that new objects can be numbered after it.
            foreach (var kvp in doc.XrefTable)
            {
                if (kvp.Value.InUse && kvp.Key > 0)
                {
                    regularEntries.Add(kvp.Value);
                    if (kvp.Key > originalMaxObjNum)
                        originalMaxObjNum = kvp.Key;
                }
            }
            // Sorting by object number makes the write order independent of the order in which the
            // table is enumerated.
            regularEntries.Sort((a, b) => a.ObjNum.CompareTo(b.ObjNum));

            var skipObjNums = new HashSet<int>();
            // An entry with a container number lives inside an object stream. The container itself
            // goes into the skip set so it is not copied, while its member objects are resolved
            // and written one by one below.
            foreach (var entry in regularEntries)
            {
                if (entry.ContainerObjNum > 0)
                    skipObjNums.Add(entry.ContainerObjNum);
            }

            // ── Step 2: Determine which PDF/A objects need to be added ──
            int catalogObjNum = doc.Trailer.GetRef("Root")?.ObjNum ?? 0;
            int infoObjNum = doc.Trailer.GetRef("Info")?.ObjNum ?? 0;

            // New objects get consecutive numbers after the highest existing one. For example, if
            // the highest is 40 and metadata, an output intent and a new info dictionary are all
            // needed, the metadata stream is 41, the ICC profile 42, the output intent 43 and the
            // info dictionary 44, and ReserveThrough receives 44.
            int nextAvailableObjNum = originalMaxObjNum + 1;
            int metadataObjNum = 0, iccObjNum = 0, outputIntentObjNum = 0, newInfoObjNum = 0;

            bool needMetadata = fixableCodeSet.Contains("NO_XMP") || fixableCodeSet.Contains("NO_PDFA_ID");
            bool needOutputIntent = fixableCodeSet.Contains("NO_OUTPUT_INTENT") ||
                                    fixableCodeSet.Contains("NO_ICC_PROFILE");
            // A new info dictionary is created only when the trailer had no /Info; an existing one
            // is edited during the copy instead.
            bool needNewInfo = fixableCodeSet.Contains("MISSING_CREATION_DATE") && infoObjNum == 0;

            if (needMetadata) metadataObjNum = nextAvailableObjNum++;
            if (needOutputIntent)
            {
                iccObjNum = nextAvailableObjNum++;
                outputIntentObjNum = nextAvailableObjNum++;
            }
            if (needNewInfo) newInfoObjNum = nextAvailableObjNum++;

            // Called before any object is written, with the highest number that will be used,
            // whether existing or new.
            writer.ReserveThrough(nextAvailableObjNum - 1);

            // ── Step 3: Write all existing regular objects ──
            var infoDictForConvert = doc.GetInfoDict();
            string? docTitle = infoDictForConvert != null ? doc.GetInfoString(infoDictForConvert, "Title") : null;
            string? docAuthor = infoDictForConvert != null ? doc.GetInfoString(infoDictForConvert, "Author") : null;
            string? docSubject = infoDictForConvert != null ? doc.GetInfoString(infoDictForConvert, "Subject") : null;
            string? docCreator = infoDictForConvert != null ? doc.GetInfoString(infoDictForConvert, "Creator") : null;
            string? docKeywords = infoDictForConvert != null ? doc.GetInfoString(infoDictForConvert, "Keywords") : null;

            foreach (var entry in regularEntries)
            {
                int objNum = entry.ObjNum;
                // Object-stream containers are dropped here because their contents are emitted as
                // separate objects.
                if (skipObjNums.Contains(objNum)) continue;

                PdfObj? obj;
                // An object that fails to resolve, or resolves to null, is left out of the output
                // instead of stopping the conversion.
                try
                {
                    obj = doc.ResolveObject(new PdfRef(objNum, entry.GenNum));
                }
                catch { continue; }
                if (obj == null) continue;

                // For the catalog: update Metadata and OutputIntents references
                if (objNum == catalogObjNum)
                {
                    // The catalog is rewritten on a copy. /Metadata and /OutputIntents are pointed
                    // at the new objects, and any existing output intents are replaced by a
                    // one-element array. A catalog object that is not a dictionary falls through
                    // to the generic handling below.
                    var catalogDict = obj as PdfDict;
                    if (catalogDict != null)
                    {
                        PdfDict updatedCatalog = CloneDict(catalogDict);
                        if (needMetadata)
                            updatedCatalog.Set("Metadata", new PdfRef(metadataObjNum));
                        if (needOutputIntent)
                        {
                            var oiArr = new PdfArray();
                            oiArr.Items.Add(new PdfRef(outputIntentObjNum));
                            updatedCatalog.Set("OutputIntents", oiArr);
                        }
                        // The catalog /OpenAction is removed here whether or not it was a
                        // JavaScript action.
                        if (fixableCodeSet.Contains("HAS_JAVASCRIPT"))
                        {
                            updatedCatalog.Entries.Remove("AA");
                            updatedCatalog.Entries.Remove("OpenAction");
                            var namesObj = doc.ResolveIfRef(updatedCatalog.Get("Names"));
                            // A direct, inline names dictionary can only be edited at this point,
                            // so its copy loses /JavaScript. An indirect one is handled when its
                            // own object number comes up in the loop.
                            if (namesObj is PdfDict && updatedCatalog.GetRef("Names") == null)
                            {
                                var originalNamesDict = updatedCatalog.Get("Names") as PdfDict;
                                if (originalNamesDict != null)
                                {
                                    var clonedNames = CloneDict(originalNamesDict);
                                    clonedNames.Entries.Remove("JavaScript");
                                    updatedCatalog.Set("Names", clonedNames);
                                }
                            }
                        }
                        writer.WriteObject(objNum, updatedCatalog);
                        continue;
                    }
                }

                // For the Info dict: set CreationDate
                if (objNum == infoObjNum && fixableCodeSet.Contains("MISSING_CREATION_DATE"))
                {
                    // The existing info dictionary is written as a copy with /CreationDate set to
                    // the current UTC time; a non-dictionary object at that number falls through.
                    var infoDict = obj as PdfDict;
                    if (infoDict != null)
                    {
                        PdfDict updatedInfo = CloneDict(infoDict);
                        string dateStr = FormatPdfDate(DateTime.UtcNow);
                        updatedInfo.Set("CreationDate", new PdfStr(dateStr));
                        writer.WriteObject(objNum, updatedInfo);
                        continue;
                    }
                }

                // For pages: remove JS actions from Additional Actions
                if (fixableCodeSet.Contains("HAS_JAVASCRIPT"))
                {
                    // Only dictionaries whose /Type is Page and that carry /AA are rewritten here;
                    // the catalog's /AA was already handled above.
                    var pageDict = obj as PdfDict;
                    if (pageDict != null && pageDict.GetName("Type") == "Page" && pageDict.Get("AA") != null)
                    {
                        PdfDict updatedPage = CloneDict(pageDict);
                        updatedPage.Entries.Remove("AA");
                        writer.WriteObject(objNum, updatedPage);
                        continue;
                    }
                }

                // For Names dictionaries: remove /JavaScript entry
                if (fixableCodeSet.Contains("HAS_JAVASCRIPT"))
                {
                    // A dictionary that holds /JavaScript is edited only if it is the object
                    // referenced by the catalog's /Names, so other dictionaries with that key are
                    // copied unchanged.
                    var namesDict = obj as PdfDict;
                    if (namesDict != null && namesDict.Get("JavaScript") != null)
                    {
                        if (IsNamesDictionary(doc, objNum))
                        {
                            PdfDict updatedNames = CloneDict(namesDict);
                            updatedNames.Entries.Remove("JavaScript");
                            writer.WriteObject(objNum, updatedNames);
                            continue;
                        }
                    }
                }

                // Default: write the object as-is
                var stream = obj as PdfStream;
                // Streams go through WriteStreamToWriter so their raw bytes are copied without
                // decoding; everything else is written as the resolved object.
                if (stream != null)
                {
                    WriteStreamToWriter(writer, objNum, stream);
                }
                else
                {
                    writer.WriteObject(objNum, obj);
                }
            }

            // ── Step 4: Write new objects (metadata, ICC, output intent, info) ──

            if (needMetadata)
            {
                // The XMP packet is built from the info strings and the target level, and the
                // catalog's /Metadata now points to it, replacing any earlier reference.
                byte[] xmpBytes = XmpMetadata.GeneratePdfAXmp(
                    docTitle, docAuthor, docSubject, docCreator, docKeywords, level);
                var metaDict = new PdfDict();
                metaDict.Set("Type", new PdfName("Metadata"));
                metaDict.Set("Subtype", new PdfName("XML"));
                writer.WriteStream(metadataObjNum, metaDict, xmpBytes, false);
                // One stream repairs NO_XMP and, when it was flagged, NO_PDFA_ID, so this can
                // count two fixes.
                conversionResult.ViolationsFixed++;
                if (fixableCodeSet.Contains("NO_PDFA_ID")) conversionResult.ViolationsFixed++;
            }

            if (needOutputIntent)
            {
                // The ICC stream declares three components to match the sRGB profile, and the
                // output intent points to it by the number reserved earlier.
                byte[] srgbProfile = IccProfile.GetSrgbProfile();
                var iccDict = new PdfDict();
                iccDict.Set("N", new PdfInt(3));
                writer.WriteStream(iccObjNum, iccDict, srgbProfile, true);

                var oiDict = new PdfDict();
                oiDict.Set("Type", new PdfName("OutputIntent"));
                // The GTS_PDFA1 subtype is used for every target level.
                oiDict.Set("S", new PdfName("GTS_PDFA1"));
                oiDict.Set("OutputConditionIdentifier", new PdfStr("sRGB IEC61966-2.1"));
                oiDict.Set("RegistryName", new PdfStr("http://www.color.org"));
                oiDict.Set("Info", new PdfStr("sRGB IEC61966-2.1"));
                oiDict.Set("DestOutputProfile", new PdfRef(iccObjNum));
                writer.WriteObject(outputIntentObjNum, oiDict);

                // Counts NO_OUTPUT_INTENT and, when it was flagged, NO_ICC_PROFILE, in the same
                // way as the metadata count.
                conversionResult.ViolationsFixed++;
                if (fixableCodeSet.Contains("NO_ICC_PROFILE")) conversionResult.ViolationsFixed++;
            }

            if (needNewInfo)
            {
                var infoDict = new PdfDict();
                // CreationDate and ModDate share one timestamp, and the dictionary also records a
                // producer name.
                string dateStr = FormatPdfDate(DateTime.UtcNow);
                infoDict.Set("CreationDate", new PdfStr(dateStr));
                infoDict.Set("ModDate", new PdfStr(dateStr));
                infoDict.Set("Producer", new PdfStr("Seltevan.PdfEditor"));
                writer.WriteObject(newInfoObjNum, infoDict);
                conversionResult.ViolationsFixed++;
            }
            else if (fixableCodeSet.Contains("MISSING_CREATION_DATE") && infoObjNum > 0)
            {
                conversionResult.ViolationsFixed++; // existing info dict was updated above
            }

            // JavaScript removal counts as a single fix however many catalog, page or names
            // entries were stripped.
            if (fixableCodeSet.Contains("HAS_JAVASCRIPT"))
                conversionResult.ViolationsFixed++;

            // ── Step 5: Build trailer and finalize output ──
            var trailerDict = new PdfDict();

            // The original /Root reference is reused because the catalog was written under its
            // original number.
            var origRoot = doc.Trailer.Get("Root");
            if (origRoot != null) trailerDict.Set("Root", origRoot);

            // The new info dictionary's reference goes into the trailer when one was created;
            // otherwise the original /Info reference carries over and points at the object copied
            // or edited above.
            if (needNewInfo)
                trailerDict.Set("Info", new PdfRef(newInfoObjNum));
            else
            {
                var origInfo = doc.Trailer.Get("Info");
                if (origInfo != null) trailerDict.Set("Info", origInfo);
            }

            // Trailer /ID
            if (fixableCodeSet.Contains("NO_DOCUMENT_ID"))
            {
                // The generated ID is derived from the input bytes, so converting the same input
                // twice yields the same identifier.
                var docId = GenerateDocumentId(data);
                trailerDict.Set("ID", docId);
                conversionResult.ViolationsFixed++;
            }
            else
            {
                var origId = doc.Trailer.Get("ID");
                if (origId != null) trailerDict.Set("ID", origId);
            }

            // Finalize receives only Root, Info and ID; no other keys from the original trailer
            // are carried over.
            outputData = writer.Finalize(trailerDict);

            // Success is judged from the violations found before conversion and is true only when
            // none of them was non-fixable. The output itself is not validated again.
            conversionResult.RemainingViolations = nonFixable;
            conversionResult.Success = conversionResult.RemainingViolations.Count == 0;

            return conversionResult;
        }

        // ── Level U specific checks ──

        private static bool IsUVariant(PdfALevel level)
        {
            // Only the 2u and 3u levels count as U variants.
            return level == PdfALevel.PdfA2u || level == PdfALevel.PdfA3u;
        }

        private static string GetConformanceLetter(PdfALevel level)
        {
            return IsUVariant(level) ? "U" : "B";
        }

        private static void CheckMissingUnicodeMappings(PdfDocument doc, PdfAValidationResult result)
        {
            // Uses the same page and font walk and the same BaseFont de-duplication as
            // CheckUnembeddedFonts, but with its own set, so one font can be reported by both
            // checks.
            var checkedFonts = new HashSet<string>(StringComparer.Ordinal);

            foreach (var page in doc.Pages)
            {
                var resObj = doc.ResolveIfRef(page.PageDict.Get("Resources"));
                var res = resObj as PdfDict;
                if (res == null) continue;

                var fontResObj = doc.ResolveIfRef(res.Get("Font"));
                var fontRes = fontResObj as PdfDict;
                if (fontRes == null) continue;

                foreach (var kvp in fontRes.Entries)
                {
                    var fontObj = doc.ResolveIfRef(kvp.Value);
                    var fontDict = fontObj as PdfDict;
                    if (fontDict == null) continue;

                    string fontName = fontDict.GetName("BaseFont") ?? kvp.Key;
                    if (checkedFonts.Contains(fontName)) continue;
                    checkedFonts.Add(fontName);

                    // Check for ToUnicode CMap
                    var toUnicode = doc.ResolveIfRef(fontDict.Get("ToUnicode"));
                    // Any font without /ToUnicode is flagged, whatever its subtype or embedding.
                    // These violations are never auto-fixable, so conversion to a U level reports
                    // failure whenever one exists.
                    if (toUnicode == null)
                    {
                        result.Violations.Add(new PdfAViolation
                        {
                            Code = "MISSING_UNICODE_MAPPING",
                            Message = "Font '" + fontName + "' does not have a /ToUnicode CMap. " +
                                      "Required for PDF/A Level U conformance.",
                            CanAutoFix = false
                        });
                    }
                }
            }
        }

        // ── Internal Helpers ──

        private static PdfDict? ResolveCatalog(PdfDocument doc)
        {
            // Returns null when the trailer has no /Root reference or the reference does not
            // resolve to a dictionary.
            PdfRef? rootRef = doc.Trailer.GetRef("Root");
            if (rootRef == null) return null;
            return doc.ResolveObject(rootRef) as PdfDict;
        }

        private static bool IsNamesDictionary(PdfDocument doc, int objNum)
        {
            // The catalog is resolved again on every call, once for each candidate object during
            // conversion.
            var catalog = ResolveCatalog(doc);
            if (catalog == null) return false;
            var namesRef = catalog.GetRef("Names");
            // Only an indirect /Names entry can match; a direct dictionary has no reference and
            // yields false.
            return namesRef != null && namesRef.ObjNum == objNum;
        }

        private static void WriteStreamToWriter(PdfDocumentWriter writer, int objNum, PdfStream stream)
        {
            // The dictionary is rebuilt so that /Length can be set to the raw byte count, which
            // matches the data because the bytes are written still encoded. For example, 1024 raw
            // bytes give /Length 1024 whatever the decoded size is.
            var dict = new PdfDict();
            foreach (var kvp in stream.Dict.Entries)
                dict.Set(kvp.Key, kvp.Value);
            if (stream.RawData != null)
                dict.Set("Length", new PdfInt(stream.RawData.Length));

            // A stream with no raw data is written with an empty body and keeps whatever /Length
            // it already had.
            writer.WriteRawStream(objNum, dict, stream.RawData ?? Array.Empty<byte>());
        }

        private static PdfDict CloneDict(PdfDict original)
        {
            // Makes a new dictionary with the same keys and values, so setting or removing keys on
            // the copy leaves the loaded object's entries as they were, while the values
            // themselves are shared.
            var clone = new PdfDict();
            foreach (var kvp in original.Entries)
                clone.Set(kvp.Key, kvp.Value);
            return clone;
        }

        private static PdfArray GenerateDocumentId(byte[] pdfData)
        {
            // The MD5 digest is 16 bytes, which gives a 32-character hex string, and that same
            // string fills both slots of the /ID array.
            string hash = BytesToHex(System.Security.Cryptography.MD5.HashData(pdfData));
            var hexStr = new PdfStr(hash, isHex: true);
            return new PdfArray { Items = { hexStr, hexStr } };
        }

        private static string BytesToHex(byte[] bytes)
        {
            // Each byte becomes two lowercase hex digits; for example, 10 becomes 0a and 255
            // becomes ff.
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        private static string FormatPdfDate(DateTime dt)
        {
            // Produces D:YYYYMMDDHHmmSS with a fixed +00'00' offset, so callers must pass a UTC
            // time. Each field is zero-padded, so month 3 becomes 03, and the invariant culture
            // keeps the digits plain.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "D:{0:D4}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}+00'00'",
                dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
        }

        private static int CompareVersions(string a, string b)
        {
            // Versions are compared as decimal numbers. A string that does not parse counts as 0
            // and so sorts below any real version. For example, comparing 1.4 with 1.7 gives -1.
            double va = 0, vb = 0;
            double.TryParse(a, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out va);
            double.TryParse(b, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out vb);
            return va.CompareTo(vb);
        }

        // ── License helpers ─────────────────────────────────────────

        private static void EnsureReady()
        {
            // Called first by every Convert overload; the Validate overloads do not call it.
            Licensing.LicenseGuard.EnsureInitialized();
        }
    }
}
