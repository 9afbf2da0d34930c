// Stand-in for the LibVLCSharp.WPF video control, which no registry here serves. VLC draws into a
// WinForms panel that a WindowsFormsHost stretches over the control. A native window covers any
// WPF drawing in its place, so the control's Content (the player's controls as the XAML gives
// them) shows in a borderless, transparent window owned by the control's window and kept over the
// control; WPF closes it with its owner.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF
{
    public class VideoView : ContentControl
    {
        private readonly System.Windows.Forms.Panel _panel = new() { BackColor = System.Drawing.Color.Black };
        private readonly WindowsFormsHost _host;
        private object? _controls;
        private Window? _overlay;
        private MediaPlayer? _mediaPlayer;

        public VideoView()
        {
            _host = new WindowsFormsHost { Child = _panel };
            Content = _host;
            Loaded += (_, _) => ShowOverlay();
            SizeChanged += (_, _) => PlaceOverlay();
        }

        /// <summary>
        /// The player gets the panel's handle as soon as it is set: the view may play right after
        /// its window is shown, before Loaded. WinForms parks the panel until the host places it.
        /// </summary>
        public MediaPlayer? MediaPlayer
        {
            get => _mediaPlayer;
            set
            {
                _mediaPlayer = value;
                if (_mediaPlayer != null)
                    _mediaPlayer.Hwnd = _panel.Handle;
            }
        }

        /// <summary>
        /// Content given in XAML is kept for the overlay; the control itself shows the host.
        /// </summary>
        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            if (newContent == _host) return;
            _controls = newContent;
            Content = _host;
        }

        private void ShowOverlay()
        {
            var owner = Window.GetWindow(this);
            if (_overlay != null || owner == null) return;
            _overlay = new Window
            {
                Owner = owner,
                Content = _controls,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                // Alpha 1, not 0: Windows passes clicks on fully clear pixels to the video below.
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(1, 0, 0, 0)),
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false
            };
            owner.LocationChanged += (_, _) => PlaceOverlay();
            PlaceOverlay();
            _overlay.Show();
        }

        private void PlaceOverlay()
        {
            var source = PresentationSource.FromVisual(this);
            if (_overlay == null || source?.CompositionTarget == null) return;
            Point topLeft = source.CompositionTarget.TransformFromDevice.Transform(PointToScreen(new Point()));
            _overlay.Left = topLeft.X;
            _overlay.Top = topLeft.Y;
            _overlay.Width = ActualWidth;
            _overlay.Height = ActualHeight;
        }
    }
}
