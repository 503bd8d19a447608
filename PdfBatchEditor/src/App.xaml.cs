using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using PdfBatchEditor.Services;
using PdfBatchEditor.Views;

namespace PdfBatchEditor;

/// <summary>
/// Builds the service container and opens the splash window, which checks the licence, restores
/// the last session and then opens the main window.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var services = new ServiceCollection();
        services.AddSingleton<IMessageService, MessageService>();
        services.AddSingleton<SettingsService>();
        services.AddSingleton<BackupService>();
        services.AddSingleton<OperationLogService>();
        services.AddSingleton<TrialUsageCounter>();
        services.AddSingleton<ILicenseClientService, LicenseClientService>();
        services.AddSingleton<LicenseGuard>();
        services.AddSingleton<FileService>();
        services.AddSingleton<FindReplaceService>();
        services.AddSingleton<RedactService>();
        services.AddSingleton<OptimizeService>();
        services.AddSingleton<PdfAService>();
        services.AddSingleton<SignService>();
        services.AddSingleton<SecurityService>();
        services.AddSingleton<MergeService>();
        services.AddSingleton<ImpositionService>();
        services.AddSingleton<SplitService>();
        services.AddSingleton<FormFillService>();
        services.AddSingleton<RenameService>();
        services.AddSingleton<BatesService>();
        services.AddSingleton<WatermarkService>();
        services.AddSingleton<MetadataService>();
        services.AddSingleton<PipelineService>();
        services.AddSingleton<PdfInspectorService>();

        // The splash stays until the main window replaces it, so the application must not end when
        // the splash closes.
        var splash = new SplashWindow(services.BuildServiceProvider());
        splash.Show();
    }
}
