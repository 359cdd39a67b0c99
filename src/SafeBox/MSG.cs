/*
 * Mirrors the Win32 MSG structure; sequential layout keeps field order matching the native struct
 * for interop marshaling.
 */
using System;
using System.Runtime.InteropServices;

namespace SafeBox
{
    [StructLayout(LayoutKind.Sequential)]
    [ComVisible(false)]
    public struct MSG
    {
        public IntPtr hwnd;
        public UInt32 message;
        public IntPtr wParam;
        public IntPtr lParam;
        public UInt32 time;
        public POINT pt;
    }
}
