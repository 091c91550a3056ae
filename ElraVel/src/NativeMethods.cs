using System.Runtime.InteropServices;

namespace ElraVel;

/// <summary>The user32 calls that let a borderless window be dragged by its body, as by a title bar.</summary>
internal static class NativeMethods
{
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    public static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
}
