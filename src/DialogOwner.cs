using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SpellingFixer30
{
    /// <summary>
    /// Anchors a modal dialog to the currently active window so that the dialog never
    /// appears behind the host window.
    ///
    /// The owner is wrapped in a Win32Window built from a raw HWND (GetActiveWindow).
    ///
    /// The host window can be "always on top", so an owned dialog could still end up behind it.
    /// When the active window, or any window in its owner chain, is topmost, the dialog is also
    /// marked TopMost so it reliably paints in front (GWL_EXSTYLE + WS_EX_TOPMOST).
    /// </summary>
    internal static class DialogOwner
    {
        const int GWL_EXSTYLE = -20;
        const int WS_EX_TOPMOST = 0x00000008;
        const uint GW_OWNER = 4u;

        [DllImport("user32.dll", SetLastError = false)]
        static extern IntPtr GetActiveWindow();

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        static extern int GetWindowLong32(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
        static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

        static long GetExStyle(IntPtr hWnd)
        {
            // On a 32-bit process user32 exports no GetWindowLongPtr, so the 32-bit GetWindowLong
            // must be used there; the pointer-sized call is only valid when IntPtr.Size is 8.
            if (IntPtr.Size != 8)
                return GetWindowLong32(hWnd, GWL_EXSTYLE);
            return GetWindowLongPtr64(hWnd, GWL_EXSTYLE).ToInt64();
        }

        static bool IsOnTop(IntPtr hWnd)
        {
            // Walks the owner chain because an owned window can sit above the host without being
            // topmost itself; the cap of 20 ends the walk even if the chain never reaches a null
            // owner.
            for (int depth = 0; hWnd != IntPtr.Zero && depth < 20; depth++, hWnd = GetWindow(hWnd, GW_OWNER))
            {
                if ((GetExStyle(hWnd) & WS_EX_TOPMOST) != 0)
                    return true;
            }

            return false;
        }

        public static DialogResult ShowDialog(Form dialog)
        {
            var owner = IntPtr.Zero;
            try
            {
                owner = GetActiveWindow();
                if (owner != IntPtr.Zero && IsOnTop(owner))
                    dialog.TopMost = true;
            }
            catch
            {
                owner = IntPtr.Zero;
            }

            if (owner == IntPtr.Zero)
                return dialog.ShowDialog();
            // The handle is wrapped only so it can be passed where an IWin32Window owner is
            // expected.
            return dialog.ShowDialog(new Win32Window(owner));
        }

        class Win32Window : IWin32Window
        {
            public Win32Window(IntPtr handle) { Handle = handle; }
            public IntPtr Handle { get; }
        }
    }
}
