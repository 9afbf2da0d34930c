/*
 * Starts the exam client as a single instance and sends it straight into an exam launch driven by
 * one command-line URI. OnStartup takes a named mutex, reads keys e and a from that URI's query,
 * and hands them to LaunchFromTokenAsync. That method opens the exam window, verifies the token,
 * then downloads the exam package in a loop that can prompt for retry, and finally passes the
 * files to the window. Closing the window makes MainWindow_Closed either show a result window or
 * log out and shut down, and it then clears _mainWindow. The launch code checks _mainWindow after
 * each await to notice that close.
 */
using ExamClient;
using AlveVel;
using AlveVel.Models;
using AlveVel.ViewModels;
using Strings;
using System.Web;
using System.Windows;

namespace App_MOS;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Kept in a static field for the life of the app so this process keeps owning the named mutex.
    /// </summary>
    private static Mutex? _mutex;
    /// <summary>
    /// Exists only during one launch: it is created before token verification and disposed and
    /// nulled in the launch method's finally block.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Null once MainWindow_Closed has run; code that resumes after an await treats null as the
    /// user having closed the exam window.
    /// </summary>
    private MOSExamView? _mainWindow;
    private ExamResultView? _resultWindow;

    protected override void OnStartup(StartupEventArgs e)
    {
        // With initiallyOwned set to true, isNewInstance is false when another process already
        // created a mutex with this name, so a second copy warns and exits.
        _mutex = new Mutex(true, "MOS-App-Client-Mutex", out bool isNewInstance);

        if (!isNewInstance)
        {
            MessageBox.Show("Ứng dụng đã được mở. Chỉ được chạy 1 ứng dụng tại 1 thời điểm.", "AlveVel", MessageBoxButton.OK, MessageBoxImage.Warning);
            Current.Shutdown();
            return;
        }

        // The API client is created before LaunchFromTokenAsync makes any service call.
        ApiClient.CreateClient();
        base.OnStartup(e);

        // Nhận tham số khởi động
        if (e.Args.Length > 0)
        {
            var (token, appType) = ParseLaunchArgs(e.Args[0]);

            // An unparsable URI or a missing e or a key both yield empty strings, so the raw
            // argument is shown in the error box.
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(appType))
            {
                _mainWindow?.Activate();
                MessageBox.Show(e.Args[0], "Dữ liệu khởi chạy bị lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                Current.Shutdown();
                return;
            }

            // Async void and not awaited, so OnStartup returns while the launch continues on the
            // UI thread.
            LaunchFromTokenAsync(token, appType);
            return;
        }

        MessageBox.Show("Vui lòng khởi chạy ứng dụng từ hệ thống thi trực tuyến AlveVel.", "AlveVel", MessageBoxButton.OK, MessageBoxImage.Information);
        Current.Shutdown();
    }

    private async void LaunchFromTokenAsync(string token, string appType)
    {
        _mainWindow = new MOSExamView();
        _mainWindow.Closed += MainWindow_Closed;
        // The overlay is made visible before Show, so the window first appears in its loading
        // state.
        _mainWindow.DownloadOverlay.Visibility = Visibility.Visible;
        _mainWindow.Show();
        // If InitOffice returns false, the app exits before any network call is made.
        if (!_mainWindow.InitOffice(appType))
        {
            Current.Shutdown();
            return;
        }
        // Each status message clears the snackbar queue first, so only the latest message is
        // shown, for 3 seconds.
        var progressStatus = new Progress<string>(msg =>
        {
            if (_mainWindow == null) return;
            _mainWindow.snackbarDownload.MessageQueue?.Clear();
            _mainWindow.snackbarDownload.MessageQueue?.Enqueue(msg, null, null, null, false, true, TimeSpan.FromSeconds(3));
        });

        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        VerifyOutcome result = await ServiceLocator.ExamLaunchService.VerifyTokenAsync(token, _mainWindow.txtVersion.Text, progressStatus, _cts.Token);
        if (!result.Success)
        {
            _mainWindow?.Activate();
            MessageBox.Show(result.ErrorMessage!, "Lỗi xác thực", MessageBoxButton.OK, MessageBoxImage.Error);
            Current.Shutdown();
            return;
        }
        // Closed while the token was verified: MainWindow_Closed signs out and exits.
        if (_mainWindow == null) return;
        // Runs only after verification succeeded and the window is still open, and before the
        // download loop calls LoadEncryptedData.
        XorTimingGuard.LoadMask();

        var tokenResponse = result.Data!;

        _mainWindow.ExamId = tokenResponse.ExamId;

        // The value is truncated to an int. For example, 65.4 becomes 65, which falls in the <= 70
        // case and shows the config and resources labels. Each higher band keeps the earlier
        // labels visible, so the labels build up, and values above 100 match no case.
        var progressDownload = new Progress<double>(p =>
        {
            if (_mainWindow == null) return;
            _mainWindow.txtDownloadProgress.Text = $"Đang khởi tạo ứng dụng: {(int)p}%";
            _mainWindow.DownloadProgressBar.Value = (int)p;
            switch ((int)p)
            {
                case <= 10: _mainWindow.txtConfigOffice.Visibility = Visibility.Visible; break;
                case <= 70: _mainWindow.txtConfigOffice.Visibility = Visibility.Visible; _mainWindow.txtResources.Visibility = Visibility.Visible; break;
                case < 100: _mainWindow.txtConfigOffice.Visibility = Visibility.Visible; _mainWindow.txtResources.Visibility = Visibility.Visible; _mainWindow.txtQuestionBank.Visibility = Visibility.Visible; break;
                case 100: _mainWindow.txtConfigOffice.Visibility = Visibility.Visible; _mainWindow.txtResources.Visibility = Visibility.Visible; _mainWindow.txtQuestionBank.Visibility = Visibility.Visible; _mainWindow.txtExamSession.Visibility = Visibility.Visible; break;
            }
        });

        _mainWindow.txtDownloadProgress.Visibility = Visibility.Visible;
        _mainWindow.txtDownloadStatus.Text = "Đang tải gói thi...";
        _mainWindow.downloadIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.ImportExport;
        try
        {
            XorTimingGuard.LoadEncryptedData();
            // The loop repeats only when a download fails without being cancelled and the user
            // picks retry; every other path breaks out.
            while (true)
            {
                DownloadOutcome download = await ServiceLocator.ExamLaunchService.DownloadExamAsync(tokenResponse, progressDownload, _cts.Token, progressStatus);
                // The window may have been closed during the download; MainWindow_Closed has then
                // set _mainWindow to null.
                if (_mainWindow == null) break;
                if (!download.Success && !download.Cancelled)
                {
                    _mainWindow.DownloadOverlay.Visibility = Visibility.Collapsed;
                    bool retry = await _mainWindow.ShowRetryPromptAsync(download.ErrorMessage ?? "");
                    // _mainWindow is checked again because the window may have closed while the
                    // prompt was awaited.
                    if (!retry || _mainWindow == null)
                    {
                        _mainWindow?.Close();
                        break;
                    }
                    _mainWindow.DownloadOverlay.Visibility = Visibility.Visible;
                    continue;
                }

                if (download.Cancelled) break;

                await Task.Delay(700);
                // The window may have closed during the delay.
                if (_mainWindow == null) break;
                _mainWindow.ClearPopup();
                // The test-mode flag is true when TestMode equals StringTable.CachedString063().
                // The path and byte fields are read only on this successful, uncancelled path.
                _mainWindow.InputFile(download.ContestPath!, tokenResponse.TestMode == StringTable.CachedString063(), tokenResponse.ExamName, download.ConfigBytes!, download.InfoBytes!, tokenResponse.AnswerVideos);
                break;
            }
        }
        catch (Exception ex)
        {
            // Exceptions from LoadEncryptedData or the download loop end up here. Closing the
            // window afterwards fires MainWindow_Closed.
            _mainWindow?.Activate();
            MessageBox.Show(ex.Message, "Dữ liệu khởi chạy bị lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            _mainWindow?.Close();
        }
        finally
        {
            // The token source is cleared so a later launch creates a new one.
            _cts?.Dispose();
            _cts = null;
            if (_mainWindow != null)
                _mainWindow.DownloadOverlay.Visibility = Visibility.Collapsed;
        }
    }

    private (string?, string?) ParseLaunchArgs(string rawUrl)
    {
        try
        {
            var uri = new Uri(rawUrl);
            var q = HttpUtility.ParseQueryString(uri.Query);

            return (q["e"] ?? string.Empty, q["a"] ?? string.Empty);
        }
        catch
        {
            return (string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// The handler is removed first so it runs once per window. A positive ExamResultId keeps the
    /// app running with a result window open; otherwise it logs out, waits 2 seconds and shuts
    /// down. _mainWindow is cleared only at the end, after those awaits have completed.
    /// </summary>
    private async void MainWindow_Closed(object? sender, EventArgs e)
    {
        if (sender is MOSExamView window)
        {
            window.Closed -= MainWindow_Closed;
            if (window.ExamResultId > 0)
            {
                _resultWindow = new ExamResultView { DataContext = new ExamResultVM(window.ExamResultId) };
                _resultWindow.Show();
            }
            else
            {
                await ServiceLocator.AuthService.LogoutAsync();
                await Task.Delay(2000);
                Shutdown();
            }
        }
        _mainWindow = null;
    }
}
