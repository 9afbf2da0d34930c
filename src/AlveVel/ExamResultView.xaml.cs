/*
 * Code-behind for a window that forwards its loaded, closed and mouse-wheel events to commands on
 * an ExamResultVM taken from DataContext; with any other DataContext the events do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AlveVel.Models;
using AlveVel.ViewModels;

namespace AlveVel
{
    public partial class ExamResultView : Window
    {
        public ExamResultView()
        {
            InitializeComponent();
        }

        // The window's events are handed on to the view model's commands.
        private ExamResultVM? ViewModel => DataContext as ExamResultVM;

        /// <summary>
        /// The window itself is passed so the command can act on it.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e) => ViewModel?.LoadedCommand.Execute(this);

        private void Window_Closed(object? sender, EventArgs e) => ViewModel?.ClosedCommand.Execute(null);

        /// <summary>
        /// The scroll viewer travels with the event args so the command can scroll it.
        /// </summary>
        private void mainScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e) =>
            ViewModel?.MouseWheelCommand.Execute(new MouseWheelCommandParameter(mainScrollViewer, e));
    }
}
