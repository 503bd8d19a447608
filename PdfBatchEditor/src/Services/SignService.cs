using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using PdfBatchEditor.Models;
using Seltevan.PdfEditor;

namespace PdfBatchEditor.Services;

/// <summary>
/// Digital signing of a batch of PDFs with a PFX/P12 certificate, over
/// <see cref="PdfSigner"/>, the same way the pipeline's sign step signs.
/// </summary>
public class SignService
{
    private readonly IMessageService _messages;

    public SignService(IMessageService messages)
    {
        _messages = messages;
    }

    /// <summary>
    /// Opens the certificate file and describes it. A file that can't be opened (wrong password,
    /// not a PFX) is reported as an error and gives null.
    /// </summary>
    public CertificateInfo? LoadCertificate(string path, string password)
    {
        try
        {
            using var cert = X509CertificateLoader.LoadPkcs12FromFile(path, password);
            var now = DateTime.Now;
            return new CertificateInfo
            {
                Subject = cert.Subject,
                Serial = cert.SerialNumber,
                Expires = cert.NotAfter,
                IsValid = now >= cert.NotBefore && now <= cert.NotAfter
            };
        }
        catch (Exception ex)
        {
            _messages.AddError($"Could not open certificate {Path.GetFileName(path)} (wrong password or not a PFX/P12 file): {ExceptionFormatting.FormatShort(ex)}");
            return null;
        }
    }

    public async Task<SignResult> SignAsync(
        List<PdfFileItem> files,
        string certificatePath,
        string certificatePassword,
        SignatureType signatureType,
        string reason,
        string location,
        OutputMode outputMode,
        string suffix,
        string folder,
        bool preserveSubfolders,
        bool applyWatermark,
        string watermarkText,
        IProgress<SignProgress> progress,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var result = new SignResult();

        X509Certificate2 cert;
        try
        {
            cert = X509CertificateLoader.LoadPkcs12FromFile(certificatePath, certificatePassword);
        }
        catch (Exception ex)
        {
            // Without the certificate no file can be signed, so the whole batch counts as failed.
            _messages.AddError($"Could not open certificate {Path.GetFileName(certificatePath)}: {ExceptionFormatting.FormatShort(ex)}");
            result.FilesFailed = files.Count;
            result.Elapsed = sw.Elapsed;
            return result;
        }

        using (cert)
        {
            // With subfolders preserved, every file shares one common root. Otherwise each file
            // uses its own SourceRoot.
            string effectiveRoot = preserveSubfolders ? RenameService.ComputeCommonRoot(files) : string.Empty;

            for (int i = 0; i < files.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var file = files[i];
                progress.Report(new SignProgress
                {
                    CurrentFileIndex = i,
                    TotalFiles = files.Count,
                    StatusMessage = $"Signing {file.Name} ({i + 1}/{files.Count})"
                });

                try
                {
                    string root = !string.IsNullOrEmpty(effectiveRoot) ? effectiveRoot : file.SourceRoot;
                    string outputPath = FindReplaceService.ResolveOutputPath(
                        file.FullPath, outputMode, suffix, folder, preserveSubfolders, root);
                    string? outDir = Path.GetDirectoryName(outputPath);
                    if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
                        Directory.CreateDirectory(outDir);

                    var bytes = await File.ReadAllBytesAsync(file.FullPath, ct);

                    // The trial stamp goes on before signing: any change after it would break the
                    // signature.
                    if (applyWatermark && !string.IsNullOrEmpty(watermarkText))
                        bytes = await PdfWatermark.AddTextAsync(bytes, watermarkText, TrialWatermark.Options(), ct);

                    var signed = await PdfSigner.SignAsync(bytes, new PdfSignOptions
                    {
                        Certificate = cert,
                        Reason = reason,
                        Location = location,
                        Visible = signatureType == SignatureType.Visible
                    }, ct);
                    await File.WriteAllBytesAsync(outputPath, signed, ct);
                    result.FilesProcessed++;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    result.FilesFailed++;
                    _messages.AddError(ExceptionFormatting.FormatFileError(file.Name, ex));
                }
            }
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;
        progress.Report(new SignProgress
        {
            CurrentFileIndex = files.Count,
            TotalFiles = files.Count,
            StatusMessage = "Done"
        });
        return result;
    }
}
