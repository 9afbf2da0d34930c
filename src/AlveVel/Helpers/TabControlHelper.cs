/*
 * Attached flag for a TabControl that stops Tab-key focus from landing on tab headers and sends it
 * into the item's content instead. Setting the flag true subscribes a preview focus handler;
 * setting it false removes that handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AlveVel.Helpers
{
    public static class TabControlHelper
    {
        public static readonly DependencyProperty DisableKeyboardSwitchProperty =
            DependencyProperty.RegisterAttached(
                "DisableKeyboardSwitch",
                typeof(bool),
                typeof(TabControlHelper),
                new PropertyMetadata(false, OnChanged));

        public static bool GetDisableKeyboardSwitch(DependencyObject obj) =>
            (bool)obj.GetValue(DisableKeyboardSwitchProperty);

        public static void SetDisableKeyboardSwitch(DependencyObject obj, bool value) =>
            obj.SetValue(DisableKeyboardSwitchProperty, value);

        private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Elements other than TabControl ignore the flag.
            if (d is not TabControl tabControl) return;

            // The callback fires only on a real change, so setting true twice cannot subscribe the
            // handler twice.
            if ((bool)e.NewValue)
                tabControl.PreviewGotKeyboardFocus += OnPreviewGotKeyboardFocus;
            else
                tabControl.PreviewGotKeyboardFocus -= OnPreviewGotKeyboardFocus;
        }

        private static void OnPreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Only focus changes made while Tab is held are intercepted; focus arriving without
            // Tab held, such as from a click, reaches the header normally.
            if (e.NewFocus is TabItem && System.Windows.Input.Keyboard.IsKeyDown(Key.Tab))
            {
                // Marking the preview event handled cancels focus landing on the header.
                e.Handled = true;                         // nuốt phím
                // Bắt buộc move focus vào phần tử con của TabItem
                if (((TabItem)e.NewFocus).Content is UIElement child)
                    child.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            }
        }
    }
}
