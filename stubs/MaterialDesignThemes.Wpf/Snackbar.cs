// Stand-in for the MaterialDesignThemes.Wpf snackbar, which no registry here serves: the queue
// keeps the messages in order, and the snackbar shows each one for its duration, then the next.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;

namespace MaterialDesignThemes.Wpf
{
    public class SnackbarMessageQueue
    {
        private readonly Queue<(object Content, TimeSpan Duration)> _messages = new();

        internal event EventHandler? Changed;

        public void Clear()
        {
            _messages.Clear();
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Queues a message; the action arguments are accepted as the callers pass them, and the
        /// message shows for the given duration, three seconds by default.
        /// </summary>
        public void Enqueue(object content, object? actionContent, Action<object?>? actionHandler, object? actionArgument,
            bool promote, bool neverConsiderToBeDuplicate, TimeSpan? durationOverride)
        {
            _messages.Enqueue((content, durationOverride ?? TimeSpan.FromSeconds(3)));
            Changed?.Invoke(this, EventArgs.Empty);
        }

        internal bool TryDequeue(out (object Content, TimeSpan Duration) message) => _messages.TryDequeue(out message);
    }

    public class Snackbar : ContentControl
    {
        public static readonly DependencyProperty MessageQueueProperty = DependencyProperty.Register(
            nameof(MessageQueue), typeof(SnackbarMessageQueue), typeof(Snackbar),
            new PropertyMetadata(null, OnMessageQueueChanged));

        private readonly DispatcherTimer _timer = new();

        public Snackbar()
        {
            Visibility = Visibility.Collapsed;
            _timer.Tick += (_, _) => ShowNext();
        }

        public SnackbarMessageQueue? MessageQueue
        {
            get => (SnackbarMessageQueue?)GetValue(MessageQueueProperty);
            set => SetValue(MessageQueueProperty, value);
        }

        private static void OnMessageQueueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var snackbar = (Snackbar)d;
            if (e.OldValue is SnackbarMessageQueue oldQueue) oldQueue.Changed -= snackbar.Queue_Changed;
            if (e.NewValue is SnackbarMessageQueue newQueue) newQueue.Changed += snackbar.Queue_Changed;
        }

        private void Queue_Changed(object? sender, EventArgs e)
        {
            // A message on show keeps its time; the next one follows when the timer ends it.
            if (!_timer.IsEnabled) ShowNext();
        }

        private void ShowNext()
        {
            _timer.Stop();
            if (MessageQueue == null || !MessageQueue.TryDequeue(out var message))
            {
                Visibility = Visibility.Collapsed;
                return;
            }
            Content = message.Content;
            Visibility = Visibility.Visible;
            _timer.Interval = message.Duration;
            _timer.Start();
        }
    }

    /// <summary>
    /// Gives each snackbar that names it in XAML a queue of its own.
    /// </summary>
    public class MessageQueueExtension : MarkupExtension
    {
        public override object ProvideValue(IServiceProvider serviceProvider) => new SnackbarMessageQueue();
    }
}
