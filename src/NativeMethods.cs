/*
 * Declares Win32 calls for finding a top-level window by its caption and posting a message to it.
 */
using System;
using System.Runtime.InteropServices;

namespace sRedCdo
{
    class NativeMethods
    {
        [DllImport("user32")]
        public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        public const int WM_COMMAND = 0x111;
        public const int SR_PROCESS = 0xC0001;

        public static System.IntPtr FindWindow(string caption)
        {
            // A null class name lets FindWindow match a window of any class.
            return FindWindow(null, caption);
        }
    }
}
