/*
 * Fills PDF form fields and writes filled copies to disk in two ways: one set of typed values
 * applied to many input PDFs, or one template filled once per row of a tabular data file. Both
 * fill paths read bytes through a shared-access reader, place signature images first, then fill
 * text and checkbox values, optionally flatten, write the output, and optionally run a watermark
 * pass over the written file. Failures for a single file or row are counted in the result and
 * reported through the injected message service, and the loop continues. Checking for cancellation
 * before each file or row ends the run. The batch path also builds a data audit of skipped rows
 * and of mapped, unused and missing columns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Seltevan.PdfEditor;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services
{
    /// <summary>
    /// Holds no state besides the message sink, so one instance can serve successive runs; every
    /// method builds its own working collections.
    /// </summary>
    public class FormFillService
    {
        /// <summary>
        /// Receives all warnings and errors; the fill methods report problems here and keep going
        /// instead of throwing.
        /// </summary>
        private readonly IMessageService _messages;

        public FormFillService(IMessageService messages)
        {
            _messages = messages;
        }

        /// <summary>
        /// Reads the PDF's form fields into view models numbered from 1, in the order the library
        /// returns them. splitDuplicateWidgets is passed straight to the library. On any failure,
        /// including cancellation, the error is reported and the list collected so far is returned
        /// instead of throwing; that list is normally empty.
        /// </summary>
        public async Task<List<FormField>> GetFieldsAsync(string filePath, bool splitDuplicateWidgets, CancellationToken ct)
        {
            var fields = new List<FormField>();
            try
            {
                // Shared read so a file open elsewhere (Acrobat, the PDF editor...) can't
                // throw the "file is being used by another process" lock error here.
                var bytes = await ReadFileBytesSharedAsync(filePath, ct);
                var pdfFields = PdfFormFiller.GetFields(bytes, splitDuplicateWidgets);
                int id = 1;
                foreach (var f in pdfFields)
                {
                    // Null display names fall back to the internal name, and null values and
                    // option lists become empty ones, so callers never need null checks on these
                    // three properties.
                    fields.Add(new FormField
                    {
                        Id = id++,
                        Name = f.Name,
                        DisplayName = f.DisplayName ?? f.Name,
                        FieldType = f.Type.ToString(),
                        CurrentValue = f.Value ?? string.Empty,
                        Options = f.Options ?? new List<string>(),
                        HasDuplicateWidgets = f.HasDuplicateWidgets
                    });
                }
            }
            catch (Exception ex) { _messages.AddError($"Read form fields: {ExceptionFormatting.FormatShort(ex)}"); }
            return fields;
        }

        /// <summary>
        /// Fill a single set of values across many PDFs (or one) — the values typed manually.
        /// <paramref name="fileNamePattern"/>, when set, also renames each output file (replacing
        /// the name built from the suffix) — the same <c>{token}</c> syntax as the batch fill, with the
        /// input PDF's own name as <c>{name}</c> plus every form field as a token.
        /// </summary>
        public async Task<FormFillResult> FillSingleAsync(
            List<PdfFileItem> files,
            IReadOnlyList<FormField> fields,
            bool flatten,
            bool splitDuplicateWidgets,
            PdfFormFieldAlignment textAlignment,
            OutputMode outputMode,
            string suffix,
            string folder,
            bool preserveSubfolders,
            bool applyWatermark,
            string watermarkText,
            IProgress<FormProgress> progress,
            CancellationToken ct,
            string? fileNamePattern = null)
        {
            // Timing covers the whole run, including failed files, and is stored on the result at
            // the end.
            var sw = Stopwatch.StartNew();
            var result = new FormFillResult();

            // One options object for every fill in this run.
            var fillOptions = new PdfFormFillOptions { TextAlignment = textAlignment, SplitDuplicateWidgets = splitDuplicateWidgets };

            // Fields with an empty value are left untouched; checkbox values go through
            // NormalizeCheckboxValue.
            var fieldValues = new Dictionary<string, string>();
            // Signature fields are excluded here because their Value holds an image path, which is
            // handled separately below. Example: a checkbox whose Value is "true" and CheckedValue
            // is "Yes" is stored as "Yes".
            foreach (var f in fields.Where(f => !f.IsSignature && !string.IsNullOrEmpty(f.Value)))
            {
                var val = f.Value;
                if (f.IsCheckBox) val = NormalizeCheckboxValue(val, f.CheckedValue);
                fieldValues[f.Name] = val;
            }

            // Whitespace-only paths are dropped here, so they never produce a "not found" warning
            // for every file.
            var signatureFields = fields
                .Where(f => f.IsSignature && !string.IsNullOrWhiteSpace(f.Value))
                .Select(f => (name: f.Name, path: f.Value))
                .ToList();

            // With preserveSubfolders, one root shared by all inputs keeps their relative layout
            // under the output folder; when it comes back empty, each file's own SourceRoot is
            // used instead.
            string effectiveRoot = preserveSubfolders ? RenameService.ComputeCommonRoot(files) : string.Empty;

            List<OutputNaming.NameSegment>? namePlan = null;
            string[] nameCols = Array.Empty<string>();
            if (!string.IsNullOrWhiteSpace(fileNamePattern))
            {
                // The token list is "name", then every display name, then every internal name, and
                // nameCols below follows the same order so that a token's index selects its value.
                // Example: one field with DisplayName "Customer", Name "txtCust" and Value "Acme"
                // gives columns [name, Customer, txtCust] and values [file name, Acme, Acme].
                var columns = new[] { "name" }.Concat(fields.Select(f => f.DisplayName)).Concat(fields.Select(f => f.Name)).ToArray();
                namePlan = OutputNaming.BuildNamePlan(fileNamePattern!, columns, out var unknown);
                foreach (var u in unknown)
                    _messages.AddWarning($"Filename pattern token \"{{{u}}}\" doesn't match any field — it will be left blank.");
                // The field values are fixed for the whole run because the same typed values go
                // into every file; only slot 0 changes per file.
                string[] values = fields.Select(f => f.Value ?? string.Empty).ToArray();
                nameCols = new[] { string.Empty }.Concat(values).Concat(values).ToArray();
            }
            // Names already chosen in this run, compared case-insensitively, so that two inputs
            // never resolve to the same output name.
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int fi = 0; fi < files.Count; fi++)
            {
                ct.ThrowIfCancellationRequested();
                var file = files[fi];
                // Progress is reported before work on each file starts, so the index is zero-based
                // while the message counts from one.
                progress.Report(new FormProgress
                {
                    CurrentFileIndex = fi,
                    TotalFiles = files.Count,
                    CurrentFileName = file.Name,
                    StatusMessage = $"Filling {file.Name} ({fi + 1}/{files.Count})"
                });
                try
                {
                    string root = !string.IsNullOrEmpty(effectiveRoot) ? effectiveRoot : file.SourceRoot;
                    string outputPath = FindReplaceService.ResolveOutputPath(file.FullPath, outputMode, suffix, folder, preserveSubfolders, root);

                    // The filename pattern renames the file, keeping the resolved output folder.
                    if (namePlan != null)
                    {
                        nameCols[0] = Path.GetFileNameWithoutExtension(file.Name);
                        // fi + 1 is passed as the running number for this file. When resolved is
                        // false, the suffix-based path from ResolveOutputPath stays in place.
                        var (built, resolved) = OutputNaming.BuildNameFromPlan(namePlan, nameCols, fi + 1);
                        if (resolved)
                        {
                            string dir = Path.GetDirectoryName(outputPath) ?? ".";
                            string safe = OutputNaming.SanitizeFileName(built);
                            string final = safe;
                            int n = 2;
                            // Appends _2, _3 and so on until the name is new in this run and does
                            // not point at the input itself, so a pattern can never overwrite a
                            // source PDF. Example: two files that both build "Acme" get Acme.pdf
                            // and Acme_2.pdf; a file already named Acme.pdf in that folder gets
                            // Acme_2.pdf.
                            while (!usedNames.Add(final) || string.Equals(Path.Combine(dir, final + ".pdf"), file.FullPath, StringComparison.OrdinalIgnoreCase))
                                final = $"{safe}_{n++}";
                            outputPath = Path.Combine(dir, final + ".pdf");
                        }
                    }

                    string? dirPath = Path.GetDirectoryName(outputPath);
                    // Creating the folder here covers subfolder layouts and pattern-renamed
                    // outputs whose directory may not exist yet.
                    if (!string.IsNullOrEmpty(dirPath) && !Directory.Exists(dirPath)) Directory.CreateDirectory(dirPath);

                    var bytes = await ReadFileBytesSharedAsync(file.FullPath, ct);
                    int signaturesPlaced = 0;
                    if (signatureFields.Count > 0)
                        (bytes, signaturesPlaced) = ApplySignatureImages(bytes, signatureFields, file.Name);
                    var filled = PdfFormFiller.Fill(bytes, fieldValues, fillOptions);
                    // Flattening is skipped whenever duplicate widgets are split, even if flatten
                    // was requested.
                    if (flatten && !splitDuplicateWidgets) filled = PdfFormFiller.Flatten(filled);
                    // The output is written before the watermark because the watermark pass reads
                    // the file on disk and then replaces it.
                    await File.WriteAllBytesAsync(outputPath, filled, ct);
                    if (applyWatermark && !string.IsNullOrEmpty(watermarkText))
                        await ApplyWatermarkAsync(outputPath, watermarkText);
                    result.FilesProcessed++;
                    // FieldsFilled counts the values sent to the filler plus the images placed,
                    // not the fields the library actually changed; for example, 4 values and 1
                    // placed signature add 5 for each file.
                    result.FieldsFilled += fieldValues.Count + signaturesPlaced;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Any other failure marks this file as failed and moves on to the next one;
                    // cancellation was rethrown just above, so it ends the whole run.
                    result.FilesFailed++;
                    _messages.AddError(ExceptionFormatting.FormatFileError(file.Name, ex));
                }
            }
            sw.Stop();
            result.Elapsed = sw.Elapsed;
            // The final report uses files.Count as the index so that a progress display reads
            // complete.
            progress.Report(new FormProgress { CurrentFileIndex = files.Count, TotalFiles = files.Count, StatusMessage = "Done" });
            return result;
        }

        /// <summary>
        /// Fill one PDF template once per data row and write one PDF per row. This mirrors the
        /// mail-merge idea: data rows supply values, while <paramref name="outputFolder"/> is a
        /// normal output target every time.
        /// </summary>
        public async Task<FormFillResult> FillBatchAsync(
            PdfFileItem templateFile,
            string csvPath,
            IReadOnlyList<FormField> fields,
            bool flatten,
            bool splitDuplicateWidgets,
            PdfFormFieldAlignment textAlignment,
            string outputFolder,
            string outputSuffix,
            string? fileNameColumn,
            string? fileNamePattern,
            bool applyWatermark,
            string watermarkText,
            IProgress<FormProgress> progress,
            CancellationToken ct)
        {
            var sw = Stopwatch.StartNew();
            var result = new FormFillResult();
            var fillOptions = new PdfFormFillOptions { TextAlignment = textAlignment, SplitDuplicateWidgets = splitDuplicateWidgets };
            // One outer try wraps the whole batch. An error before the row loop, such as an
            // unreadable data file or template, is counted as a single failure named "Batch fill".
            try
            {
                // The folder is created before the data file is read, so a run that finds no rows
                // still leaves it behind.
                if (!Directory.Exists(outputFolder)) Directory.CreateDirectory(outputFolder);

                // Each row arrives as an array of cells, and its index plus one is recorded as its
                // line number in the audit.
                var rows = await TabularDataReader.ReadRowsAsync(csvPath, ct);

                // Data-adequacy audit. Comment and blank rows before the header are skipped
                // and counted, so the first real row becomes the header.
                var audit = new BatchDataAudit { DataSourcePath = csvPath, TotalRawRows = rows.Count };
                result.BatchAudit = audit;

                int headerIndex = -1;
                for (int i = 0; i < rows.Count; i++)
                {
                    var r = rows[i];
                    if (r.Length > 0 && r[0].TrimStart().StartsWith('#')) { audit.CommentRowsSkipped++; audit.CommentLineNumbers.Add(i + 1); continue; }
                    if (r.Length == 0 || !r.Any(f => !string.IsNullOrWhiteSpace(f))) { audit.BlankRowsSkipped++; audit.BlankLineNumbers.Add(i + 1); continue; }
                    headerIndex = i;
                    break;
                }

                if (headerIndex < 0) { _messages.AddWarning("Data file is empty or has no data rows."); return result; }

                // Headers are trimmed so that " City " in the file matches a mapping of "City".
                // Blank header cells stay in the array to keep column indices aligned but are left
                // out of the audit list.
                var headers = rows[headerIndex].Select(h => h.Trim()).ToArray();
                audit.HeaderLineNumber = headerIndex + 1;
                audit.Headers.AddRange(headers.Where(h => !string.IsNullOrWhiteSpace(h)));

                // A field counts as mapped when MappedColumn is non-empty, whether or not that
                // column exists; missing columns are caught by the check below.
                var mappedFieldList = fields.Where(f => !string.IsNullOrEmpty(f.MappedColumn)).ToList();
                foreach (var f in mappedFieldList) audit.MappedFields.Add((f.Name, f.MappedColumn));
                foreach (var f in fields.Where(f => string.IsNullOrEmpty(f.MappedColumn))) audit.UnmappedFormFields.Add(f.Name);

                // Provenance: header columns no form field is mapped to are reported as
                // unused, and mapped columns missing from the header as missing — otherwise
                // a renamed or misaligned data column goes silently unnoticed.
                var headerSet = new HashSet<string>(audit.Headers, StringComparer.OrdinalIgnoreCase);
                // Both sets compare case-insensitively, the same rule the column lookup uses
                // later, so "city" and "City" count as one column.
                var usedHeaders = new HashSet<string>(mappedFieldList.Select(f => f.MappedColumn), StringComparer.OrdinalIgnoreCase);
                foreach (var h in audit.Headers) if (!usedHeaders.Contains(h)) audit.UnusedCsvColumns.Add(h);
                foreach (var f in mappedFieldList) if (!headerSet.Contains(f.MappedColumn)) audit.MissingCsvColumns.Add(f.MappedColumn);

                // Keep each row's original data-file line number so audits/errors stay
                // meaningful when the data has comment lines or embedded newlines.
                var indexedDataRows = new List<(int lineNumber, string[] row)>();
                // Comment and blank rows after the header are skipped with the same tests as
                // before it, and their line numbers go into the same audit lists.
                for (int i = headerIndex + 1; i < rows.Count; i++)
                {
                    var r = rows[i];
                    if (r.Length > 0 && r[0].TrimStart().StartsWith('#')) { audit.CommentRowsSkipped++; audit.CommentLineNumbers.Add(i + 1); continue; }
                    if (r.Length == 0 || !r.Any(f => !string.IsNullOrWhiteSpace(f))) { audit.BlankRowsSkipped++; audit.BlankLineNumbers.Add(i + 1); continue; }
                    // Rows with embedded line breaks are still filled; they are only flagged in
                    // the audit.
                    if (RowHasEmbeddedNewline(r)) audit.RowsWithEmbeddedNewlines.Add(i + 1);
                    indexedDataRows.Add((i + 1, r));
                }
                audit.DataRowsProcessed = indexedDataRows.Count;

                if (indexedDataRows.Count == 0) { _messages.AddWarning("Data file has no data rows."); return result; }

                // The template is read once, and the same byte array is handed to every row.
                var templateBytes = await ReadFileBytesSharedAsync(templateFile.FullPath, ct);
                int dataRowCount = indexedDataRows.Count;
                // Each mapped field is paired with its header index, or with -1 when the column is
                // absent. Such fields are skipped on every row, as are rows too short to reach the
                // column.
                var fieldColIndex = mappedFieldList
                    .Select(f => (field: f, col: Array.FindIndex(headers, h => h.Equals(f.MappedColumn, StringComparison.OrdinalIgnoreCase))))
                    .ToList();

                // nameColIdx is -1 when no filename column is set or it is not in the header,
                // which keeps the row-number naming.
                int nameColIdx = string.IsNullOrWhiteSpace(fileNameColumn)
                    ? -1
                    : Array.FindIndex(headers, h => h.Equals(fileNameColumn, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(fileNameColumn) && nameColIdx < 0)
                    _messages.AddWarning($"Filename column \"{fileNameColumn}\" was not found in the data file — falling back to row numbering.");

                // Filename pattern ("{Customer}_{InvoiceNo}") takes precedence over the
                // single-column option: tokens match data columns.
                List<OutputNaming.NameSegment>? namePlan = null;
                if (!string.IsNullOrWhiteSpace(fileNamePattern))
                {
                    // Pattern tokens are resolved against the trimmed header names, so each row's
                    // cells can later be passed directly as the token values.
                    namePlan = OutputNaming.BuildNamePlan(fileNamePattern!, headers, out var unknownTokens);
                    foreach (var u in unknownTokens)
                        _messages.AddWarning($"Filename pattern token \"{{{u}}}\" doesn't match any column — it will be left blank.");
                }

                var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // row counts data rows only, starting at 1, and is used in names and messages;
                // csvLineNumber points back into the data file.
                for (int row = 1; row <= dataRowCount; row++)
                {
                    ct.ThrowIfCancellationRequested();
                    progress.Report(new FormProgress
                    {
                        CurrentFileIndex = row - 1,
                        TotalFiles = dataRowCount,
                        StatusMessage = $"Generating document {row}/{dataRowCount}"
                    });

                    var indexedRow = indexedDataRows[row - 1];
                    int csvLineNumber = indexedRow.lineNumber;
                    var dataRow = indexedRow.row;

                    var fieldValues = new Dictionary<string, string>();
                    var signatures = new List<(string name, string path)>();
                    bool any = false;
                    // any becomes true when a mapped column, signature or not, has a non-empty
                    // trimmed cell. Signature cells are image paths and never enter fieldValues.
                    foreach (var (f, col) in fieldColIndex)
                    {
                        if (col < 0 || col >= dataRow.Length) continue;
                        var v = dataRow[col].Trim();
                        if (!string.IsNullOrEmpty(v)) any = true;
                        if (f.IsSignature) { if (!string.IsNullOrEmpty(v)) signatures.Add((f.Name, v)); continue; }
                        if (f.IsCheckBox) v = NormalizeCheckboxValue(v, f.CheckedValue);
                        fieldValues[f.Name] = v; // empty fills an empty field ("" means empty text)
                    }
                    // A row whose mapped columns — including signatures — are all blank; the
                    // document still renders with the unfilled template, so call it out.
                    if (!any && fieldColIndex.Count > 0) audit.RowsWithNoMappedValues.Add(csvLineNumber);

                    try
                    {
                        var bytes = templateBytes;
                        int signaturesPlaced = 0;
                        // The context string names both the row counter and the file line, so
                        // signature warnings can be traced back to the data.
                        if (signatures.Count > 0)
                            (bytes, signaturesPlaced) = ApplySignatureImages(bytes, signatures, $"Row {row} (CSV line {csvLineNumber})");
                        var filled = PdfFormFiller.Fill(bytes, fieldValues, fillOptions);
                        if (flatten && !splitDuplicateWidgets) filled = PdfFormFiller.Flatten(filled);
                        string suffix = string.IsNullOrEmpty(outputSuffix) ? "" : outputSuffix;
                        // The default name is the template name, the suffix, an underscore and the
                        // row number; for example, Invoice.pdf with suffix "_filled" on row 3
                        // gives Invoice_filled_3. A resolved pattern, or failing that a non-empty
                        // filename cell, replaces it, and the suffix is appended to that name.
                        string baseName = $"{Path.GetFileNameWithoutExtension(templateFile.Name)}{suffix}_{row}";
                        if (namePlan != null)
                        {
                            // The row counter is passed as the running number. When a pattern is
                            // set but does not resolve, the default name stays and the filename
                            // column is not consulted.
                            var (built, resolved) = OutputNaming.BuildNameFromPlan(namePlan, dataRow, row);
                            if (resolved) baseName = OutputNaming.SanitizeFileName(built) + suffix;
                        }
                        else if (nameColIdx >= 0 && nameColIdx < dataRow.Length)
                        {
                            var fn = dataRow[nameColIdx].Trim();
                            if (!string.IsNullOrEmpty(fn)) baseName = OutputNaming.SanitizeFileName(fn) + suffix;
                        }

                        // Duplicates within this run get _2, _3 and so on; for example, three rows
                        // naming "Acme" produce Acme, Acme_2 and Acme_3. Files left in the folder
                        // by earlier runs are not in the set, and WriteAllBytesAsync overwrites
                        // them.
                        string fileName = baseName;
                        int n = 2;
                        while (!usedNames.Add(fileName)) fileName = baseName + "_" + (n++);

                        string outputPath = Path.Combine(outputFolder, fileName + ".pdf");
                        await File.WriteAllBytesAsync(outputPath, filled, ct);
                        if (applyWatermark && !string.IsNullOrEmpty(watermarkText))
                            await ApplyWatermarkAsync(outputPath, watermarkText);
                        result.FilesProcessed++;
                        result.FieldsFilled += fieldValues.Count + signaturesPlaced;
                    }
                    catch (Exception rowEx)
                    {
                        // A failing row is recorded in FileErrors under its row and line, and the
                        // loop continues with the next row.
                        result.FilesFailed++;
                        string msg = ExceptionFormatting.FormatShort(rowEx);
                        result.FileErrors.Add(($"Row {row} (CSV line {csvLineNumber})", msg));
                        _messages.AddError($"Row {row} (CSV line {csvLineNumber}): {msg}");
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Reached for failures outside the per-row catch, such as reading the data or the
                // template. The whole batch then adds one failure on top of any rows already
                // counted.
                result.FilesFailed++;
                string msg = ExceptionFormatting.FormatShort(ex);
                result.FileErrors.Add(("Batch fill", msg));
                _messages.AddError($"Batch fill: {msg}");
            }

            sw.Stop();
            result.Elapsed = sw.Elapsed;
            // Batch completion reports 0 of 0, unlike the single fill, which reports files.Count
            // of files.Count.
            progress.Report(new FormProgress { CurrentFileIndex = 0, TotalFiles = 0, StatusMessage = "Done" });
            return result;
        }

        /// <summary>
        /// Embed each configured PNG/JPEG into its named signature field via <see cref="PdfSignatureImage"/>.
        /// Missing or unreadable files are skipped with a warning so one bad path doesn't sink the whole
        /// fill. Returns the updated bytes and the count actually placed.
        /// </summary>
        private (byte[] bytes, int placed) ApplySignatureImages(
            byte[] pdfBytes,
            IReadOnlyList<(string name, string path)> signatures,
            string contextName)
        {
            // pdfBytes is replaced after each successful image, so later images are placed onto
            // the result of earlier ones; a failed image leaves the bytes as they were before it.
            int placed = 0;
            foreach (var (name, rawPath) in signatures)
            {
                // Paths are trimmed because they come straight from typed values or data cells.
                // The extension is checked before existence, so a file of the wrong type gets the
                // type warning rather than "not found".
                var path = rawPath.Trim();
                if (string.IsNullOrEmpty(path)) continue;
                var ext = Path.GetExtension(path);
                if (!ext.Equals(".png", StringComparison.OrdinalIgnoreCase)
                    && !ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
                    && !ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
                {
                    _messages.AddWarning($"{contextName}: signature image for \"{name}\" must be a .png or .jpg file: {path}");
                    continue;
                }
                if (!File.Exists(path))
                {
                    _messages.AddWarning($"{contextName}: signature image for \"{name}\" not found: {path}");
                    continue;
                }
                try
                {
                    var imageBytes = File.ReadAllBytes(path);
                    pdfBytes = PdfSignatureImage.Fill(pdfBytes, imageBytes, new PdfSignatureImageOptions { FieldName = name });
                    placed++;
                }
                catch (Exception ex)
                {
                    _messages.AddWarning($"{contextName}: could not place signature image into \"{name}\": {ExceptionFormatting.FormatShort(ex)}");
                }
            }
            return (pdfBytes, placed);
        }

        /// <summary>
        /// Open a PDF read-only but with FileShare.ReadWrite, so we can load it even while
        /// Acrobat or another app has it open (plain File.ReadAllBytes acquires an exclusive
        /// lock and fails with "The file is being used by another process").
        /// </summary>
        private static async Task<byte[]> ReadFileBytesSharedAsync(string path, CancellationToken ct)
        {
            await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The buffer is sized from the length when the file is opened. ReadExactlyAsync throws
            // EndOfStreamException if the stream yields fewer bytes, for example when another
            // process shortens the file meanwhile.
            var buffer = new byte[fs.Length];
            await fs.ReadExactlyAsync(buffer, ct);
            return buffer;
        }

        /// <summary>True if any cell contains an embedded CR or LF (e.g. a multi-line text field).</summary>
        private static bool RowHasEmbeddedNewline(string[] row)
        {
            // Scans cells left to right and stops at the first CR or LF found.
            for (int ci = 0; ci < row.Length; ci++)
            {
                var cell = row[ci];
                for (int i = 0; i < cell.Length; i++) if (cell[i] == '\r' || cell[i] == '\n') return true;
            }
            return false;
        }

        /// <summary>
        /// Map a CSV/XLSX cell value to a checkbox state: the field's real checked value, or "Off".
        /// Truthy spellings that are not the real state still mean "checked" and become
        /// <see cref="FormField.CheckedValue"/>.
        /// </summary>
        private static string NormalizeCheckboxValue(string value, string checkedValue)
        {
            // Example with checkedValue "Yes_1": " yes_1 " returns "Yes_1", "TRUE" or "1" returns
            // "Yes_1", and "no", "0" or any other text returns "Off". Checking the exact state
            // first keeps a custom state name working even though it is not one of the truthy
            // spellings.
            value = value.Trim();
            if (!string.IsNullOrEmpty(checkedValue) && value.Equals(checkedValue, StringComparison.OrdinalIgnoreCase))
                return checkedValue;
            bool isTruthy =
                value.Equals("Yes", StringComparison.OrdinalIgnoreCase)
                || value.Equals("On", StringComparison.OrdinalIgnoreCase)
                || value.Equals("True", StringComparison.OrdinalIgnoreCase)
                || value.Equals("Checked", StringComparison.OrdinalIgnoreCase)
                || value == "1";
            return isTruthy ? checkedValue : "Off";
        }

        /// <summary>
        /// Apply the configured watermark text to one output file. The pass writes to a
        /// temp file and only replaces <paramref name="filePath"/> on success.
        /// </summary>
        private static async Task ApplyWatermarkAsync(string filePath, string watermarkText)
        {
            // Font size, opacity and position are the same for every file.
            var options = new PdfWatermarkOptions { FontSize = 10, Opacity = 0.3, Position = WatermarkPosition.Center };
            // A unique temp name for each call keeps concurrent or repeated watermark passes from
            // sharing a file.
            string temp = Path.Combine(Path.GetTempPath(), $"pbe_wm_{Guid.NewGuid():N}.pdf");
            try
            {
                // The watermark pass gets CancellationToken.None, so once started it finishes even
                // if the run is cancelled. The output is overwritten only after the pass succeeds,
                // and the finally block removes the temp file either way.
                await PdfWatermark.AddTextAsync(filePath, temp, watermarkText, options, CancellationToken.None);
                File.Copy(temp, filePath, overwrite: true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
