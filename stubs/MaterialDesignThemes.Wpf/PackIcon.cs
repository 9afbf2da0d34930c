// Stand-in for the MaterialDesignThemes.Wpf icon control, which no registry here serves: it shows
// the name of its kind as text instead of drawing the icon.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        Check, CheckCircle, ChevronLeft, ChevronRight, Close, Comment, Download, ExitToApp,
        FastForward5, Flag, FormatListBulleted, FormatSize, HelpCircle, ImportExport, Loading,
        Pause, Pin, Play, PlayCircle, Refresh, Reload, Restart, Rewind5, Send,
        VolumeHigh, VolumeLow, VolumeMedium, VolumeOff
    }

    public class PackIcon : ContentControl
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new PropertyMetadata(PackIconKind.Check, (d, e) => ((PackIcon)d).Content = e.NewValue.ToString()));

        public PackIcon()
        {
            // The change callback does not run for a kind equal to the default one.
            Content = Kind.ToString();
        }

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }
    }
}
