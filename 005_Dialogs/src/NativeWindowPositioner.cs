using System;
using System.Runtime.InteropServices;

/// <summary>
/// Moves a native window so that its centre is on a screen point (in screen pixels).
/// </summary>
internal static class NativeWindowPositioner
{
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;

    public static void CenterOnPoint(IntPtr hwnd, System.Drawing.Point point)
    {
        RECT rect;
        // A null handle, or a window rectangle that cannot be read, leaves the window where it is.
        if (hwnd == IntPtr.Zero || !GetWindowRect(hwnd, out rect))
        {
            return;
        }

        int width = rect.Right - rect.Left;
        int height = rect.Bottom - rect.Top;
        // Example: a 400×300 window centred on (1000, 600) moves to (800, 450). Odd sizes lose
        // half a pixel to integer division. Size, z-order and activation are left unchanged.
        SetWindowPos(hwnd, IntPtr.Zero, point.X - width / 2, point.Y - height / 2, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);
}
