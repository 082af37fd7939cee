using System.Runtime.InteropServices;

namespace lanvarix
{
    public static class WindowNotificationHelper
    {
        // FLASHW_ALL | FLASHW_TIMERNOFG: caption and taskbar button flash until the window comes to the front.
        private const uint FlashUntilForeground = 0x3 | 0xC;
        private const uint DefaultBeep = 0x0;

        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public nint hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        [DllImport("user32.dll")]
        private static extern bool MessageBeep(uint uType);

        /// <summary>
        /// The main window's handle, set by MainWindow; while it is unset nothing is flashed or played.
        /// </summary>
        public static nint WindowHandle { get; set; }

        public static void FlashTaskbarAndBeep()
        {
            if (WindowHandle == 0) return;

            var info = new FLASHWINFO
            {
                cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(),
                hwnd = WindowHandle,
                dwFlags = FlashUntilForeground
            };
            FlashWindowEx(ref info);
            MessageBeep(DefaultBeep);
        }
    }
}
