/*
 * Encrypts or decrypts a batch of PDF files with the PDF library's PdfSecurity, writing each
 * result to a path resolved by FindReplaceService and optionally stamping a text watermark. Both
 * batch methods share one loop: report progress, check cancellation, resolve and create the output
 * folder, read the source with shared access, transform, write, and count the file as processed or
 * failed. Encryption stamps the plaintext bytes in memory before encrypting. Decryption writes the
 * decrypted file first and then stamps it on disk through a temp file. MapPermissions translates
 * the application's permission flags into the library's enum.
 */
using System.Diagnostics;
using System.IO;
using Seltevan.PdfEditor;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

/// <summary>
/// Handles batch PDF encryption and decryption.
/// </summary>
public class SecurityService
{
    private readonly IMessageService _messages;

    public SecurityService(IMessageService messages)
    {
        _messages = messages;
    }

    /// <summary>
    /// Encrypt all files with the given passwords and permissions.
    /// </summary>
    public async Task<SecurityResult> EncryptAsync(
        List<PdfFileItem> files,
        string userPassword,
        string ownerPassword,
        PdfPermissionFlags permissions,
        OutputMode outputMode,
        string suffix,
        string? folder,
        bool preserveSubfolders,
        bool applyWatermark,
        string watermarkText,
        IProgress<SecurityProgress> progress,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var result = new SecurityResult();

        // Both passwords and the mapped permissions are built once and reused for every file.
        var encryptOptions = new PdfEncryptOptions
        {
            UserPassword = userPassword,
            OwnerPassword = ownerPassword,
            Permissions = MapPermissions(permissions)
        };

        // As in the other batch services, one shared root is used when subfolders are kept, with
        // each file's SourceRoot as the fallback when none is found.
        var effectiveRoot = preserveSubfolders ? RenameService.ComputeCommonRoot(files) : string.Empty;

        for (int i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();

            var file = files[i];
            progress.Report(new SecurityProgress
            {
                CurrentFileIndex = i,
                TotalFiles = files.Count,
                CurrentFileName = file.Name,
                StatusMessage = $"Encrypting {file.Name} ({i + 1}/{files.Count})"
            });

            try
            {
                var effectiveRootForFile = !string.IsNullOrEmpty(effectiveRoot) ? effectiveRoot : file.SourceRoot;
                var outputPath = FindReplaceService.ResolveOutputPath(
                    file.FullPath, outputMode, suffix, folder, preserveSubfolders, effectiveRootForFile);

                // Ensure the output directory exists
                var outputDir = Path.GetDirectoryName(outputPath);
                // Output folders are created per file so nested output paths can be written.
                if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
                    Directory.CreateDirectory(outputDir);

                // Shared read access lets a file that another program holds open for writing still
                // be read.
                byte[] fileBytes = await ReadFileBytesSharedAsync(file.FullPath, ct);
                // The watermark goes on before encryption: the library stamps no encrypted file.
                if (applyWatermark && !string.IsNullOrEmpty(watermarkText))
                    fileBytes = await PdfWatermark.AddTextAsync(fileBytes, watermarkText,
                        new PdfWatermarkOptions { FontSize = 10, Opacity = 0.3, Position = WatermarkPosition.Bottom }, CancellationToken.None);
                // The in-memory stamp uses the same options as ApplyWatermarkAsync and gets
                // CancellationToken.None, so cancellation is seen only between files and during
                // the write.
                byte[] encrypted = PdfSecurity.Encrypt(fileBytes, encryptOptions);
                await File.WriteAllBytesAsync(outputPath, encrypted, ct);

                result.FilesProcessed++;
            }
            catch (OperationCanceledException)
            {
                // Cancellation leaves the loop at once, and outputs already written stay on disk.
                throw;
            }
            catch (Exception ex)
            {
                // Any per-file error, from path resolution to the library calls, is recorded and
                // the batch continues.
                result.FilesFailed++;
                var shortMsg = ExceptionFormatting.FormatShort(ex);
                result.FileErrors.Add((file.Name, shortMsg));
                _messages.AddError($"{file.Name}: {shortMsg}");
            }
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;

        // An index equal to the file count signals completion.
        progress.Report(new SecurityProgress { CurrentFileIndex = files.Count, TotalFiles = files.Count, StatusMessage = "Done" });
        return result;
    }

    /// <summary>
    /// Decrypt all files with the given password.
    /// </summary>
    public async Task<SecurityResult> DecryptAsync(
        List<PdfFileItem> files,
        string password,
        OutputMode outputMode,
        string suffix,
        string? folder,
        bool preserveSubfolders,
        bool applyWatermark,
        string watermarkText,
        IProgress<SecurityProgress> progress,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var result = new SecurityResult();

        var effectiveRoot = preserveSubfolders ? RenameService.ComputeCommonRoot(files) : string.Empty;

        for (int i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();

            var file = files[i];
            progress.Report(new SecurityProgress
            {
                CurrentFileIndex = i,
                TotalFiles = files.Count,
                CurrentFileName = file.Name,
                StatusMessage = $"Decrypting {file.Name} ({i + 1}/{files.Count})"
            });

            try
            {
                var effectiveRootForFile = !string.IsNullOrEmpty(effectiveRoot) ? effectiveRoot : file.SourceRoot;
                var outputPath = FindReplaceService.ResolveOutputPath(
                    file.FullPath, outputMode, suffix, folder, preserveSubfolders, effectiveRootForFile);

                // Ensure the output directory exists
                var outputDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
                    Directory.CreateDirectory(outputDir);

                byte[] fileBytes = await ReadFileBytesSharedAsync(file.FullPath, ct);
                // The single password is tried on every file, and a failure here lands in the
                // per-file error branch.
                byte[] decrypted = PdfSecurity.Decrypt(fileBytes, password);
                await File.WriteAllBytesAsync(outputPath, decrypted, ct);

                // Unlike encryption, the watermark goes on after the decrypted file is on disk, so
                // a stamping error marks the file failed while the decrypted output remains.
                if (applyWatermark && !string.IsNullOrEmpty(watermarkText))
                {
                    await ApplyWatermarkAsync(outputPath, watermarkText);
                }

                result.FilesProcessed++;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                result.FilesFailed++;
                var shortMsg = ExceptionFormatting.FormatShort(ex);
                result.FileErrors.Add((file.Name, shortMsg));
                _messages.AddError($"{file.Name}: {shortMsg}");
            }
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;

        progress.Report(new SecurityProgress { CurrentFileIndex = files.Count, TotalFiles = files.Count, StatusMessage = "Done" });
        return result;
    }

    // ── Shared Helpers ──────────────────────────────────────────────────

    internal static PdfPermissions MapPermissions(PdfPermissionFlags flags)
    {
        // Starts from no permissions and sets each library bit whose application flag is present.
        // Application flags without a line here are dropped, so zero in means zero out.
        PdfPermissions p = 0;
        if (flags.HasFlag(PdfPermissionFlags.Print))           p |= PdfPermissions.Print;
        if (flags.HasFlag(PdfPermissionFlags.ModifyContents))  p |= PdfPermissions.ModifyContents;
        if (flags.HasFlag(PdfPermissionFlags.CopyText))        p |= PdfPermissions.CopyText;
        if (flags.HasFlag(PdfPermissionFlags.AddAnnotations))  p |= PdfPermissions.AddAnnotations;
        if (flags.HasFlag(PdfPermissionFlags.FillForms))       p |= PdfPermissions.FillForms;
        if (flags.HasFlag(PdfPermissionFlags.PrintHighQuality)) p |= PdfPermissions.PrintHighQuality;
        return p;
    }

    private static async Task<byte[]> ReadFileBytesSharedAsync(string path, CancellationToken ct)
    {
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // The buffer is sized once from the length at open time. ReadExactlyAsync throws
        // EndOfStreamException if the file yields fewer bytes than that.
        var buffer = new byte[fs.Length];
        await fs.ReadExactlyAsync(buffer, ct);
        return buffer;
    }

    private static async Task ApplyWatermarkAsync(string filePath, string watermarkText)
    {
        var options = new PdfWatermarkOptions
        {
            FontSize = 10,
            Opacity = 0.3,
            Position = WatermarkPosition.Bottom
        };

        // Uses the same temp-file round trip as the redaction service: the stamped copy goes to a
        // unique temp path and is copied over the output.
        var temp = Path.Combine(Path.GetTempPath(), $"pbe_wm_{Guid.NewGuid():N}.pdf");
        try
        {
            await PdfWatermark.AddTextAsync(filePath, temp, watermarkText, options, CancellationToken.None);
            File.Copy(temp, filePath, overwrite: true);
        }
        finally
        {
            // The temp copy is deleted whether or not stamping or the copy-back succeeded.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
