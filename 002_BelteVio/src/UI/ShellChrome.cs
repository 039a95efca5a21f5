/*
 * Windows Forms helpers: UiEnvironment converts sizes designed for 96 dpi to the current DPI, and
 * WindowHelper raises a form to the foreground using both WinForms calls and user32 functions.
 */
using System.Runtime.InteropServices;

namespace BelteVio.UI;

/// <summary>
/// DPI-Skalierung relativ zu 96 dpi.
/// </summary>
public static class UiEnvironment
{
    /// <summary>
    /// Before the control has a handle, IntPtr.Zero makes this measure the screen's DPI; e.g. 260
    /// px at 144 dpi becomes 390.
    /// </summary>
    public static int Scale(int px, Control c) { using var g = Graphics.FromHwnd(c.IsHandleCreated ? c.Handle : IntPtr.Zero); return (int)Math.Round(px * (g.DpiX / 96.0)); }
}

public static class WindowHelper
{
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);

    private const int SW_RESTORE = 9;
    private const int SW_SHOW = 5;

    /// <summary>Holt die Form robust nach vorn — unabhängig vom Minimiert-Zustand.</summary>
    public static void BringToFront(Form form)
    {
        if (form.IsDisposed)
        {
            return;
        }
        if (!form.Visible)
        {
            form.Show();
        }
        if (form.WindowState == FormWindowState.Minimized)
        {
            form.WindowState = FormWindowState.Normal;
        }
        form.BringToFront();
        form.Activate();
        try
        {
            var h = form.Handle;
            // SW_RESTORE is used while the window is still iconic, otherwise SW_SHOW.
            ShowWindow(h, IsIconic(h) ? SW_RESTORE : SW_SHOW);
            SetForegroundWindow(h);
        }
        catch
        {
            // Fallback greift über BringToFront/Activate
        }
    }
}
