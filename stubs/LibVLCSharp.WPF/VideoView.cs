// Stand-in for the LibVLCSharp.WPF video control, which no registry here serves: a ContentControl
// that hands its player the handle of the window it sits in, so VLC draws its video there.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF
{
    public class VideoView : ContentControl
    {
        private MediaPlayer? _mediaPlayer;

        public VideoView()
        {
            Loaded += (_, _) => Attach();
        }

        public MediaPlayer? MediaPlayer
        {
            get => _mediaPlayer;
            set
            {
                _mediaPlayer = value;
                Attach();
            }
        }

        private void Attach()
        {
            var window = Window.GetWindow(this);
            if (_mediaPlayer == null || window == null) return;
            _mediaPlayer.Hwnd = new WindowInteropHelper(window).EnsureHandle();
        }
    }
}
