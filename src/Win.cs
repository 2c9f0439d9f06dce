/*
 * Declares the user32 entry points for window parenting, positioning, style changes and focus,
 * plus the style constants and rectangle layout they take. GWL_STYLE selects the style word for
 * GetWindowLong and SetWindowLong, and the WS_ flags are masked in or out of that word.
 */
using System;
using System.Runtime.InteropServices;

namespace EffTest
{
    // The few user32 calls the program makes. They exist on Windows only: elsewhere each call
    // throws DllNotFoundException, which the callers catch.
    public static class Win
    {
        [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")] public static extern IntPtr SetParent(IntPtr child, IntPtr parent);
        [DllImport("user32.dll")] public static extern bool MoveWindow(IntPtr h, int x, int y, int w, int ht, bool repaint);
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] public static extern int GetWindowLong(IntPtr h, int index);
        [DllImport("user32.dll")] public static extern int SetWindowLong(IntPtr h, int index, int value);
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr h, out int pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr FindWindow(string cls, string title);

        public const int GWL_STYLE = -16;
        /// <summary>
        /// 0x80000000 does not fit in a signed int, so unchecked reinterprets it as a negative
        /// value with the same bit pattern.
        /// </summary>
        public const int WS_CAPTION = 0x00C00000, WS_THICKFRAME = 0x00040000, WS_CHILD = 0x40000000, WS_POPUP = unchecked((int)0x80000000);

        /// <summary>
        /// Sequential layout keeps the four ints in the order GetWindowRect writes them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int Left, Top, Right, Bottom; }
    }
}
