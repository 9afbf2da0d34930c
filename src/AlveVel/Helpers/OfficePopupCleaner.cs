using System.Runtime.InteropServices;

namespace AlveVel.Helpers
{
    /// <summary>
    /// Closes the popups that Office shows at start: the visible top-level windows of the Office
    /// process other than its main window.
    /// </summary>
    public static class OfficePopupCleaner
    {
        private const uint WM_CLOSE = 0x0010;

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern int GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Sends each popup a close message and looks again, until none is left or the time is up.
        /// </summary>
        public static void Sweep(int ownerHwnd, int timeoutMs, Action<string>? log)
        {
            IntPtr owner = ownerHwnd;
            GetWindowThreadProcessId(owner, out int officePid);
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);

            while (DateTime.UtcNow < deadline)
            {
                var popups = new List<IntPtr>();
                EnumWindows((hWnd, _) =>
                {
                    GetWindowThreadProcessId(hWnd, out int pid);
                    if (pid == officePid && hWnd != owner && IsWindowVisible(hWnd))
                        popups.Add(hWnd);
                    return true;
                }, IntPtr.Zero);

                if (popups.Count == 0) return;

                foreach (IntPtr popup in popups)
                {
                    log?.Invoke($"Closing popup window {popup}");
                    PostMessage(popup, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                }
                Thread.Sleep(200);
            }
        }
    }
}
