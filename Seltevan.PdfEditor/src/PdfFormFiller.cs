/*
 * Lists, fills and flattens the interactive form fields of a PDF supplied as a file, a stream or a
 * byte array. Every public overload reads its whole input into a byte array, runs the license
 * initialization and hands the bytes to GetFieldsCore, FillCore or FlattenCore. The async
 * overloads only wrap the synchronous ones in Task.Run. The core methods load a PdfDocument,
 * collect replacement dictionaries and new appearance streams keyed by object number, and pass
 * them to PdfRewriter. FillCore builds a Form XObject for each text value it fills, and when any
 * widget was filled by a split name it passes its own output through FlattenCore.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Seltevan.PdfEditor.Engine;
using Seltevan.PdfEditor.Licensing;

namespace Seltevan.PdfEditor
{
    /// <summary>
    /// Reads and fills PDF form fields (AcroForm) directly at the object and xref level
    /// for fast, memory-efficient processing of large documents.
    /// </summary>
    public static class PdfFormFiller
    {
        #region GetFields

        /// <summary>
        /// Gets the list of all form fields in a PDF file.
        /// </summary>
        public static List<PdfFormField> GetFields(string path)
        {
            // Delegates with splitting off, so each parsed field yields exactly one entry, flagged
            // when a splittable widget list was found for it.
            return GetFields(path, splitDuplicateWidgets: false);
        }

        /// <summary>
        /// Gets the list of all form fields in a PDF file. When <paramref name="splitDuplicateWidgets"/>
        /// is false (the default) fields with more than one splittable widget carry
        /// <see cref="PdfFormField.HasDuplicateWidgets"/>=true. When
        /// <paramref name="splitDuplicateWidgets"/> is true, each widget is exposed individually with a
        /// <c>_N</c> name suffix so the host can identify and address each widget separately.
        /// </summary>
        public static List<PdfFormField> GetFields(string path, bool splitDuplicateWidgets)
        {
            // Runs the license initialization before the argument checks, so even an empty path
            // reaches it; every public overload gets here first, directly or through the overload
            // it delegates to.
            EnsureReady();

            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException("path");

            // The whole file is read into memory before parsing starts, so memory use grows with
            // file size.
            byte[] data = File.ReadAllBytes(path);
            return GetFieldsCore(data, splitDuplicateWidgets);
        }

        /// <summary>
        /// Gets the list of all form fields from a stream.
        /// </summary>
        public static List<PdfFormField> GetFields(Stream stream)
        {
            return GetFields(stream, splitDuplicateWidgets: false);
        }

        /// <summary>
        /// Gets the list of all form fields from a stream. See the path overload for the
        /// semantics of <paramref name="splitDuplicateWidgets"/>.
        /// </summary>
        public static List<PdfFormField> GetFields(Stream stream, bool splitDuplicateWidgets)
        {
            EnsureReady();

            if (stream == null)
                throw new ArgumentNullException("stream");

            // Copies from the stream's current position to its end; the caller's stream is neither
            // rewound nor disposed, so a stream already read past its start yields only the
            // remaining bytes.
            byte[] data;
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                data = ms.ToArray();
            }
            return GetFieldsCore(data, splitDuplicateWidgets);
        }

        /// <summary>
        /// Gets the list of all form fields from an in-memory byte array.
        /// Use this overload when the host application already has the PDF
        /// bytes loaded and wants to avoid a disk round-trip.
        /// </summary>
        public static List<PdfFormField> GetFields(byte[] data)
        {
            return GetFields(data, splitDuplicateWidgets: false);
        }

        /// <summary>
        /// Gets the list of all form fields from an in-memory byte array. See the
        /// path overload for the semantics of <paramref name="splitDuplicateWidgets"/>.
        /// </summary>
        public static List<PdfFormField> GetFields(byte[] data, bool splitDuplicateWidgets)
        {
            EnsureReady();

            if (data == null)
                throw new ArgumentNullException("data");

            return GetFieldsCore(data, splitDuplicateWidgets);
        }

        #endregion

        #region Fill

        /// <summary>
        /// Fills form fields in a PDF file.
        /// Field names are matched against the fully qualified name (FullName).
        /// </summary>
        public static PdfFormFillResult Fill(string inputPath, string outputPath,
            Dictionary<string, string> fieldValues)
        {
            // A null options object is allowed: FillCore then uses Auto alignment and treats every
            // key as an ordinary field name.
            return Fill(inputPath, outputPath, fieldValues, null);
        }

        /// <summary>
        /// Fills form fields in a PDF file.
        /// When options.SplitDuplicateWidgets is true, composite names of the form "BaseName_N" are
        /// resolved to the Nth widget (one-based) of the base field; each addressed widget is
        /// rewritten with a freshly generated appearance for its text. When
        /// options.SplitDuplicateWidgets is false (or omitted) composite names are matched as
        /// ordinary field names.
        /// </summary>
        public static PdfFormFillResult Fill(string inputPath, string outputPath,
            Dictionary<string, string> fieldValues, PdfFormFillOptions options)
        {
            EnsureReady();

            if (string.IsNullOrEmpty(inputPath))
                throw new ArgumentNullException("inputPath");

            if (string.IsNullOrEmpty(outputPath))
                throw new ArgumentNullException("outputPath");

            if (fieldValues == null)
                throw new ArgumentNullException("fieldValues");

            // The input is read in full before the output is written, so inputPath and outputPath
            // may name the same file; File.WriteAllBytes replaces any existing file at outputPath.
            byte[] inputData = File.ReadAllBytes(inputPath);

            byte[] outputData;
            // When nothing had to change, FillCore hands back the input array itself as
            // outputData, so the output file is then a byte-for-byte copy of the input.
            PdfFormFillResult result = FillCore(inputData, fieldValues, options, out outputData);

            File.WriteAllBytes(outputPath, outputData);
            return result;
        }

        /// <summary>
        /// Fills form fields in a PDF stream.
        /// </summary>
        public static PdfFormFillResult Fill(Stream input, Stream output,
            Dictionary<string, string> fieldValues)
        {
            return Fill(input, output, fieldValues, null);
        }

        /// <summary>
        /// Fills form fields in a PDF stream.
        /// When options.SplitDuplicateWidgets is true, composite names of the form "BaseName_N" are
        /// resolved to the Nth widget (one-based) of the base field; each addressed widget is
        /// rewritten with a freshly generated appearance for its text. When
        /// options.SplitDuplicateWidgets is false (or omitted) composite names are matched as
        /// ordinary field names.
        /// </summary>
        public static PdfFormFillResult Fill(Stream input, Stream output,
            Dictionary<string, string> fieldValues, PdfFormFillOptions options)
        {
            EnsureReady();

            if (input == null)
                throw new ArgumentNullException("input");

            if (output == null)
                throw new ArgumentNullException("output");

            if (fieldValues == null)
                throw new ArgumentNullException("fieldValues");

            byte[] inputData;
            // As in the GetFields stream overload, input is consumed from its current position to
            // the end and is not disposed here.
            using (MemoryStream ms = new MemoryStream())
            {
                input.CopyTo(ms);
                inputData = ms.ToArray();
            }

            byte[] outputData;
            PdfFormFillResult result = FillCore(inputData, fieldValues, options, out outputData);

            // Output is written at the stream's current position; flushing, rewinding and closing
            // it are left to the caller.
            output.Write(outputData, 0, outputData.Length);
            return result;
        }

        /// <summary>
        /// Fills form fields in an in-memory PDF and returns the filled byte
        /// array. Use this overload when the host wants to keep the PDF in
        /// memory (for example, to mail it as an attachment or to store it in
        /// a database) without touching the filesystem. Field matching uses
        /// the fully qualified name (FullName) semantics, identical to the
        /// path overloads.
        /// </summary>
        public static byte[] Fill(byte[] inputData,
            Dictionary<string, string> fieldValues)
        {
            // Passes null options, so alignment is Auto and names shaped like "Name_2" are matched
            // literally.
            return Fill(inputData, fieldValues, null);
        }

        /// <summary>
        /// Fills form fields in an in-memory PDF and returns the filled byte
        /// array. When options.SplitDuplicateWidgets is true, composite names
        /// of the form "BaseName_N" are resolved to the Nth widget (one-based)
        /// of the base field; each addressed widget is rewritten with a
        /// freshly generated appearance for its text. When
        /// options.SplitDuplicateWidgets is false (or omitted) composite
        /// names are matched as ordinary field names.
        /// </summary>
        public static byte[] Fill(byte[] inputData,
            Dictionary<string, string> fieldValues, PdfFormFillOptions options)
        {
            EnsureReady();

            if (inputData == null)
                throw new ArgumentNullException("inputData");

            if (fieldValues == null)
                throw new ArgumentNullException("fieldValues");

            byte[] outputData;
            // The PdfFormFillResult is discarded in this overload, so callers that need the
            // not-found names, warnings or fill counts must use a path or stream overload.
            FillCore(inputData, fieldValues, options, out outputData);

            // This can be the very same array instance as inputData when no object had to be
            // replaced.
            return outputData;
        }

        #endregion

        #region Async

        /// <summary>
        /// Asynchronously gets all form fields from a PDF file.
        /// Runs on a background thread.
        /// </summary>
        public static Task<List<PdfFormField>> GetFieldsAsync(string path,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token is only handed to Task.Run, so it can stop the work from starting but is
            // not observed once parsing has begun; argument exceptions surface when the task is
            // awaited rather than at this call.
            return Task.Run(() => GetFields(path), cancellationToken);
        }

        /// <summary>
        /// Asynchronously gets all form fields from a PDF file. See the non-async
        /// path overload for the semantics of <paramref name="splitDuplicateWidgets"/>.
        /// </summary>
        public static Task<List<PdfFormField>> GetFieldsAsync(string path,
            bool splitDuplicateWidgets,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Run(() => GetFields(path, splitDuplicateWidgets), cancellationToken);
        }

        /// <summary>
        /// Asynchronously gets all form fields from an in-memory byte array.
        /// Runs on a background thread. Parsing is CPU-bound; the Task wrapper
        /// lets the host UI thread stay responsive while the field collection
        /// is being built.
        /// </summary>
        public static Task<List<PdfFormField>> GetFieldsAsync(byte[] data,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Run(() => GetFields(data), cancellationToken);
        }

        /// <summary>
        /// Asynchronously gets all form fields from an in-memory byte array.
        /// See the byte-array overload for the semantics of
        /// <paramref name="splitDuplicateWidgets"/>.
        /// </summary>
        public static Task<List<PdfFormField>> GetFieldsAsync(byte[] data,
            bool splitDuplicateWidgets,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Run(() => GetFields(data, splitDuplicateWidgets), cancellationToken);
        }

        /// <summary>
        /// Asynchronously fills form fields in a PDF file.
        /// </summary>
        public static Task<PdfFormFillResult> FillAsync(string inputPath, string outputPath,
            Dictionary<string, string> fieldValues,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Same cancellation behaviour as GetFieldsAsync: a fill that has started runs to
            // completion, including writing outputPath.
            return Task.Run(() => Fill(inputPath, outputPath, fieldValues), cancellationToken);
        }

        /// <summary>
        /// Asynchronously fills form fields in a PDF file. See the non-async
        /// path overload for the semantics of <paramref name="options"/>.
        /// </summary>
        public static Task<PdfFormFillResult> FillAsync(string inputPath, string outputPath,
            Dictionary<string, string> fieldValues, PdfFormFillOptions options,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Run(() => Fill(inputPath, outputPath, fieldValues, options), cancellationToken);
        }

        /// <summary>
        /// Asynchronously fills form fields in an in-memory PDF and returns
        /// the filled byte array. The non-Async byte-array overload accepts
        /// the same fieldValues dictionary and an optional Options object.
        /// </summary>
        public static Task<byte[]> FillAsync(byte[] inputData,
            Dictionary<string, string> fieldValues,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Run(() => Fill(inputData, fieldValues), cancellationToken);
        }

        /// <summary>
        /// Asynchronously fills form fields in an in-memory PDF with the
        /// specified options, returning the filled byte array.
        /// </summary>
        public static Task<byte[]> FillAsync(byte[] inputData,
            Dictionary<string, string> fieldValues, PdfFormFillOptions options,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Runs the options-aware byte-array Fill on the thread pool; the returned array may be
            // inputData itself when nothing changed.
            return Task.Run(() => Fill(inputData, fieldValues, options), cancellationToken);
        }

        #endregion

        #region Flatten

        /// <summary>
        /// Flattens all form fields in a PDF file: widget appearances are painted into the
        /// page content and the interactive form is removed.
        /// </summary>
        public static void Flatten(string inputPath, string outputPath)
        {
            EnsureReady();

            if (string.IsNullOrEmpty(inputPath))
                throw new ArgumentNullException("inputPath");

            if (string.IsNullOrEmpty(outputPath))
                throw new ArgumentNullException("outputPath");

            // Like Fill, reads the entire input before writing; FlattenCore returns the input
            // bytes unchanged when the document has no AcroForm, so the output file is then an
            // identical copy.
            byte[] outputData = FlattenCore(File.ReadAllBytes(inputPath));
            File.WriteAllBytes(outputPath, outputData);
        }

        /// <summary>
        /// Flattens all form fields in an in-memory PDF and returns the flattened byte array.
        /// </summary>
        public static byte[] Flatten(byte[] inputData)
        {
            EnsureReady();

            if (inputData == null)
                throw new ArgumentNullException("inputData");

            return FlattenCore(inputData);
        }

        /// <summary>
        /// Flattens all form fields in a PDF stream.
        /// </summary>
        public static void Flatten(Stream input, Stream output)
        {
            EnsureReady();

            if (input == null)
                throw new ArgumentNullException("input");

            if (output == null)
                throw new ArgumentNullException("output");

            byte[] inputData;
            using (MemoryStream ms = new MemoryStream())
            {
                input.CopyTo(ms);
                inputData = ms.ToArray();
            }

            byte[] outputData = FlattenCore(inputData);
            // The flattened bytes are written at the output stream's current position, and the
            // stream is left open.
            output.Write(outputData, 0, outputData.Length);
        }

        /// <summary>
        /// Asynchronously flattens all form fields in a PDF file.
        /// </summary>
        public static Task FlattenAsync(string inputPath, string outputPath,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // If the token is cancelled before the task starts, no output file is written; once
            // started, flattening and the write both complete.
            return Task.Run(() => Flatten(inputPath, outputPath), cancellationToken);
        }

        /// <summary>
        /// Asynchronously flattens all form fields in an in-memory PDF and returns
        /// the flattened byte array.
        /// </summary>
        public static Task<byte[]> FlattenAsync(byte[] inputData,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Run(() => Flatten(inputData), cancellationToken);
        }

        #endregion

        #region Core Implementation

        /// <summary>
        /// Loads the document, rejects encrypted files, applies the page-limit check and maps each
        /// parsed FormFieldInfo to a public PdfFormField, keeping the order in which
        /// FormFieldParser returned the fields.
        /// </summary>
        private static List<PdfFormField> GetFieldsCore(byte[] data, bool splitDuplicateWidgets = false)
        {
            PdfDocument doc = PdfDocument.Load(data);
            if (doc.IsEncrypted)
                throw new NotSupportedException("Encrypted PDF files are not supported. Remove the password protection and try again.");
            // The license page-limit check is given the page count before any field is parsed.
            LicenseGuard.EnforcePageLimit(doc.PageCount);
            List<FormFieldInfo> fields = FormFieldParser.Parse(doc);

            // Resolve every field's user-visible label. Best-effort: any exception here
            // is swallowed so a malformed label never breaks field enumeration.
            try { FieldLabelResolver.Resolve(doc, fields); }
            catch { }

            // Capacity is the parsed field count; with splitting on the list can grow past it,
            // because one field may add several entries.
            List<PdfFormField> result = new List<PdfFormField>(fields.Count);
            foreach (FormFieldInfo field in fields)
            {
                // A null list means the field has no splittable widgets; any non-null list sets
                // HasDuplicateWidgets to true, whether or not splitting was requested.
                List<PdfRef> widgets = DuplicateWidgetDetector.GetSplittableWidgets(doc, field);
                bool hasDuplicates = widgets != null;

                // Split names are one-based: a field "Address" with three splittable widgets
                // yields "Address_1", "Address_2" and "Address_3", the same composite names
                // FillCore accepts when SplitDuplicateWidgets is on.
                if (splitDuplicateWidgets && widgets != null)
                {
                    // Emit one entry per widget with a _N name suffix so the host can fill
                    // each widget separately.
                    for (int i = 0; i < widgets.Count; i++)
                    {
                        // Each split entry repeats the parent field's type, current value and
                        // read-only flag; a null DisplayName stays null instead of becoming "
                        // (1)", and every entry gets its own copy of the option list, or an empty
                        // list when the field has none.
                        result.Add(new PdfFormField
                        {
                            Name = field.FullName + "_" + (i + 1),
                            DisplayName = field.DisplayName != null ? field.DisplayName + " (" + (i + 1) + ")" : null,
                            Type = MapFieldType(field.FieldType, field.Flags),
                            Value = field.CurrentValue,
                            Options = field.Options != null ? new List<string>(field.Options) : new List<string>(),
                            IsReadOnly = field.IsReadOnly,
                            HasDuplicateWidgets = true,
                        });
                    }
                    continue;
                }

                // On the unsplit path HasDuplicateWidgets tells the host that calling again with
                // splitting on would expose separate per-widget names for this field.
                result.Add(new PdfFormField
                {
                    Name = field.FullName,
                    DisplayName = field.DisplayName,
                    Type = MapFieldType(field.FieldType, field.Flags),
                    Value = field.CurrentValue,
                    Options = field.Options != null ? new List<string>(field.Options) : new List<string>(),
                    IsReadOnly = field.IsReadOnly,
                    HasDuplicateWidgets = hasDuplicates,
                });
            }
            return result;
        }

        /// <summary>
        /// Applies fieldValues in two passes, split-name requests first and ordinary names second,
        /// collecting every replaced dictionary and new stream in objectMods; modifiedObjects keeps
        /// an object from being queued twice, and nextObjNum numbers the new appearance streams.
        /// Counters and name lists in the result are updated as each request is resolved, and bytes
        /// are produced only at the end.
        /// </summary>
        private static PdfFormFillResult FillCore(byte[] data,
            Dictionary<string, string> fieldValues, PdfFormFillOptions options, out byte[] outputData)
        {
            // Auto lets each widget's own /Q, or its parent's, decide alignment; any other option
            // value overrides /Q both for drawing and in the /Q written back.
            PdfFormFieldAlignment defaultAlignment = options?.TextAlignment ?? PdfFormFieldAlignment.Auto;

            PdfDocument doc = PdfDocument.Load(data);
            if (doc.IsEncrypted)
                throw new NotSupportedException("Encrypted PDF files are not supported. Remove the password protection and try again.");
            LicenseGuard.EnforcePageLimit(doc.PageCount);
            PdfFormFillResult result = new PdfFormFillResult();

            List<FormFieldInfo> fields = FormFieldParser.Parse(doc);

            // With no requests or no fields, every requested name is reported as not found and the
            // input array is returned unchanged, so no AcroForm or catalog edits happen; an empty
            // fieldValues gives a result with all counts at zero.
            if (fieldValues.Count == 0 || fields.Count == 0)
            {
                foreach (KeyValuePair<string, string> kvp in fieldValues)
                {
                    result.FieldsNotFound++;
                    result.NotFoundFieldNames.Add(kvp.Key);
                }
                outputData = data;
                return result;
            }

            // Matching is case-insensitive; when two fields share a full name, or differ only in
            // case, the first one parsed wins, and a field with an empty FullName can never be
            // addressed.
            Dictionary<string, FormFieldInfo> lookup = new Dictionary<string, FormFieldInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (FormFieldInfo f in fields)
            {
                if (string.IsNullOrEmpty(f.FullName)) continue;
                if (!lookup.ContainsKey(f.FullName))
                    lookup[f.FullName] = f;
            }

            // Holds replacement dictionaries and new appearance streams by object number, in the
            // order they were produced.
            List<ObjectModification> objectMods = new List<ObjectModification>();
            // Guards against queuing two replacements for the same object across the split pass,
            // the normal pass and the kid loops.
            HashSet<int> modifiedObjects = new HashSet<int>();
            // Created lazily, only when a left-aligned text value first needs its left-origin
            // query.
            FormFieldOverlapDetector overlapDetector = null;

            // Scan existing objects to find the next free object number used for any new
            // Form XObject appearance streams.
            int nextObjNum = 0;
            // nextObjNum starts one past the highest object number in the cross-reference table:
            // with objects 1 to 57 present the first new appearance stream is object 58, the next
            // 59; an empty table starts at 1.
            foreach (KeyValuePair<int, PdfCrossRefEntry> kv in doc.XrefTable)
                if (kv.Key > nextObjNum) nextObjNum = kv.Key;
            nextObjNum++;

            // The AcroForm /DA is the last fallback for fields and widgets without their own, and
            // the /DR /Font dictionary becomes the font resources of every generated appearance
            // stream.
            PdfDict acroForm = FormFieldParser.GetAcroForm(doc);

            // Extract the AcroForm default appearance and /DR /Font dictionary so generated
            // appearance streams can reuse the form's font resources.
            string acroFormDA = null;
            PdfObj drFontDict = null;
            if (acroForm != null)
            {
                PdfStr daStr = acroForm.Get("DA") as PdfStr;
                if (daStr != null) acroFormDA = daStr.Value;
                PdfDict drDict = doc.ResolveIfRef(acroForm.Get("DR")) as PdfDict;
                if (drDict != null)
                    drFontDict = doc.ResolveIfRef(drDict.Get("Font"));
            }

            // Without this option every key, including one shaped like "Name_2", goes straight to
            // normalRequests and is matched literally.
            bool splitDuplicates = options?.SplitDuplicateWidgets ?? false;

            // Separate composite (split-widget) requests from ordinary ones.
            Dictionary<string, Dictionary<int, string>> splitRequests =
                new Dictionary<string, Dictionary<int, string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> normalRequests = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            bool hasSplitFields = false;

            if (splitDuplicates)
            {
                foreach (var kvp in fieldValues)
                {
                    string name = kvp.Key;
                    string value = kvp.Value;
                    string baseName;
                    int oneBasedIndex;
                    bool isSplit = false;
                    // A key is a split request only when it parses into a base name and index, and
                    // that base field exists and has splittable widgets; otherwise it falls
                    // through as an ordinary name, so a field literally named "Total_2" still
                    // fills normally when there is no "Total" with splittable widgets.
                    if (DuplicateWidgetDetector.TryParseSplitName(name, out baseName, out oneBasedIndex))
                    {
                        FormFieldInfo baseField;
                        if (lookup.TryGetValue(baseName, out baseField)
                            && DuplicateWidgetDetector.GetSplittableWidgets(doc, baseField) != null)
                        {
                            Dictionary<int, string> inner;
                            if (!splitRequests.TryGetValue(baseName, out inner))
                            {
                                inner = new Dictionary<int, string>();
                                splitRequests[baseName] = inner;
                            }
                            // Stored zero-based, so "Phone_2" lands at index 1; keys that differ
                            // only in the case of the base name land on the same slot, and the one
                            // enumerated last wins.
                            inner[oneBasedIndex - 1] = value;
                            isSplit = true;
                        }
                    }
                    // Anything not taken as a split request is matched against full names in the
                    // normal pass.
                    if (!isSplit)
                        normalRequests[name] = value;
                }
                hasSplitFields = splitRequests.Count > 0;
            }
            else
            {
                // normalRequests is case-insensitive, so keys that differ only in case collapse to
                // the value enumerated last.
                foreach (var kvp in fieldValues)
                    normalRequests[kvp.Key] = kvp.Value;
            }

            // Flatten the result whenever any widget was split-filled.
            bool flattenFields = hasSplitFields;

            // Process split-fill first: each addressed widget gets its own appearance stream
            // (text) or appearance state (buttons). Then process normal-fill fields.
            foreach (var splitEntry in splitRequests)
            {
                // The base field is looked up again because splitRequests only holds names; a base
                // that no longer resolves or yields no splittable widgets is skipped without being
                // reported.
                string baseName = splitEntry.Key;
                Dictionary<int, string> wantedIndices = splitEntry.Value;

                FormFieldInfo baseField;
                if (!lookup.TryGetValue(baseName, out baseField))
                    continue;

                List<PdfRef> widgets = DuplicateWidgetDetector.GetSplittableWidgets(doc, baseField);
                if (widgets == null)
                    continue;

                // Button widgets get no new appearance stream: only each addressed widget's /AS is
                // switched, and the parent field's /V is left as it was.
                if (baseField.FieldType == "Btn")
                {
                    foreach (var widgetEntry in wantedIndices)
                    {
                        int idx = widgetEntry.Key;
                        string onState = widgetEntry.Value;

                        // An index outside the widget list, such as "Choice_5" for a field with
                        // three widgets, or "Choice_0" which becomes -1, is reported under its
                        // one-based composite name as not found.
                        if (idx < 0 || idx >= widgets.Count)
                        {
                            result.NotFoundFieldNames.Add(baseName + "_" + (idx + 1));
                            result.FieldsNotFound++;
                            continue;
                        }

                        PdfRef widgetRef = widgets[idx];
                        // A widget already replaced earlier in this pass is skipped silently,
                        // counted neither as filled nor as not found.
                        if (modifiedObjects.Contains(widgetRef.ObjNum))
                            continue;

                        PdfDict widgetDict = doc.ResolveObject(widgetRef) as PdfDict;
                        if (widgetDict == null) continue;

                        // ResolveKidButtonState turns the requested value into one of this
                        // widget's own appearance state names, or into Off.
                        string kidState = ResolveKidButtonState(widgetDict, onState, doc);

                        // The copy is what gets queued, so the loaded document's dictionary stays
                        // as parsed; the copy differs only in /AS.
                        PdfDict newWidget = CloneDict(widgetDict);
                        newWidget.Set("AS", new PdfName(kidState));

                        objectMods.Add(new ObjectModification
                        {
                            ObjNum = widgetRef.ObjNum,
                            GenNum = widgetRef.GenNum,
                            NewObject = newWidget,
                        });
                        modifiedObjects.Add(widgetRef.ObjNum);
                        result.FieldsFilled++;
                        result.FilledFieldNames.Add(baseName + "_" + (idx + 1));
                    }
                    continue;
                }

                // Only text and choice fields can be split-filled with text; any other type gets a
                // warning and each of its requested indices is counted as not found.
                if (baseField.FieldType != "Tx" && baseField.FieldType != "Ch")
                {
                    result.Warnings.Add("Cannot split-fill field '" + baseName + "' (type " + baseField.FieldType + "); skipped.");
                    foreach (KeyValuePair<int, string> e in wantedIndices)
                    {
                        result.NotFoundFieldNames.Add(baseName + "_" + (e.Key + 1));
                        result.FieldsNotFound++;
                    }
                    continue;
                }

                // Appearance-string precedence is the widget's /DA, then the base field's /DA,
                // then the AcroForm /DA; alignment likewise prefers the widget's /Q over the
                // field's.
                string baseDA = (baseField.FieldDict.Get("DA") as PdfStr)?.Value ?? acroFormDA;
                long? baseAlignment = baseField.FieldDict.GetInt("Q");

                foreach (var widgetEntry in wantedIndices)
                {
                    int idx = widgetEntry.Key;
                    string widgetValue = widgetEntry.Value;
                    if (idx < 0 || idx >= widgets.Count)
                    {
                        result.NotFoundFieldNames.Add(baseName + "_" + (idx + 1));
                        result.FieldsNotFound++;
                        continue;
                    }
                    // An empty value leaves the widget untouched and is counted neither as filled
                    // nor as not found.
                    if (string.IsNullOrEmpty(widgetValue))
                        continue;

                    PdfRef widgetRef = widgets[idx];
                    if (modifiedObjects.Contains(widgetRef.ObjNum))
                        continue;

                    PdfDict widgetDict = doc.ResolveObject(widgetRef) as PdfDict;
                    if (widgetDict == null) continue;

                    // A widget without a four-number /Rect gets no appearance and is skipped
                    // silently.
                    PdfArray widgetRect = doc.ResolveIfRef(widgetDict.Get("Rect")) as PdfArray;
                    if (widgetRect == null || widgetRect.Count < 4)
                        continue;

                    string widgetDA = (widgetDict.Get("DA") as PdfStr)?.Value ?? baseDA;

                    long? widgetAlignment = widgetDict.GetInt("Q");
                    PdfFormFieldAlignment resolvedWidgetAlignment = ResolveAlignment(widgetAlignment ?? baseAlignment, defaultAlignment);

                    PdfArray rectToUse = widgetRect;
                    bool needsExtended = false;
                    if (resolvedWidgetAlignment == PdfFormFieldAlignment.Left)
                    {
                        if (overlapDetector == null)
                            overlapDetector = new FormFieldOverlapDetector(doc);

                        // For left-aligned text the overlap detector reports where text may start
                        // inside the rectangle; a result above the 2-point inset moves the left
                        // edge right by the excess, so a leftOrigin of 5 adds 3 to x0.
                        double leftOrigin = overlapDetector.GetLeftOriginInBBox(
                            widgetRef.ObjNum,
                            GetNumber(widgetRect[0]),
                            GetNumber(widgetRect[1]),
                            GetNumber(widgetRect[2]),
                            GetNumber(widgetRect[3]),
                            2.0);
                        if (leftOrigin > 2.0)
                        {
                            double leftShift = leftOrigin - 2.0;
                            rectToUse = new PdfArray(new List<PdfObj>
                            {
                                new PdfReal(GetNumber(widgetRect[0]) + leftShift),
                                widgetRect[1], widgetRect[2], widgetRect[3]
                            });
                            // The narrowed rectangle is used for the appearance size and is also
                            // written back as the widget's /Rect.
                            needsExtended = true;
                        }
                    }
                    PdfStream apStream = BuildTextAppearance(rectToUse, widgetValue, widgetDA,
                        drFontDict, resolvedWidgetAlignment, doc);
                    // A null stream means a zero-size rectangle; the widget is then left unchanged
                    // and not counted.
                    if (apStream == null) continue;

                    // Each new appearance stream takes the next free object number with generation
                    // 0 and is queued before the widget dictionary that refers to it.
                    int newObjNum = nextObjNum++;
                    objectMods.Add(new ObjectModification
                    {
                        ObjNum = newObjNum,
                        GenNum = 0,
                        NewObject = apStream,
                    });

                    // The widget's /AP is replaced by a dictionary holding only /N, so any /D or
                    // /R appearances it carried are dropped.
                    PdfDict newWidget = CloneDict(widgetDict);
                    PdfDict newAP = new PdfDict();
                    newAP.Set("N", new PdfRef(newObjNum, 0));
                    newWidget.Set("AP", newAP);

                    if (needsExtended)
                    {
                        newWidget.Set("Rect", rectToUse);
                    }

                    // Only an explicit alignment option is written back as /Q (Left 0, Center 1,
                    // Right 2); with Auto the widget keeps whatever /Q it had.
                    if (defaultAlignment != PdfFormFieldAlignment.Auto)
                    {
                        int widgetAlignmentValue;
                        switch (defaultAlignment)
                        {
                            case PdfFormFieldAlignment.Right:  widgetAlignmentValue = 2; break;
                            case PdfFormFieldAlignment.Center: widgetAlignmentValue = 1; break;
                            default:                           widgetAlignmentValue = 0; break;
                        }
                        newWidget.Set("Q", new PdfInt(widgetAlignmentValue));
                    }

                    objectMods.Add(new ObjectModification
                    {
                        ObjNum = widgetRef.ObjNum,
                        GenNum = widgetRef.GenNum,
                        NewObject = newWidget,
                    });

                    // Marking the widget here also keeps the normal pass from replacing it again
                    // when it walks a parent's kids.
                    modifiedObjects.Add(widgetRef.ObjNum);
                    result.FieldsFilled++;
                    result.FilledFieldNames.Add(baseName + "_" + (idx + 1));
                }
            }

            // Process remaining fields as normal (parent-level fill).
            foreach (KeyValuePair<string, string> kvp in normalRequests)
            {
                string fieldName = kvp.Key;
                string newValue = kvp.Value;

                FormFieldInfo fieldInfo;
                // Names missing from the lookup, including split-looking names that were not taken
                // as split requests, are counted as not found.
                if (!lookup.TryGetValue(fieldName, out fieldInfo))
                {
                    result.FieldsNotFound++;
                    result.NotFoundFieldNames.Add(fieldName);
                    continue;
                }

                // Signature fields are never written here; the request is warned about and counted
                // as not found.
                if (fieldInfo.FieldType == "Sig")
                {
                    result.Warnings.Add("Field '" + fieldName + "' is a signature field; use PdfSignatureImage.Fill to place a signature image. Skipped.");
                    result.FieldsNotFound++;
                    result.NotFoundFieldNames.Add(fieldName);
                    continue;
                }

                // Read-only fields are still filled; the flag only adds this warning.
                if (fieldInfo.IsReadOnly)
                {
                    result.Warnings.Add("Field '" + fieldName + "' is read-only; value was set anyway.");
                }

                // Object number 0 marks a field with no indirect reference, so there is no object
                // that could be replaced.
                if (fieldInfo.FieldRef.ObjNum == 0)
                {
                    result.Warnings.Add("Field '" + fieldName + "' has no valid object reference; skipped.");
                    result.FieldsNotFound++;
                    result.NotFoundFieldNames.Add(fieldName);
                    continue;
                }

                // When an earlier step already queued a replacement for this object, the request
                // is skipped with a warning and counted neither as filled nor as not found.
                if (modifiedObjects.Contains(fieldInfo.FieldRef.ObjNum))
                {
                    result.Warnings.Add("Field '" + fieldName + "' object was already modified; skipped duplicate.");
                    continue;
                }

                // ApplyFieldValue works on the copy: it sets /V, and /AS or /I where relevant, and
                // for non-button fields removes /AP, so a text field given an empty value ends up
                // with no appearance stream at all.
                PdfDict newFieldDict = CloneDict(fieldInfo.FieldDict);
                ApplyFieldValue(newFieldDict, fieldInfo.FieldType, newValue, doc);

                // For buttons the chosen state name is pushed to every widget kid: a kid whose /AP
                // /N offers that name gets it, every other kid gets Off. With radio kids offering
                // states A and B and a value of "B", the first kid gets /AS /Off and the second
                // /AS /B.
                if (fieldInfo.FieldType == "Btn")
                {
                    string btnState = newFieldDict.GetName("V");
                    PdfArray btnKids = doc.ResolveIfRef(newFieldDict.Get("Kids")) as PdfArray;
                    if (btnState != null && btnKids != null)
                    {
                        foreach (PdfObj btnKidObj in btnKids.Items)
                        {
                            PdfRef btnKidRef = btnKidObj as PdfRef;
                            if (btnKidRef == null || modifiedObjects.Contains(btnKidRef.ObjNum))
                                continue;
                            PdfDict btnKidDict = doc.ResolveObject(btnKidRef) as PdfDict;
                            if (btnKidDict == null)
                                continue;
                            HashSet<string> btnKidStates = new HashSet<string>(StringComparer.Ordinal);
                            CollectApNKeys(doc, btnKidDict, btnKidStates);
                            // Kids that offer no named appearance states are left unchanged rather
                            // than being forced to Off.
                            if (btnKidStates.Count == 0)
                                continue;
                            PdfDict newBtnKid = CloneDict(btnKidDict);
                            newBtnKid.Set("AS", new PdfName(btnKidStates.Contains(btnState) ? btnState : "Off"));
                            objectMods.Add(new ObjectModification
                            {
                                ObjNum = btnKidRef.ObjNum,
                                GenNum = btnKidRef.GenNum,
                                NewObject = newBtnKid,
                            });
                            modifiedObjects.Add(btnKidRef.ObjNum);
                        }
                    }
                }

                // Appearance streams are generated only for text and choice fields with a
                // non-empty value; other types rely on the appearance states already in the file.
                if ((fieldInfo.FieldType == "Tx" || fieldInfo.FieldType == "Ch") && !string.IsNullOrEmpty(newValue))
                {
                    PdfArray rectArray = doc.ResolveIfRef(newFieldDict.Get("Rect")) as PdfArray;
                    string fieldDA = (newFieldDict.Get("DA") as PdfStr)?.Value ?? acroFormDA;

                    // An explicit option is stored in the field's /Q before ResolveAlignment reads
                    // /Q back, so the drawn text and the stored /Q agree.
                    if (defaultAlignment != PdfFormFieldAlignment.Auto)
                    {
                        int qValue;
                        switch (defaultAlignment)
                        {
                            case PdfFormFieldAlignment.Center: qValue = 1; break;
                            case PdfFormFieldAlignment.Right:  qValue = 2; break;
                            default:                           qValue = 0; break;
                        }
                        newFieldDict.Set("Q", new PdfInt(qValue));
                    }
                    PdfFormFieldAlignment effectiveAlignment = ResolveAlignment(newFieldDict.GetInt("Q"), defaultAlignment);

                    // A field dictionary with its own /Rect is treated as a combined field and
                    // widget and gets the appearance directly; otherwise each widget kid gets one
                    // sized to its own /Rect.
                    if (rectArray != null && rectArray.Count >= 4)
                    {
                        PdfArray rectToUse = rectArray;
                        bool needsExtended = false;
                        if (effectiveAlignment == PdfFormFieldAlignment.Left)
                        {
                            if (overlapDetector == null)
                                overlapDetector = new FormFieldOverlapDetector(doc);

                            double leftOrigin = overlapDetector.GetLeftOriginInBBox(fieldInfo.FieldRef.ObjNum,
                                GetNumber(rectArray[0]), GetNumber(rectArray[1]),
                                GetNumber(rectArray[2]), GetNumber(rectArray[3]), 2.0);
                            if (leftOrigin > 2.0)
                            {
                                double leftShift = leftOrigin - 2.0;
                                rectToUse = new PdfArray(new List<PdfObj>
                                {
                                    new PdfReal(GetNumber(rectArray[0]) + leftShift),
                                    rectArray[1], rectArray[2], rectArray[3]
                                });
                                needsExtended = true;
                            }
                        }
                        PdfStream apStream = needsExtended
                            ? BuildTextAppearance(rectToUse, newValue, fieldDA, drFontDict, effectiveAlignment, doc)
                            : BuildTextAppearance(rectArray, newValue, fieldDA, drFontDict, effectiveAlignment, doc);

                        if (apStream != null)
                        {
                            // When BuildTextAppearance returns null the field is left without /AP,
                            // because ApplyFieldValue already removed the old one.
                            int newObjNum = nextObjNum++;
                            objectMods.Add(new ObjectModification
                            {
                                ObjNum = newObjNum,
                                GenNum = 0,
                                NewObject = apStream,
                            });

                            PdfDict newAP = new PdfDict();
                            newAP.Set("N", new PdfRef(newObjNum, 0));
                            newFieldDict.Set("AP", newAP);
                            // When no shift happened the field keeps its original /Rect.
                            if (needsExtended)
                                newFieldDict.Set("Rect", rectToUse);
                        }
                    }
                    else
                    {
                        // Kids that are not indirect references, do not resolve to a dictionary,
                        // lack a four-number /Rect or were already replaced by the split pass are
                        // skipped.
                        PdfArray kids = doc.ResolveIfRef(newFieldDict.Get("Kids")) as PdfArray;
                        if (kids != null)
                        {
                            foreach (PdfObj kidObj in kids.Items)
                            {
                                PdfRef kidRef = kidObj as PdfRef;
                                if (kidRef == null || modifiedObjects.Contains(kidRef.ObjNum))
                                    continue;
                                PdfDict kidDict = doc.ResolveObject(kidRef) as PdfDict;
                                if (kidDict == null)
                                    continue;
                                PdfArray kidRect = doc.ResolveIfRef(kidDict.Get("Rect")) as PdfArray;
                                if (kidRect == null || kidRect.Count < 4)
                                    continue;

                                // A kid without its own /DA falls back to the field's, which
                                // itself falls back to the AcroForm /DA.
                                string kidDA = (kidDict.Get("DA") as PdfStr)?.Value ?? fieldDA;
                                long? kidAlignment = kidDict.GetInt("Q");
                                // The kid's /Q wins over the field's /Q, which at this point
                                // already holds any explicit alignment option.
                                PdfFormFieldAlignment kidResolved = ResolveAlignment(kidAlignment ?? newFieldDict.GetInt("Q"), defaultAlignment);

                                // Passed explicitly, but equal to BuildTextAppearance's default,
                                // so kid text starts 2 points in from the left edge.
                                double kidLeftInset = 2.0;
                                PdfArray kidRectToUse = kidRect;
                                bool kidNeedsExtended = false;
                                if (kidResolved == PdfFormFieldAlignment.Left)
                                {
                                    if (overlapDetector == null)
                                        overlapDetector = new FormFieldOverlapDetector(doc);
                                    double leftOrigin = overlapDetector.GetLeftOriginInBBox(kidRef.ObjNum,
                                        GetNumber(kidRect[0]), GetNumber(kidRect[1]),
                                        GetNumber(kidRect[2]), GetNumber(kidRect[3]), 2.0);
                                    if (leftOrigin > 2.0)
                                    {
                                        double leftShift = leftOrigin - 2.0;
                                        kidRectToUse = new PdfArray(new List<PdfObj>
                                        {
                                            new PdfReal(GetNumber(kidRect[0]) + leftShift),
                                            kidRect[1], kidRect[2], kidRect[3]
                                        });
                                        kidNeedsExtended = true;
                                    }
                                }
                                PdfStream apStream = BuildTextAppearance(kidRectToUse, newValue, kidDA, drFontDict, kidResolved, doc, kidLeftInset);
                                if (apStream == null)
                                    continue;

                                int newObjNum = nextObjNum++;
                                objectMods.Add(new ObjectModification
                                {
                                    ObjNum = newObjNum,
                                    GenNum = 0,
                                    NewObject = apStream,
                                });

                                // The kid copy gets an /AP holding only the new /N, and its /Rect
                                // only when the left edge was moved.
                                PdfDict newKidDict = CloneDict(kidDict);
                                PdfDict newKidAP = new PdfDict();
                                newKidAP.Set("N", new PdfRef(newObjNum, 0));
                                newKidDict.Set("AP", newKidAP);
                                if (kidNeedsExtended)
                                    newKidDict.Set("Rect", kidRectToUse);

                                // As for split widgets, /Q is written on the kid only for an
                                // explicit alignment option.
                                if (defaultAlignment != PdfFormFieldAlignment.Auto)
                                {
                                    int kidAlignValue;
                                    switch (defaultAlignment)
                                    {
                                        case PdfFormFieldAlignment.Right:  kidAlignValue = 2; break;
                                        case PdfFormFieldAlignment.Center: kidAlignValue = 1; break;
                                        default:                           kidAlignValue = 0; break;
                                    }
                                    newKidDict.Set("Q", new PdfInt(kidAlignValue));
                                }

                                objectMods.Add(new ObjectModification
                                {
                                    ObjNum = kidRef.ObjNum,
                                    GenNum = kidRef.GenNum,
                                    NewObject = newKidDict,
                                });
                                modifiedObjects.Add(kidRef.ObjNum);
                            }
                        }
                    }
                }

                // The field dictionary is queued once it gets this far even when no appearance
                // could be built, so its new /V is still saved.
                objectMods.Add(new ObjectModification
                {
                    ObjNum = fieldInfo.FieldRef.ObjNum,
                    GenNum = fieldInfo.FieldRef.GenNum,
                    NewObject = newFieldDict,
                });

                // FieldsFilled counts request names, not widgets: one normal request counts once
                // however many kids were redrawn.
                modifiedObjects.Add(fieldInfo.FieldRef.ObjNum);
                result.FieldsFilled++;
                result.FilledFieldNames.Add(fieldName);
            }

            // AcroForm and catalog edits happen only when at least one object is being replaced,
            // so a run that filled nothing leaves them alone.
            if (objectMods.Count > 0)
            {
                PdfRef acroFormRef = FormFieldParser.GetAcroFormRef(doc);
                PdfDict existingAcroForm = FormFieldParser.GetAcroForm(doc);
                if (existingAcroForm != null && acroFormRef != null)
                {
                    PdfDict newAcroForm = CloneDict(existingAcroForm);
                    newAcroForm.Set("NeedAppearances", new PdfBool(true));

                    // Remove XFA from the AcroForm and set NeedAppearances=true so readers
                    // regenerate any widget appearance from its /DA.
                    newAcroForm.Entries.Remove("XFA");

                    // The new AcroForm is queued only when no earlier step already queued that
                    // object number.
                    if (!modifiedObjects.Contains(acroFormRef.ObjNum))
                    {
                        objectMods.Add(new ObjectModification
                        {
                            ObjNum = acroFormRef.ObjNum,
                            GenNum = acroFormRef.GenNum,
                            NewObject = newAcroForm,
                        });
                    }
                }

                // Locate the document catalog so a direct AcroForm object and the /Perms
                // entry can both be handled in a single catalog rewrite.
                PdfRef catalogRef = doc.Trailer.GetRef("Root");
                // Without a /Root reference in the trailer, or a catalog that resolves to a
                // dictionary, the catalog is left as it is.
                if (catalogRef != null)
                {
                    PdfDict catalog = doc.ResolveObject(catalogRef) as PdfDict;
                    if (catalog != null)
                    {
                        PdfDict newCatalog = null;

                        // Repair direct AcroForm (held inline in the catalog rather than via ref).
                        if (existingAcroForm != null && acroFormRef == null)
                        {
                            // An inline AcroForm has no object of its own, so the NeedAppearances
                            // and XFA edits reach it by replacing the whole catalog with a copy
                            // holding the edited dictionary.
                            PdfDict directAcroForm = catalog.Get("AcroForm") as PdfDict;
                            if (directAcroForm != null)
                            {
                                if (newCatalog == null) newCatalog = CloneDict(catalog);
                                PdfDict newDirectAF = CloneDict(directAcroForm);
                                newDirectAF.Set("NeedAppearances", new PdfBool(true));
                                newDirectAF.Entries.Remove("XFA");
                                newCatalog.Set("AcroForm", newDirectAF);
                            }
                        }

                        // Strip /Perms from the catalog.
                        if (catalog.Get("Perms") != null)
                        {
                            // newCatalog is cloned at most once, so the AcroForm and /Perms edits
                            // share one catalog replacement, and a catalog needing neither is not
                            // rewritten.
                            if (newCatalog == null) newCatalog = CloneDict(catalog);
                            newCatalog.Entries.Remove("Perms");
                        }

                        if (newCatalog != null)
                        {
                            objectMods.Add(new ObjectModification
                            {
                                ObjNum = catalogRef.ObjNum,
                                GenNum = catalogRef.GenNum,
                                NewObject = newCatalog,
                            });
                        }
                    }
                }
            }

            // All replacements go to PdfRewriter in one call with an empty list of content-stream
            // changes; with nothing queued the input array becomes the output unchanged.
            if (objectMods.Count > 0)
                outputData = PdfRewriter.WriteIncrementalWithObjectMods(doc,
                    new List<StreamModification>(), objectMods);
            else
                outputData = data;

            // Flatten the form when any widget was split-filled: the widget annotations are removed
            // and their appearance streams are painted into the page content as Form XObjects.
            if (flattenFields)
                outputData = FlattenCore(outputData);

            // The counts and names in the result describe the fill step only; flattening
            // afterwards does not change them.
            return result;
        }

        /// <summary>
        /// Turns each page's widget annotations into page content: the widget's chosen appearance
        /// is registered under a new XObject name and drawn with a matrix that maps its BBox onto
        /// the widget's /Rect, then the widgets leave /Annots and the form entries leave the
        /// catalog. A document without an AcroForm is returned as the same byte array.
        /// </summary>
        private static byte[] FlattenCore(byte[] data)
        {
            PdfDocument doc = PdfDocument.Load(data);
            if (doc.IsEncrypted)
                throw new NotSupportedException("Encrypted PDF files are not supported. Remove the password protection and try again.");
            LicenseGuard.EnforcePageLimit(doc.PageCount);
            if (FormFieldParser.GetAcroForm(doc) == null)
                return data;

            List<StreamModification> streamMods = new List<StreamModification>();
            List<ObjectModification> objectMods = new List<ObjectModification>();
            // Keeps a page object from being queued for replacement more than once.
            HashSet<int> modifiedPageRefs = new HashSet<int>();

            foreach (PdfPage page in doc.Pages)
            {
                PdfArray annots = doc.ResolveIfRef(page.PageDict.Get("Annots")) as PdfArray;
                if (annots == null || annots.Count == 0)
                    continue;

                List<KeyValuePair<PdfDict, PdfRef>> widgets = new List<KeyValuePair<PdfDict, PdfRef>>();
                List<PdfObj> remainingAnnots = new List<PdfObj>();

                // Annotations that do not resolve to a dictionary are kept as they were; the rest
                // are split by /Subtype into widgets to flatten and other annotations that stay in
                // their original order.
                foreach (PdfObj annotObj in annots.Items)
                {
                    PdfRef annotRef = annotObj as PdfRef;
                    PdfDict annot = doc.ResolveIfRef(annotObj) as PdfDict;
                    if (annot == null)
                    {
                        remainingAnnots.Add(annotObj);
                        continue;
                    }
                    string subtype = annot.GetName("Subtype");
                    if (subtype == "Widget")
                        widgets.Add(new KeyValuePair<PdfDict, PdfRef>(annot, annotRef));
                    else
                        remainingAnnots.Add(annotObj);
                }

                // A page with no widget annotations is not rewritten.
                if (widgets.Count == 0)
                    continue;

                // Resources come from GetInheritedAttribute rather than the page dictionary alone;
                // whatever it returns is copied onto the page itself when new XObject names are
                // added.
                PdfDict resources = doc.GetInheritedAttribute(page.PageDict, "Resources") as PdfDict;
                PdfDict xObjectDict = resources != null
                    ? doc.ResolveIfRef(resources.Get("XObject")) as PdfDict
                    : null;

                int flatIndex = 0;
                Dictionary<string, PdfObj> newXObjects = new Dictionary<string, PdfObj>();
                StringBuilder invokeOps = new StringBuilder();
                foreach (KeyValuePair<PdfDict, PdfRef> widgetEntry in widgets)
                {
                    PdfDict widget = widgetEntry.Key;
                    PdfArray widgetRectArray = doc.ResolveIfRef(widget.Get("Rect")) as PdfArray;
                    if (widgetRectArray == null || widgetRectArray.Count < 4)
                        continue;

                    double x0 = GetNumber(widgetRectArray[0]);
                    double y0 = GetNumber(widgetRectArray[1]);
                    double x1 = GetNumber(widgetRectArray[2]);
                    double y1 = GetNumber(widgetRectArray[3]);
                    // /Rect corners may come in either order, so width, height and the lower-left
                    // corner are normalized; a rectangle of zero width or height draws nothing.
                    double w = Math.Abs(x1 - x0);
                    double h = Math.Abs(y1 - y0);
                    double rectLeft = Math.Min(x0, x1);
                    double rectBottom = Math.Min(y0, y1);
                    if (w <= 0 || h <= 0) continue;

                    PdfObj stateRef = null;
                    PdfDict ap = doc.ResolveIfRef(widget.Get("AP")) as PdfDict;
                    if (ap != null)
                    {
                        // When /N is a dictionary of named states the state named by /AS is drawn;
                        // without /AS the first state not named Off is preferred. When /N is a
                        // single stream, it is the appearance.
                        PdfObj nObj = ap.Get("N");
                        PdfObj nResolved = doc.ResolveIfRef(nObj);
                        PdfDict nDict = nResolved as PdfDict;
                        if (nDict != null && !(nResolved is PdfStream))
                        {
                            string asName = widget.GetName("AS");
                            if (asName != null)
                            {
                                stateRef = nDict.Get(asName);
                            }
                            else
                            {
                                foreach (KeyValuePair<string, PdfObj> kv in nDict.Entries)
                                {
                                    if (string.Equals(kv.Key, "Off", StringComparison.OrdinalIgnoreCase)) continue;
                                    stateRef = kv.Value;
                                    break;
                                }
                                // This fallback only runs when every state is named Off, so an
                                // unchecked box without /AS still draws its Off appearance.
                                if (stateRef == null && nDict.Entries.Count > 0)
                                    foreach (KeyValuePair<string, PdfObj> kv in nDict.Entries) { stateRef = kv.Value; break; }
                            }
                        }
                        else
                        {
                            stateRef = nObj;
                        }
                    }
                    // A widget without a usable appearance draws nothing, and it is still left out
                    // of the page's new /Annots, since only non-widget annotations were kept.
                    if (stateRef == null)
                        continue;

                    PdfStream xObj = null;
                    PdfRef xObjRef = stateRef as PdfRef;
                    if (xObjRef != null)
                        xObj = doc.ResolveObject(xObjRef) as PdfStream;
                    else
                        xObj = doc.ResolveIfRef(stateRef) as PdfStream;
                    if (xObj == null)
                        continue;

                    string flatName;
                    while (true)
                    {
                        // Names are tried as FltXo0, FltXo1 and so on, skipping any already in the
                        // page's XObject dictionary or picked earlier on this page; the counter
                        // only rises, so every widget on a page gets a distinct name.
                        flatName = "FltXo" + flatIndex;
                        flatIndex++;
                        if (xObjectDict != null && xObjectDict.Get(flatName) != null)
                            continue;
                        if (newXObjects.ContainsKey(flatName))
                            continue;
                        break;
                    }

                    // Only an appearance held as an indirect object can be listed in the XObject
                    // dictionary; a direct appearance stream is skipped and draws nothing.
                    if (xObjRef != null)
                    {
                        newXObjects[flatName] = xObjRef;
                    }
                    else
                    {
                        continue;
                    }

                    PdfArray bbox = doc.ResolveIfRef(xObj.Dict.Get("BBox")) as PdfArray;
                    // Without a usable BBox the appearance is taken to span exactly the widget's
                    // size, giving a scale of 1 in both directions.
                    double bx0 = 0, by0 = 0, bw = w, bh = h;
                    if (bbox != null && bbox.Count >= 4)
                    {
                        double bx1 = GetNumber(bbox[0]);
                        double by1 = GetNumber(bbox[1]);
                        double bx2 = GetNumber(bbox[2]);
                        double by2 = GetNumber(bbox[3]);
                        bx0 = Math.Min(bx1, bx2);
                        by0 = Math.Min(by1, by2);
                        bw = Math.Abs(bx2 - bx1);
                        bh = Math.Abs(by2 - by1);
                    }
                    double scaleX = bw > 0 ? (w / bw) : 1.0;
                    double scaleY = bh > 0 ? (h / bh) : 1.0;
                    // The matrix scales the BBox to the Rect and moves the BBox corner onto the
                    // Rect's lower-left corner. With Rect [100 200 300 220] and BBox [0 0 100 10]
                    // the scale is 2 and 2, and the translation is 100 - 0 * 2 = 100 and 200 - 0 *
                    // 2 = 200, giving "q 2 0 0 2 100 200 cm /FltXo0 Do Q".
                    double translateX = rectLeft - bx0 * scaleX;
                    double translateY = rectBottom - by0 * scaleY;

                    // Each invocation is wrapped in q and Q so its matrix does not carry into the
                    // next widget or into any later content.
                    invokeOps.Append("q ");
                    invokeOps.Append(FormatNumber(scaleX));
                    invokeOps.Append(" 0 0 ");
                    invokeOps.Append(FormatNumber(scaleY));
                    invokeOps.Append(' ');
                    invokeOps.Append(FormatNumber(translateX));
                    invokeOps.Append(' ');
                    invokeOps.Append(FormatNumber(translateY));
                    invokeOps.Append(" cm /");
                    invokeOps.Append(flatName);
                    invokeOps.Append(" Do Q\n");
                }

                byte[] originalContent;
                try
                {
                    // A page whose content the document cannot supply this way is left unchanged,
                    // widgets and annotations included.
                    originalContent = doc.GetPageContentStreamData(page);
                }
                catch (NotSupportedException)
                {
                    continue;
                }

                // The operators are plain ASCII text, so Latin-1 encoding maps each character to
                // one byte.
                byte[] addedContent = Encoding.GetEncoding("iso-8859-1").GetBytes(invokeOps.ToString());
                byte[] newContent;
                if (originalContent.Length > 0 && addedContent.Length > 0)
                {
                    // A newline goes in only when the existing content does not already end in CR
                    // or LF, so the first appended operator cannot run into a trailing token;
                    // empty original content is replaced by the new operators alone.
                    bool needNewline = originalContent[originalContent.Length - 1] != 0x0A
                                       && originalContent[originalContent.Length - 1] != 0x0D;
                    int sep = needNewline ? 1 : 0;
                    newContent = new byte[originalContent.Length + sep + addedContent.Length];
                    Array.Copy(originalContent, 0, newContent, 0, originalContent.Length);
                    if (needNewline) newContent[originalContent.Length] = 0x0A;
                    Array.Copy(addedContent, 0, newContent, originalContent.Length + sep, addedContent.Length);
                }
                else if (addedContent.Length > 0)
                {
                    newContent = addedContent;
                }
                else
                {
                    newContent = originalContent;
                }

                PdfDict newPageDict = CloneDict(page.PageDict);
                if (newXObjects.Count > 0)
                {
                    // The page copy gets copies of its Resources and XObject dictionaries extended
                    // with the new names; existing XObject entries stay in place.
                    PdfDict newResources = resources != null ? CloneDict(resources) : new PdfDict();
                    PdfDict newXObjectDict = xObjectDict != null ? CloneDict(xObjectDict) : new PdfDict();
                    foreach (KeyValuePair<string, PdfObj> kv in newXObjects)
                        newXObjectDict.Set(kv.Key, kv.Value);
                    newResources.Set("XObject", newXObjectDict);
                    newPageDict.Set("Resources", newResources);
                }
                // Only non-widget annotations survive; a page left with none loses its /Annots
                // key.
                if (remainingAnnots.Count > 0)
                {
                    newPageDict.Set("Annots", new PdfArray(remainingAnnots));
                }
                else
                {
                    newPageDict.Entries.Remove("Annots");
                }

                // When the document reports a content stream reference, the new bytes replace that
                // stream and the page dictionary is queued as a separate object; otherwise the new
                // page dictionary travels inside the stream modification as OriginalPageDict.
                PdfRef contentRef = doc.GetPageContentStreamRef(page);
                if (contentRef != null)
                {
                    streamMods.Add(new StreamModification
                    {
                        PageNumber = page.PageNumber,
                        ContentStreamRef = contentRef,
                        NewStreamData = newContent,
                        ReplacementCount = 0,
                    });
                    // A page whose object number is 0 is not queued here, so its resource and
                    // annotation changes are not written on this path.
                    if (page.PageRef.ObjNum > 0 && !modifiedPageRefs.Contains(page.PageRef.ObjNum))
                    {
                        objectMods.Add(new ObjectModification
                        {
                            ObjNum = page.PageRef.ObjNum,
                            GenNum = page.PageRef.GenNum,
                            NewObject = newPageDict,
                        });
                        modifiedPageRefs.Add(page.PageRef.ObjNum);
                    }
                }
                else
                {
                    streamMods.Add(new StreamModification
                    {
                        PageNumber = page.PageNumber,
                        PageDictRef = page.PageRef,
                        OriginalPageDict = newPageDict,
                        NewStreamData = newContent,
                        ReplacementCount = 0,
                    });
                    modifiedPageRefs.Add(page.PageRef.ObjNum);
                }
            }

            PdfRef rootRef = doc.Trailer.GetRef("Root");
            if (rootRef != null)
            {
                PdfDict catalog = doc.ResolveObject(rootRef) as PdfDict;
                if (catalog != null)
                {
                    // The catalog is replaced whenever one resolves, dropping /AcroForm, /Perms
                    // and /AA even when no page held a widget.
                    PdfDict newCatalog = CloneDict(catalog);
                    newCatalog.Entries.Remove("AcroForm");
                    newCatalog.Entries.Remove("Perms");
                    newCatalog.Entries.Remove("AA");

                    // A /Names dictionary with a /JavaScript entry is copied without it and stored
                    // inline in the new catalog, taking the place of any indirect reference there.
                    PdfDict names = doc.ResolveIfRef(newCatalog.Get("Names")) as PdfDict;
                    if (names != null && names.Get("JavaScript") != null)
                    {
                        PdfDict newNames = CloneDict(names);
                        newNames.Entries.Remove("JavaScript");
                        newCatalog.Set("Names", newNames);
                    }

                    objectMods.Add(new ObjectModification
                    {
                        ObjNum = rootRef.ObjNum,
                        GenNum = rootRef.GenNum,
                        NewObject = newCatalog,
                    });
                }
            }

            // With a resolvable catalog objectMods is never empty here, so the document is
            // rewritten; the original bytes come back only when there is no such catalog and no
            // page was changed.
            if (streamMods.Count > 0 || objectMods.Count > 0)
                return PdfRewriter.WriteIncrementalWithObjectMods(doc, streamMods, objectMods);

            return data;
        }

        /// <summary>
        /// An explicit option always wins over /Q. Otherwise /Q 1 gives Center, 2 gives Right, and
        /// a missing or any other value, 0 or 7 alike, gives Left; q = 2 with Auto gives Right,
        /// while q = 2 with Center gives Center.
        /// </summary>
        private static PdfFormFieldAlignment ResolveAlignment(long? q, PdfFormFieldAlignment optionsOverride)
        {
            if (optionsOverride != PdfFormFieldAlignment.Auto)
                return optionsOverride;
            if (!q.HasValue)
                return PdfFormFieldAlignment.Left;
            switch (q.Value)
            {
                case 1: return PdfFormFieldAlignment.Center;
                case 2: return PdfFormFieldAlignment.Right;
                default: return PdfFormFieldAlignment.Left;
            }
        }

        /// <summary>
        /// Accepts only direct integers and reals; anything else, including an indirect reference
        /// or null, reads as 0, so array entries held as references measure as zero.
        /// </summary>
        private static double GetNumber(PdfObj obj)
        {
            PdfInt pi = obj as PdfInt;
            if (pi != null) return pi.Value;
            PdfReal pr = obj as PdfReal;
            if (pr != null) return pr.Value;
            return 0;
        }

        // Rounds to four decimals and formats with the invariant culture for use in content streams.
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "PDF content-stream number formatting must use the invariant culture, regardless of host thread locale.")]
        private static string FormatNumber(double value)
        {
            // Rounding keeps operands short: 1.234567 becomes "1.2346" and 2.0 becomes "2".
            double rounded = Math.Round(value, 4);
            return rounded.ToString("G", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes newValue into the copied field dictionary by field type. Buttons return early
        /// because ApplyButtonValue sets /V and /AS to a state name and keeps /AP; every other type
        /// falls through to the /AP removal below.
        /// </summary>
        private static void ApplyFieldValue(PdfDict fieldDict, string fieldType, string newValue, PdfDocument doc)
        {
            if (fieldType == "Btn")
            {
                ApplyButtonValue(fieldDict, newValue, doc);
                return;
            }
            else if (fieldType == "Ch")
            {
                // A choice value is stored as text in /V even when it matches no option; /I, the
                // selected-index array, is then set only when an option matches.
                fieldDict.Set("V", PdfStr.CreateText(newValue));
                PdfArray opt = doc.ResolveIfRef(fieldDict.Get("Opt")) as PdfArray;
                if (opt != null)
                {
                    int selectedIndex = -1;
                    // Options are compared ordinally against decoded text: a plain string must
                    // equal newValue, and a pair matches on either its export or display string.
                    // With /Opt [(Red) (Green) (Blue)] and "Green", /I becomes [1]; with no match
                    // /I is removed so no stale index stays selected.
                    for (int i = 0; i < opt.Count; i++)
                    {
                        string optionText = null;
                        PdfStr optStr = opt[i] as PdfStr;
                        if (optStr != null)
                        {
                            optionText = optStr.DecodeText();
                        }
                        else
                        {
                            PdfArray pair = opt[i] as PdfArray;
                            if (pair != null && pair.Count >= 2)
                            {
                                PdfStr exportVal = pair[0] as PdfStr;
                                PdfStr displayVal = pair[1] as PdfStr;
                                if (displayVal != null && displayVal.DecodeText() == newValue
                                    || exportVal != null && exportVal.DecodeText() == newValue)
                                {
                                    selectedIndex = i;
                                    break;
                                }
                            }
                        }
                        if (optionText != null && optionText == newValue)
                        {
                            selectedIndex = i;
                            break;
                        }
                    }
                    if (selectedIndex >= 0)
                    {
                        fieldDict.Set("I", new PdfArray(new List<PdfObj> { new PdfInt(selectedIndex) }));
                    }
                    else
                    {
                        fieldDict.Entries.Remove("I");
                    }
                }
            }
            else
            {
                // Text fields and any other non-button, non-choice type get newValue as a text
                // string in /V.
                fieldDict.Set("V", PdfStr.CreateText(newValue));
            }

            // The new /V invalidates the appearance stream the field carried in /AP,
            // so drop it.
            fieldDict.Entries.Remove("AP");
        }

        /// <summary>
        /// Builds a Form XObject appearance stream that shows <paramref name="value"/> on a single
        /// line inside the supplied widget rectangle, using the field's /DA string and the AcroForm
        /// /DR /Font dictionary as font resources. The text is vertically centered and placed
        /// left, centered or right-aligned according to <paramref name="alignment"/>.
        /// </summary>
        private static PdfStream BuildTextAppearance(PdfArray rectArray, string value,
            string da, PdfObj drFontDict, PdfFormFieldAlignment alignment, PdfDocument doc,
            double leftInset = 2.0)
        {
            // Returns null for a missing, short or zero-size rectangle; every caller treats null
            // as no appearance.
            if (rectArray == null || rectArray.Count < 4)
                return null;

            double origX = GetNumber(rectArray[0]);
            double origY = GetNumber(rectArray[1]);
            double origX2 = GetNumber(rectArray[2]);
            double origY2 = GetNumber(rectArray[3]);

            double w = Math.Abs(origX2 - origX);
            double h = Math.Abs(origY2 - origY);
            if (w <= 0 || h <= 0) return null;

            // Without any /DA a Helv font at 10 points with a black fill is assumed, so the stream
            // still sets a font and size.
            if (string.IsNullOrEmpty(da))
                da = "/Helv 10 Tf 0 g";

            double fontSize = 10.0;
            // The font size is the number just before the first "Tf" token; tokens are split on
            // single spaces only, so a /DA that separates them otherwise keeps the 10-point
            // default.
            string[] daParts = da.Split(' ');
            for (int i = 1; i < daParts.Length; i++)
            {
                if (daParts[i] == "Tf" && double.TryParse(daParts[i - 1], NumberStyles.Any, CultureInfo.InvariantCulture, out double sz))
                {
                    fontSize = sz;
                    break;
                }
            }

            // A size below 0.5, such as 0, is derived from the height for measuring and baseline
            // placement: h = 20 gives (20 - 2) * 0.85 = 15.3, and the result is never below 4.
            if (fontSize < 0.5)
                fontSize = Math.Max(4.0, (h - 2.0) * 0.85);

            // Left alignment uses the inset without measuring. For Center and Right the measured
            // width is capped at w - 4: with w = 100 and 40-point text, Center starts at 30 and
            // Right at 100 - 40 - 2 = 58. A start below 2 is raised to 2, and a negative
            // measurement leaves the text at the inset.
            double textX = leftInset;
            if (alignment == PdfFormFieldAlignment.Center || alignment == PdfFormFieldAlignment.Right)
            {
                double textWidth = FormAppearanceMetrics.MeasureWidthInPoints(value, da, drFontDict, doc, fontSize);
                if (textWidth >= 0)
                {
                    double maxWidth = w - 4.0;
                    if (textWidth > maxWidth)
                        textWidth = maxWidth;
                    if (alignment == PdfFormFieldAlignment.Center)
                        textX = (w - textWidth) / 2.0;
                    else
                        textX = w - textWidth - 2.0;
                    if (textX < 2.0)
                        textX = 2.0;
                }
            }

            // Each char becomes one WinAnsi byte written as two hex digits, so every glyph is
            // exactly one byte. 'A' gives "41", '€' gives "80"; a char WinAnsi lacks becomes '?'.
            StringBuilder hexText = new StringBuilder(value.Length * 2);
            foreach (byte b in TextEncoder.EncodeWinAnsi(value))
                hexText.Append(b.ToString("X2"));

            // The baseline sits 0.35 of the font size below the vertical middle: h = 20 and size
            // 10 give 10 - 3.5 = 6.5, never lower than 1.
            double baseline = h / 2.0 - fontSize * 0.35;
            if (baseline < 1.0)
                baseline = 1.0;

            // The text is wrapped in /Tx marked content and clipped to the rectangle inset by 1
            // point on each side; /DA is written inside BT so its font and colour operators apply
            // to the Tj.
            StringBuilder content = new StringBuilder();
            content.Append("/Tx BMC\n");
            content.Append("q\n");
            content.Append("1 1 ");
            content.Append(FormatNumber(w - 2.0));
            content.Append(' ');
            content.Append(FormatNumber(h - 2.0));
            content.Append(" re W n\n");
            content.Append("BT\n");
            content.Append(da);
            content.Append('\n');
            content.Append(FormatNumber(textX));
            content.Append(' ');
            content.Append(FormatNumber(baseline));
            content.Append(" Td\n<");
            content.Append(hexText.ToString());
            content.Append("> Tj\nET\n");
            content.Append("Q\n");
            content.Append("EMC");

            byte[] textBytes = Encoding.GetEncoding("iso-8859-1").GetBytes(content.ToString());

            // The BBox spans the rectangle's size from the origin, so FlattenCore's matrix maps it
            // straight onto the widget's /Rect with a scale of 1.
            PdfDict xObjDict = new PdfDict();
            xObjDict.Set("Type", new PdfName("XObject"));
            xObjDict.Set("Subtype", new PdfName("Form"));
            xObjDict.Set("BBox", new PdfArray(new List<PdfObj>
            {
                new PdfReal(0), new PdfReal(0), new PdfReal(w), new PdfReal(h)
            }));

            // Without a /DR font dictionary no /Resources entry is written on the stream.
            if (drFontDict != null)
            {
                PdfDict resources = new PdfDict();
                resources.Set("Font", drFontDict);
                xObjDict.Set("Resources", resources);
            }

            return new PdfStream(xObjDict, textBytes);
        }

        /// <summary>
        /// Picks a state name from those offered by the field and its kids: empty gives Off, an
        /// exact ordinal match gives that state, a checked-looking value gives GetCheckboxOnValue's
        /// result, and anything else gives Off. With states Yes and Off, "Yes" matches directly,
        /// while "yes" takes the checked route and ends at Yes.
        /// </summary>
        private static void ApplyButtonValue(PdfDict fieldDict, string newValue, PdfDocument doc)
        {
            HashSet<string> stateNames = GetAllAppearanceStates(fieldDict, doc);

            string targetState;
            if (string.IsNullOrEmpty(newValue))
            {
                targetState = "Off";
            }
            else if (stateNames.Contains(newValue))
            {
                targetState = newValue;
            }
            else if (IsCheckedValue(newValue))
            {
                targetState = GetCheckboxOnValue(fieldDict, doc);
            }
            else
            {
                targetState = "Off";
            }

            // /V and /AS get the same name; FillCore then pushes it to the widget kids.
            fieldDict.Set("V", new PdfName(targetState));
            fieldDict.Set("AS", new PdfName(targetState));
        }

        /// <summary>
        /// Gathers state names from the field's own /AP /N and from each kid's, compared ordinally
        /// so names differing only in case stay distinct.
        /// </summary>
        private static HashSet<string> GetAllAppearanceStates(PdfDict fieldDict, PdfDocument doc)
        {
            HashSet<string> states = new HashSet<string>(StringComparer.Ordinal);
            CollectApNKeys(doc, fieldDict, states);
            PdfArray kids = doc.ResolveIfRef(fieldDict.Get("Kids")) as PdfArray;
            if (kids != null)
            {
                foreach (PdfObj k in kids.Items)
                {
                    PdfDict kid = doc.ResolveIfRef(k) as PdfDict;
                    if (kid != null) CollectApNKeys(doc, kid, states);
                }
            }
            return states;
        }

        /// <summary>
        /// Only a /N that is a dictionary and not a stream contributes names; a single appearance
        /// stream contributes none.
        /// </summary>
        private static void CollectApNKeys(PdfDocument doc, PdfDict dict, HashSet<string> states)
        {
            PdfDict ap = doc.ResolveIfRef(dict.Get("AP")) as PdfDict;
            if (ap == null) return;
            PdfObj n = doc.ResolveIfRef(ap.Get("N"));
            PdfDict nDict = n as PdfDict;
            if (nDict == null || n is PdfStream) return;
            foreach (KeyValuePair<string, PdfObj> e in nDict.Entries)
                states.Add(e.Key);
        }

        /// <summary>
        /// Returns the first key not equal to Off, ignoring case, searching the field's own /N
        /// before its kids in order; "Yes" is the fallback when no such key exists anywhere.
        /// </summary>
        private static string GetCheckboxOnValue(PdfDict fieldDict, PdfDocument doc)
        {
            PdfDict ap = doc.ResolveIfRef(fieldDict.Get("AP")) as PdfDict;
            if (ap != null)
            {
                PdfDict n = doc.ResolveIfRef(ap.Get("N")) as PdfDict;
                if (n != null)
                {
                    foreach (string key in n.Entries.Keys)
                        if (!string.Equals(key, "Off", StringComparison.OrdinalIgnoreCase))
                            return key;
                }
            }

            PdfArray kids = doc.ResolveIfRef(fieldDict.Get("Kids")) as PdfArray;
            if (kids != null)
            {
                foreach (PdfObj k in kids.Items)
                {
                    PdfDict kid = doc.ResolveIfRef(k) as PdfDict;
                    if (kid == null) continue;
                    PdfDict kidAp = doc.ResolveIfRef(kid.Get("AP")) as PdfDict;
                    if (kidAp == null) continue;
                    PdfDict kidN = doc.ResolveIfRef(kidAp.Get("N")) as PdfDict;
                    if (kidN == null) continue;
                    foreach (string key in kidN.Entries.Keys)
                        if (!string.Equals(key, "Off", StringComparison.OrdinalIgnoreCase))
                            return key;
                }
            }

            return "Yes";
        }

        /// <summary>
        /// Works like ApplyButtonValue for one widget: empty gives Off, a state name this widget
        /// has is used as is, a checked-looking value takes one of its non-Off states, and anything
        /// else gives Off. Which non-Off state is taken follows the HashSet's enumeration, which
        /// matters only when a widget has several.
        /// </summary>
        private static string ResolveKidButtonState(PdfDict kidDict, string value, PdfDocument doc)
        {
            if (string.IsNullOrEmpty(value)) return "Off";
            HashSet<string> known = new HashSet<string>(StringComparer.Ordinal);
            PdfDict ap = doc.ResolveIfRef(kidDict.Get("AP")) as PdfDict;
            if (ap != null)
            {
                PdfObj nObj = doc.ResolveIfRef(ap.Get("N"));
                PdfDict n = nObj as PdfDict;
                if (n != null && !(nObj is PdfStream))
                    foreach (string key in n.Entries.Keys) known.Add(key);
            }
            if (known.Contains(value)) return value;
            if (IsCheckedValue(value))
            {
                foreach (string key in known)
                    if (!string.Equals(key, "Off", StringComparison.OrdinalIgnoreCase))
                        return key;
            }
            return "Off";
        }

        /// <summary>
        /// Word matches ignore case, and only "1" counts as numeric, so "0", "false" and "no" are
        /// all treated as unchecked.
        /// </summary>
        private static bool IsCheckedValue(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "on", StringComparison.OrdinalIgnoreCase)
                || value == "1";
        }

        /// <summary>
        /// Bits of flags follow the PDF field flag numbering: bit 17 (1 &lt;&lt; 16) marks a
        /// pushbutton, reported as Unknown, bit 16 (1 &lt;&lt; 15) a radio group, and bit 18 (1
        /// &lt;&lt; 17) a combo box. A Btn field with flags 32768 maps to Radio and with 0 to
        /// Checkbox; a Ch field with 131072 maps to Dropdown.
        /// </summary>
        private static PdfFormFieldType MapFieldType(string fieldType, long flags)
        {
            if (fieldType == "Tx")
                return PdfFormFieldType.Text;

            if (fieldType == "Btn")
            {
                bool isPushButton = (flags & (1L << 16)) != 0;
                bool isRadio = (flags & (1L << 15)) != 0;
                if (isPushButton) return PdfFormFieldType.Unknown;
                return isRadio ? PdfFormFieldType.Radio : PdfFormFieldType.Checkbox;
            }

            if (fieldType == "Ch")
            {
                bool isCombo = (flags & (1L << 17)) != 0;
                return isCombo ? PdfFormFieldType.Dropdown : PdfFormFieldType.Listbox;
            }

            if (fieldType == "Sig")
                return PdfFormFieldType.Signature;

            return PdfFormFieldType.Unknown;
        }

        /// <summary>
        /// Builds a new top-level dictionary from the original's entries, so keys later set or
        /// removed on the copy leave the loaded object's own dictionary untouched; nested values
        /// are handed to Set as they are.
        /// </summary>
        private static PdfDict CloneDict(PdfDict original)
        {
            PdfDict clone = new PdfDict();
            foreach (KeyValuePair<string, PdfObj> kvp in original.Entries)
                clone.Set(kvp.Key, kvp.Value);
            return clone;
        }

        #endregion

        #region Init

        /// <summary>
        /// Ensures license is validated.
        /// </summary>
        private static void EnsureReady()
        {
            // Called first by every public entry point, including through delegation, so no
            // parsing happens before it.
            LicenseGuard.EnsureInitialized();
        }

        #endregion
    }
}
