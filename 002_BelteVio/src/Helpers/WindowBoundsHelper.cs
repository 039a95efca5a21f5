/*
 * Returns a window's screen rectangle, preferring the DWM extended frame bounds over
 * GetWindowRect.
 */
using System.Runtime.InteropServices;
using System.Drawing;

namespace BelteVio.Helpers

{
    public static class WindowBoundsHelper
    {
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr h, out RECT r);

        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr h, int attr, out RECT r, int size);

        private struct RECT { public int Left, Top, Right, Bottom; }

        public static Rectangle? Get(IntPtr h)
        {
            // A nonzero HRESULT from DWM falls back to GetWindowRect; null is returned only when
            // both calls fail.
            if (DwmGetWindowAttribute(h, 9 /*DWMWA_EXTENDED_FRAME_BOUNDS*/, out var r, Marshal.SizeOf<RECT>()) != 0)
                if (!GetWindowRect(h, out r)) return null;
            return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
        }
    }
}
