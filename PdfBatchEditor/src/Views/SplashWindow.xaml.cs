using System;
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Extensions.DependencyInjection;

namespace PdfBatchEditor.Views
{
    /// <summary>
    /// Startup window: spinning rings and stepping dots while the application
    /// logs its environment, checks the license and restores the last session,
    /// then opens the main window.
    /// </summary>
    public partial class SplashWindow : Window
    {
        private readonly System.IServiceProvider _serviceProvider;
        private readonly Ellipse[] _dots;
        private int _currentDot;
        private System.Threading.CancellationTokenSource? _animationCts;
        private System.Windows.Media.Animation.Storyboard? _outerSpinStoryboard;
        private System.Windows.Media.Animation.Storyboard? _innerSpinStoryboard;

        public SplashWindow(System.IServiceProvider serviceProvider)
        {
            InitializeComponent();
            _serviceProvider = serviceProvider;
            _dots = new[] { Dot1, Dot2, Dot3, Dot4 };
            SetVersionLabel();
            Loaded += SplashWindow_Loaded;
        }

        private void SetVersionLabel()
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // Prefer the informational version, without its build metadata.
                var infoVersion = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>();
                if (infoVersion != null && !string.IsNullOrEmpty(infoVersion.InformationalVersion))
                {
                    var v = infoVersion.InformationalVersion;
                    // Build metadata after '+' is dropped; "2.1.0+abc123" becomes "2.1.0". A '+'
                    // at index 0 is left as is, since cutting there would leave an empty string.
                    var plus = v.IndexOf('+');
                    if (plus > 0)
                        v = v.Substring(0, plus);
                    VersionLabel.Text = "Version " + v;
                    return;
                }

                var version = assembly.GetName().Version;
                VersionLabel.Text = version != null ? $"Version {version.Major}.{version.Minor}.{version.Build}" : "Version 1.0.0";
            }
            catch
            {
                // Any failure reading attributes still leaves a visible version rather than
                // stopping the window from opening.
                VersionLabel.Text = "Version 1.0.0";
            }
        }

        /// <summary>Version (without the "+git.sha" build metadata) of an
        /// assembly deployed into the app's bin folder, or a placeholder when
        /// it can't be read. Best-effort - drives the launch-log entries.</summary>
        private static string GetLibraryVersion(string assemblyFileName)
        {
            try
            {
                // Looks only beside the executable, so a library loaded from elsewhere is reported
                // as "(not deployed)".
                string path = System.IO.Path.Combine(AppContext.BaseDirectory, assemblyFileName);
                if (!File.Exists(path))
                    return "(not deployed)";
                var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
                // ProductVersion is preferred because it usually carries the informational
                // version; FileVersion is used when it is null.
                var v = info.ProductVersion ?? info.FileVersion;
                if (string.IsNullOrEmpty(v))
                    return "(unknown)";
                var plus = v.IndexOf('+');
                if (plus > 0)
                    v = v.Substring(0, plus);
                return v;
            }
            catch
            {
                return "(error)";
            }
        }

        private async void SplashWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _animationCts = new System.Threading.CancellationTokenSource();

            // Start spinner animations
            StartSpinnerAnimations();

            // Start the progress dots sequence
            _ = StartDotAnimation(_animationCts.Token);

            // Run initialization
            await InitializeApplicationAsync();
        }

        private void StartSpinnerAnimations()
        {
            // Outer spinner - rotates clockwise
            _outerSpinStoryboard = new System.Windows.Media.Animation.Storyboard();
            var outerSpin = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromSeconds(2),
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };
            System.Windows.Media.Animation.Storyboard.SetTarget(outerSpin, SpinnerOuter);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(outerSpin, new PropertyPath("(UIElement.RenderTransform).(RotateTransform.Angle)"));
            _outerSpinStoryboard.Children.Add(outerSpin);
            _outerSpinStoryboard.Begin();

            // Inner spinner - rotates counter-clockwise
            _innerSpinStoryboard = new System.Windows.Media.Animation.Storyboard();
            var innerSpin = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 360,
                To = 0,
                Duration = TimeSpan.FromSeconds(1.5),
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };
            System.Windows.Media.Animation.Storyboard.SetTarget(innerSpin, SpinnerInner);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(innerSpin, new PropertyPath("(UIElement.RenderTransform).(RotateTransform.Angle)"));
            _innerSpinStoryboard.Children.Add(innerSpin);
            _innerSpinStoryboard.Begin();
        }

        private async System.Threading.Tasks.Task StartDotAnimation(System.Threading.CancellationToken ct)
        {
            var activeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#e94560"));
            var inactiveColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2d4059"));

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // The dots are UI elements, so their fills must be set on the dispatcher
                    // thread even though this loop resumes after awaits.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        for (int i = 0; i < _dots.Length; i++)
                        {
                            _dots[i].Fill = i == _currentDot ? activeColor : inactiveColor;
                        }
                    });

                    // Wraps around the four dots: 0,1,2,3,0... With a 400 ms delay one full sweep
                    // takes 1.6 seconds.
                    _currentDot = (_currentDot + 1) % _dots.Length;
                    // Cancelling the token ends the delay with TaskCanceledException, which the
                    // catch turns into a clean loop exit rather than an unobserved fault on the
                    // discarded task.
                    await System.Threading.Tasks.Task.Delay(400, ct);
                }
                catch (System.Threading.Tasks.TaskCanceledException)
                {
                    break;
                }
            }
        }

        private async System.Threading.Tasks.Task InitializeApplicationAsync()
        {
            var messageService = _serviceProvider.GetRequiredService<Services.IMessageService>();
            var settingsService = _serviceProvider.GetRequiredService<Services.SettingsService>();
            var licenseService = _serviceProvider.GetRequiredService<Services.ILicenseClientService>();
            ViewModels.MainViewModel? mainVm = null;

            try
            {
                // Step 0 - Starting
                UpdateProgress(0, "Starting...", "Preparing application");
                // VersionLabel.Text already starts with "Version ", so the log line reads "PDF
                // Batch Editor Version 2.1.0 starting".
                messageService.AddInfo("PDF Batch Editor " + VersionLabel.Text + " starting");
                messageService.AddInfo($"Platform: {Environment.OSVersion} ({(Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit")})");
                messageService.AddInfo(".NET Runtime: " + System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);
                messageService.AddInfo("PDF engine: Seltevan.PdfEditor v" + GetLibraryVersion("Seltevan.PdfEditor.dll"));
                messageService.AddInfo("OCR library: Seltevan.PdfOcr v" + GetLibraryVersion("Seltevan.PdfOcr.dll"));
                messageService.AddInfo("OCR library: Seltevan.PdfOcr.Windows v" + GetLibraryVersion("Seltevan.PdfOcr.Windows.dll"));
                messageService.AddInfo("OCR library: Seltevan.PdfOcr.Tesseract v" + GetLibraryVersion("Seltevan.PdfOcr.Tesseract.dll"));
                messageService.AddInfo("OCR library: TesseractOCR (native engine wrapper) v" + GetLibraryVersion("TesseractOCR.dll"));
                await System.Threading.Tasks.Task.Delay(300);

                // Step 1 - Initializing
                UpdateProgress(1, "Initializing...", "Setting up application data directory");
                settingsService.EnsureAppDataDirectoryExists();
                messageService.AddInfo("Data directory: " + settingsService.GetAppDataDirectory());
                await System.Threading.Tasks.Task.Delay(300);

                // Step 2 - Loading settings
                UpdateProgress(1, "Loading Settings...", "Reading previous application state");
                await System.Threading.Tasks.Task.Delay(400);

                // Step 3 - Checking License
                UpdateProgress(2, "Checking License...", "Validating license status");
                await licenseService.InitializeAsync();

                if (await licenseService.IsLicenseValidAsync())
                {
                    var email = await licenseService.GetLicenseEmailAsync();
                    UpdateProgress(2, "License Valid", !string.IsNullOrEmpty(email) ? $"Licensed to: {email}" : "Professional license active");
                    messageService.AddInfo(!string.IsNullOrEmpty(email) ? $"License valid - licensed to {email}" : "License valid - professional license active");
                }
                else
                {
                    var trialEndDate = await licenseService.GetTrialExpirationDateAsync();
                    if (trialEndDate.HasValue)
                    {
                        // Dates only, so the time of day does not matter; a trial ending today
                        // gives 0 and is treated as expired.
                        var daysRemaining = (trialEndDate.Value.Date - DateTime.Today).Days;
                        if (daysRemaining > 0)
                        {
                            UpdateProgress(2, "Trial Mode", $"{daysRemaining} days remaining");
                            messageService.AddWarning($"Trial mode - {daysRemaining} days remaining");
                        }
                        else
                        {
                            UpdateProgress(2, "Trial Expired", "Please activate a license");
                            messageService.AddWarning("Trial period has expired - please activate a license");
                        }
                    }
                    else
                    {
                        // No stored end date is taken to mean the trial has not begun yet.
                        UpdateProgress(2, "Trial Mode", "Starting trial period");
                        messageService.AddInfo("Trial mode - starting trial period");
                    }
                }
                await System.Threading.Tasks.Task.Delay(400);

                // Step 4 - Almost ready
                Seltevan.PdfEditor.Licensing.SeltevanLicense.Initialize();
                UpdateProgress(3, "Almost Ready...", "Preparing main interface");
                mainVm = CreateMainViewModel();

                // Re-open any PDFs the user had loaded in their last session
                // before the main window is created and shown.
                var restoreProgress = new Progress<string>(status => UpdateProgress(3, "Loading Files...", status));
                // Awaited before the main window exists, so restored files are in place when it
                // first shows; status text goes to the splash through Progress, which posts back
                // to the UI thread.
                await mainVm.RestoreLoadedFilesAsync(restoreProgress);

                UpdateProgress(3, "Ready!", "Launching application...");
                messageService.AddInfo("Application ready");
                await System.Threading.Tasks.Task.Delay(300);
            }
            catch (Exception ex)
            {
                messageService.AddError($"Startup error: {ex.Message}");
                UpdateProgress(3, "Error", $"Failed to initialize: {ex.Message}");
                // Keeps the error visible for three seconds before the main window replaces the
                // splash.
                await System.Threading.Tasks.Task.Delay(3000);
            }

            // Stop animations
            _animationCts?.Cancel();
            _outerSpinStoryboard?.Stop();
            _innerSpinStoryboard?.Stop();

            if (mainVm == null)
            {
                mainVm = CreateMainViewModel();
            }

            // Create and show main window
            var mainWindow = new MainWindow(_serviceProvider)
            {
                DataContext = mainVm
            };
            Application.Current.MainWindow = mainWindow;
            mainWindow.Show();

            // The new window is made MainWindow first so closing the splash does not end the
            // application.
            Close();
        }

        /// <summary>
        /// Every service is resolved from the container; a missing registration throws here, which
        /// during startup lands in the catch above.
        /// </summary>
        private ViewModels.MainViewModel CreateMainViewModel()
        {
            return new ViewModels.MainViewModel(
                _serviceProvider.GetRequiredService<Services.SettingsService>(),
                _serviceProvider.GetRequiredService<Services.FileService>(),
                _serviceProvider.GetRequiredService<Services.IMessageService>(),
                _serviceProvider.GetRequiredService<Services.ILicenseClientService>(),
                _serviceProvider.GetRequiredService<Services.LicenseGuard>(),
                _serviceProvider.GetRequiredService<Services.FindReplaceService>(),
                _serviceProvider.GetRequiredService<Services.RedactService>(),
                _serviceProvider.GetRequiredService<Services.OptimizeService>(),
                _serviceProvider.GetRequiredService<Services.PdfAService>(),
                _serviceProvider.GetRequiredService<Services.SignService>(),
                _serviceProvider.GetRequiredService<Services.SecurityService>(),
                _serviceProvider.GetRequiredService<Services.MergeService>(),
                _serviceProvider.GetRequiredService<Services.ImpositionService>(),
                _serviceProvider.GetRequiredService<Services.SplitService>(),
                _serviceProvider.GetRequiredService<Services.FormFillService>(),
                _serviceProvider.GetRequiredService<Services.RenameService>(),
                _serviceProvider.GetRequiredService<Services.BatesService>(),
                _serviceProvider.GetRequiredService<Services.WatermarkService>(),
                _serviceProvider.GetRequiredService<Services.MetadataService>(),
                _serviceProvider.GetRequiredService<Services.PipelineService>(),
                _serviceProvider.GetRequiredService<Services.BackupService>(),
                _serviceProvider.GetRequiredService<Services.OperationLogService>());
        }

        private void UpdateProgress(int step, string status, string detail)
        {
            // Setting _currentDot here also moves the dot loop's position, so the next tick lights
            // the dot after this step; the loop and this method race on the field, which is
            // harmless as it only affects which dot is lit.
            _currentDot = step;

            Dispatcher.Invoke(() =>
            {
                StatusLabel.Text = status;
                DetailLabel.Text = detail;

                // Update dot colors
                var activeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#e94560"));
                var inactiveColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2d4059"));

                for (int i = 0; i < _dots.Length; i++)
                {
                    // Dots up to and including the step are lit, so step 3 fills all four dots;
                    // the dot loop later overwrites this with a single lit dot until it is
                    // cancelled.
                    _dots[i].Fill = i <= step ? activeColor : inactiveColor;
                }
            });
        }

        protected override void OnClosed(EventArgs e)
        {
            _animationCts?.Cancel();
            _outerSpinStoryboard?.Stop();
            _innerSpinStoryboard?.Stop();
            base.OnClosed(e);
        }
    }
}
