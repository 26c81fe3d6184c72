using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using OutlookAgentLib;

namespace OutlookAgent
{
    /// <summary>
    /// Flashes a window's caption and taskbar button until it comes to the front, to ask the user
    /// for attention.
    /// </summary>
    public static class FlashWindow
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        // FLASHW_ALL | FLASHW_TIMERNOFG: caption and taskbar button, until the window comes to the front.
        private const uint FlashUntilForeground = 3 | 12;

        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        /// <summary>
        /// Where user32 is absent the window is not flashed and false is returned.
        /// </summary>
        public static bool FlashWindowEx(Form form)
        {
            try
            {
                var info = new FLASHWINFO
                {
                    cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO)),
                    hwnd = form.Handle,
                    dwFlags = FlashUntilForeground,
                    uCount = uint.MaxValue
                };
                return FlashWindowEx(ref info);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                Log.Verbose("Window not flashed: " + ex.Message);
                return false;
            }
        }
    }
}
