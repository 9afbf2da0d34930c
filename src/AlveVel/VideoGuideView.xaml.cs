/*
 * Plays a guide video from a URL in a window with LibVLC, with play/pause, a seek slider,
 * fixed-step skip buttons and a volume slider. LibVLC and the player are created asynchronously
 * after construction, so members that use the player need that setup to have finished; IsVlcReady
 * becomes true once it succeeds. Player events arrive on VLC threads and reach the UI through
 * SafeInvoke, while a 200 ms timer copies the position into the slider. A seek made after the
 * video has ended is stored in _pendingSeek, the player is restarted, and the Playing handler
 * applies the seek. Closing the window only hides and pauses it unless CanClose is set.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace AlveVel
{
    public partial class VideoGuideView : Window
    {
        /// <summary>
        /// Null until InitializeVlcAsync finishes; OnClosed disposes it after the player that was
        /// created from it.
        /// </summary>
        private LibVLC _libVlc;
        private MediaPlayer _player;
        /// <summary>
        /// Polls the player every 200 ms to refresh the slider and time labels.
        /// </summary>
        private readonly DispatcherTimer _timer;
        private bool _isDragging = false;
        private bool _isClosing = false;
        /// <summary>
        /// Target time in milliseconds, set when a seek restarts an ended video; the Playing
        /// handler applies it once and then clears it.
        /// </summary>
        private long? _pendingSeek = null;

        /// <summary>
        /// Restarted on every skip click, so it fires only 200 ms after the last click in a burst.
        /// </summary>
        private readonly DispatcherTimer _seekDebounceTimer;
        /// <summary>
        /// Sum of the skip clicks in the current burst: for example, three +5000 clicks within 200
        /// ms give 15000, which is applied as a single seek.
        /// </summary>
        private long _pendingSeekDelta = 0;

        /// <summary>
        /// While false, Window_Closing cancels the close and hides the window instead, so the
        /// window and its player survive for reuse.
        /// </summary>
        public bool CanClose { get; set; } = false;

        /// <summary>
        /// Флаг готовности VLC — true, если всё проинициализировалось.
        /// </summary>
        public bool IsVlcReady { get; private set; } = false;

        public VideoGuideView()
        {
            InitializeComponent();

            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _timer.Tick += Timer_Tick;

            _seekDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _seekDebounceTimer.Tick += SeekDebounceTimer_Tick;

            // Keeps windows owned by this one shown or hidden in step with it.
            IsVisibleChanged += VideoGuideView_IsVisibleChanged;

            // Асинхронная инициализация VLC
            _ = InitializeVlcAsync();
        }

        /// <summary>
        /// The blocking LibVLC load runs on the thread pool. Because the await started on the UI
        /// thread, the code after it runs back on the UI thread, where the player can be attached
        /// to VideoView and controls can be enabled.
        /// </summary>
        private async Task InitializeVlcAsync()
        {
            try
            {
                // Запускаем тяжёлую инициализацию в фоне (блокирующий вызов в отдельном потоке)
                _libVlc = await Task.Run(() =>
                {
                    Core.Initialize();
                    // The "--no-osd" option turns off VLC's on-screen display text over the video.
                    return new LibVLC("--no-osd");
                });

                _player = new MediaPlayer(_libVlc);
				_player.Volume = 100;
                VideoView.MediaPlayer = _player;

                RegisterEvents();
                _timer.Start();

                // The play button becomes usable only once a player exists.
                PlayPauseButtonIcon.IsEnabled = true;

                IsVlcReady = true;
            }
            catch (Exception)
            {
                // Any failure during setup leaves the flag false and the play button disabled.
                IsVlcReady = false;
            }
        }

        private void RegisterEvents()
        {
            // These events are raised on VLC threads, so each handler sends its UI work through
            // SafeInvoke.
            _player.EncounteredError += (_, _) =>
                SafeInvoke(() =>
                {
                    LoadingOverlay.Visibility = Visibility.Collapsed;
                    ShowError("Ошибка при воспроизведении видео");
                });
            _player.Buffering += (_, e) =>
                SafeInvoke(() =>
                {
                    // Cache is the buffering percentage; the loading overlay stays visible until
                    // it reaches 100.
                    if (e.Cache < 100f)
                    {
                        LoadingOverlay.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        LoadingOverlay.Visibility = Visibility.Collapsed;
                    }
                });
            _player.Playing += (_, _) =>
                SafeInvoke(() =>
                {
                    PlayPauseButtonIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.Pause;

                    // Clearing the value after applying it stops later Playing events, such as a
                    // resume after a pause, from jumping back to this position.
                    if (_pendingSeek is { } seekPos)
                    {
                        _player.Time = seekPos;
                        _pendingSeek = null;
                    }
                });
            _player.Paused += (_, _) =>
                SafeInvoke(() =>
                    PlayPauseButtonIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.Play);

            _player.EndReached += (_, _) =>
                SafeInvoke(() =>
                    PlayPauseButtonIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.Play);
        }

        /// <summary>
        /// Walks every top-level window, picks those in this process whose owner is this window,
        /// and hides them or shows them without activating them (SW_SHOWNA).
        /// </summary>
        private void VideoGuideView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // Before the native window exists there is no handle for any window to be owned by.
            if (hwnd == IntPtr.Zero) return;

            bool isVisible = (bool)e.NewValue;
            int myPid = Process.GetCurrentProcess().Id;

            EnumWindows((child, _) =>
            {
                GetWindowThreadProcessId(child, out int childPid);
                if (childPid == myPid)
                {
                    if (GetWindow(child, GW_OWNER) == hwnd)
                    {
                        ShowWindow(child, isVisible ? SW_SHOWNA : SW_HIDE);
                    }
                }
                // Returning true lets EnumWindows continue to the next window.
                return true;
            }, IntPtr.Zero);
        }

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);
        private const uint GW_OWNER = 4;

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        private const int SW_HIDE = 0;
        private const int SW_SHOWNA = 8;

        [DllImport("user32.dll")]
        private static extern int GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

        /// <summary>
        /// The URL that was last opened; OpenVideo compares against it so that reopening the same
        /// video keeps its position.
        /// </summary>
        private string currentVideoUrl;
        /// <summary>
        /// Начинает воспроизведение видео по URL.
        /// </summary>
        /// <param name="url">Ссылка на видеофайл</param>
        /// <param name="indexProject">Индекс проекта для отображения</param>
        /// <param name="indexTask">Индекс задания для отображения</param>
        public void OpenVideo(string url, int indexProject, int indexTask)
        {
            // -1 leaves the current title unchanged; ReloadButton_Click relies on this.
            if (indexProject != -1)
                txtName.Text = $"Проект {indexProject + 1}, Задание {indexTask + 1}";

            // The same URL only brings the hidden window back, and the paused position is kept.
            if (url == currentVideoUrl)
            {
                Show(); //показываем окно ели пытаются открыть его за время, пока идет диалог о несохраненных задании и теперь открыта это окно с тем же видео, что и до этого
                return;
            }
            currentVideoUrl = url;

            try
            {
                _player.Stop();
                Show();

                // Clears seek state left over from the previous video so that it cannot be applied
                // to the new one.
                _pendingSeek = null;
                _pendingSeekDelta = 0;
                _seekDebounceTimer.Stop();
                _isDragging = false;

                using var media = new Media(_libVlc, new Uri(currentVideoUrl));
                _player.Media = media;
                _player.Play();
            }
            catch (Exception ex)
            {
                // For example, a malformed URL makes the Uri constructor throw, and the message is
                // shown in the snackbar.
                ShowError("Ошибка: " + ex.Message);
            }
        }

        private void SafeInvoke(Action action)
        {
            // _isClosing is checked again inside the queued action because the window can close
            // between queuing and execution.
            if (_isClosing) return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_isClosing) return;
                action();
            }));
        }
        /// <summary>
        /// Показывает уведомление об ошибке через Snackbar.
        /// </summary>
        /// <param name="message">Текст ошибки</param>

        private void ShowError(string message)
        {
            // Clearing the queue first means only the newest error is shown, for 3 seconds.
            snackbar.MessageQueue?.Clear();
            snackbar.MessageQueue?.Enqueue(message, null, null, null, false, true, TimeSpan.FromSeconds(3));
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // While paused, stopped or still loading, the labels keep their last values.
            if (_isClosing || _player.Length <= 0 || !_player.IsPlaying)
                return;

            SeekSlider.Maximum = _player.Length;

            // While the user drags, the slider shows the user's chosen position rather than the
            // playback time.
            if (!_isDragging)
            {
                SeekSlider.Value = _player.Time;
                CurrentTimeText.Text = FormatTime(_player.Time);
            }

            DurationText.Text = FormatTime(_player.Length);
        }

        /// <summary>
        /// Форматирует время в строку (чч:мм:сс или мм:сс).
        /// </summary>
        /// <param name="ms">Миллисекунды</param>
        /// <returns>Строковое время</returns>
        private static string FormatTime(long ms)
        {
            var ts = TimeSpan.FromMilliseconds(ms);
            // For example, 3,725,000 ms gives "01:02:05" and 125,000 ms gives "02:05".
            return ts.TotalHours >= 1 ? ts.ToString(@"hh\:mm\:ss") : ts.ToString(@"mm\:ss");
        }

        /// <summary>
        /// Воспроизведение/остановка.
        /// </summary>
        private void PlayPause_Click(object sender, RoutedEventArgs e)
        {
            // Stop followed by Play restarts an ended video from the start.
            if (_player.State == VLCState.Ended)//хочу начать видео снова сначала
            {
                _player.Stop();
                _player.Play();
            }
            else if (_player.IsPlaying) //хочу остановить видео
            {
                _player.Pause();
            }
            else //хочу продолжить видео
            {
                _player.Play();
            }
        }

        /// <summary>
        /// Перемотка назад на 5 секунд.
        /// </summary>
        private void Back10_Click(object sender, RoutedEventArgs e)
        {
            SeekBy(-5000);
        }

        /// <summary>
        /// Перемотка вперёд на 5 секунд.
        /// </summary>
        private void Forward10_Click(object sender, RoutedEventArgs e)
        {
            SeekBy(5_000);
        }

        private void SeekBy(long deltaMs)
        {
            // From the ended state a backward skip counts from the end and a forward skip from the
            // start: with a length of 60000, -5000 gives 55000 and +5000 gives 5000. The target is
            // applied after the restart.
            if (_player.State == VLCState.Ended)
            {
                long currentPosition = deltaMs < 0 ? _player.Length : 0;
                long target = Clamp(currentPosition + deltaMs, 0, _player.Length);
                _pendingSeek = target;
                _pendingSeekDelta = 0;
                _seekDebounceTimer.Stop();
                _player.Stop();
                _player.Play();
                return;
            }

            // A length of 0 means no media is loaded yet, so the click is ignored.
            if (_player.Length <= 0)
                return;

            _pendingSeekDelta += deltaMs;

            _seekDebounceTimer.Stop();
            _seekDebounceTimer.Start();
        }

        private void SeekDebounceTimer_Tick(object sender, EventArgs e)
        {
            // Stopping the timer makes each burst of clicks fire only once.
            _seekDebounceTimer.Stop();

            if (_pendingSeekDelta == 0 || _player.Length <= 0)
                return;

            long current = _player.Time;
            // For example, at time 3000 with a pending -10000, the target is clamped to 0.
            long target = Clamp(current + _pendingSeekDelta, 0, _player.Length);
            _pendingSeekDelta = 0;

            _player.Time = target;
        }

        private static long Clamp(long value, long min, long max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Начало перетаскивания ползунка.
        /// </summary>
        private void SeekSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isDragging = true;
            // The starting value lets the mouse-up handler tell a plain click from a real drag.
            oldSeekValue = (long)SeekSlider.Value;
        }

        long oldSeekValue;
        /// <summary>
        /// Конец перетаскивания ползунка — перемотать на выбранное время.
        /// </summary>
        private void SeekSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            long newTime = (long)SeekSlider.Value;
            // Moves of less than 1000 ms, such as a click on the thumb, cause no seek.
            if(Math.Abs(newTime - oldSeekValue) < 1000) //находится в пределах одной секунды от предыдущего значения
            {
                _isDragging = false;
                return;
            }
            if (_player.State == VLCState.Ended)
            {
                // The player is restarted, and the Playing handler applies this time.
                _pendingSeek = newTime;
                _player.Stop();
                _player.Play();
                _isDragging = false;
                return;
            }

            if (_player.Length > 0)
            {
                _player.Time = newTime;
            }

            _isDragging = false;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Set first so that any UI actions already queued through SafeInvoke are dropped.
            _isClosing = true;

            _timer.Stop();
            _timer.Tick -= Timer_Tick;

            _seekDebounceTimer.Stop();
            _seekDebounceTimer.Tick -= SeekDebounceTimer_Tick;

            // The null checks cover a VLC setup that failed or has not finished.
            _player?.Stop();
            _player?.Dispose();
            _libVlc?.Dispose();

            base.OnClosed(e);
        }

        private void VideoView_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Restoring the window first lets DragMove move a normal-size window.
            if (WindowState == WindowState.Maximized)
                WindowState = WindowState.Normal;

            DragMove();
        }

        private void ReloadButton_Click(object sender, RoutedEventArgs e)
        {
            string url = currentVideoUrl;
            // Clearing the stored URL stops OpenVideo's same-URL check from returning early, and
            // -1 keeps the title.
            currentVideoUrl = ""; //сбрасываем url, чтобы было воспроизведение
            OpenVideo(url, -1, -1);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            HideAndPause();
        }

        private void SeekSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // During a drag, Timer_Tick does not update the time text, so this handler previews
            // the slider position instead.
            if (_isDragging) //этот ивент вызвался пользователем во время перетаскивания ползунка для перевода видео в новое время
            {
                CurrentTimeText.Text = FormatTime((long)SeekSlider.Value);
            }
        }

        private void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider can change during XAML loading, before the player exists.
            if (_player == null) return;

            _player.Volume = (int)VolumeSlider.Value;

            // Icon ranges: 0 is off, below 50 is low, 50 to 100 is medium, and above 100 is high.
            if (VolumeSlider.Value == 0)
            {
                VolumeButtonIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.VolumeOff;
            }
            else if (VolumeSlider.Value < 50)
            {
                VolumeButtonIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.VolumeLow;
            }
            else if (VolumeSlider.Value <= 100)
            {
                VolumeButtonIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.VolumeMedium;
            }
            else
            {
                VolumeButtonIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.VolumeHigh;
            }

        }

        /// <summary>
        /// Метод закрывает окно приложения Виде справки, чтобы при следующем открытии продолжить воспроизведение с момента закрытия окна, а не начать с начала.
        /// </summary>
        public void HideAndPause()
        {
            // The paused position is kept, so OpenVideo with the same URL later resumes from it.
            Hide();
            if (_player.IsPlaying)
            {
                _player.Pause();
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!CanClose)
            {
                e.Cancel = true;
                HideAndPause();
            }
        }
    }
}
