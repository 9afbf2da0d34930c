using System.Windows.Controls;

namespace AlveVel.ViewModels
{
    /// <summary>
    /// What a view hands to a mouse-wheel command: the ScrollViewer to scroll and the wheel event.
    /// </summary>
    public class MouseWheelCommandParameter
    {
        public ScrollViewer ScrollViewer { get; }
        public MouseWheelEventArgs EventArgs { get; }

        public MouseWheelCommandParameter(ScrollViewer scrollViewer, MouseWheelEventArgs eventArgs)
        {
            ScrollViewer = scrollViewer;
            EventArgs = eventArgs;
        }
    }
}
