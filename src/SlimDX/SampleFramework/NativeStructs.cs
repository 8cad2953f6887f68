/*
 * Mirrors Win32 types so they can be passed to native calls. These are accessibility key settings,
 * a window message, a rectangle and low-level keyboard hook data, together with hook type codes,
 * window show commands and the low-level keyboard callback signature. The structs use sequential
 * layout, so their field order is their memory layout.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System;

namespace SlimDX.SampleFramework
{
    /// <summary>
    /// Sequential layout keeps the fields in declared order, so reordering or inserting fields
    /// changes what native code reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct FILTERKEYS
    {
        /// UINT->unsigned int
        public int cbSize;

        /// DWORD->unsigned int
        public int dwFlags;
    }

    /// <summary>
    /// Matches the native window message layout field for field; wParam and lParam are IntPtr so
    /// their width follows the process's pointer size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct NativeMessage
    {
        /// HWND->HWND__*
        public IntPtr hWnd;

        /// UINT->unsigned int
        public uint msg;

        /// WPARAM->UINT_PTR
        public IntPtr wParam;

        /// LPARAM->LONG_PTR
        public IntPtr lParam;

        /// DWORD->unsigned int
        public uint time;

        /// POINT->tagPOINT
        public System.Drawing.Point p;
    }


    [StructLayout(LayoutKind.Sequential)]
    struct NativeRectangle
    {
        /// LONG->int
        public int left;

        /// LONG->int
        public int top;

        /// LONG->int
        public int right;

        /// LONG->int
        public int bottom;
    }


    /// <summary>
    /// Native code hands this data over through lParam to a WH_KEYBOARD_LL hook; copying it out
    /// requires keeping this field order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct KBDLLHOOKSTRUCT
    {
        /// DWORD->unsigned int
        public int vkCode;

        /// DWORD->unsigned int
        public int scanCode;

        /// DWORD->unsigned int
        public int flags;

        /// DWORD->unsigned int
        public int time;

        /// ULONG_PTR->unsigned int
        public System.IntPtr dwExtraInfo;
    }


    [StructLayout(LayoutKind.Sequential)]
    struct STICKYKEYS
    {
        /// UINT->unsigned int
        public int cbSize;

        /// DWORD->unsigned int
        public int dwFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct TOGGLEKEYS
    {
        /// UINT->unsigned int
        public int cbSize;

        /// DWORD->unsigned int
        public int dwFlags;
    }

    enum HookType
    {
        WH_JOURNALRECORD = 0,
        WH_JOURNALPLAYBACK = 1,
        WH_KEYBOARD = 2,
        WH_GETMESSAGE = 3,
        WH_CALLWNDPROC = 4,
        WH_CBT = 5,
        WH_SYSMSGFILTER = 6,
        WH_MOUSE = 7,
        WH_HARDWARE = 8,
        WH_DEBUG = 9,
        WH_SHELL = 10,
        WH_FOREGROUNDIDLE = 11,
        WH_CALLWNDPROCRET = 12,
        /// <summary>
        /// This is the hook type whose callbacks match LowLevelKeyboardProc and receive
        /// KBDLLHOOKSTRUCT data.
        /// </summary>
        WH_KEYBOARD_LL = 13,
        WH_MOUSE_LL = 14,
    }

    enum ShowWindow
    {
        Hide = 0,
        Normal = 1,
        ShowMinimized = 2,
        Maximize = 3,
        /// <summary>
        /// C# allows duplicate enum values, so Maximize and ShowMaximized are both 3, and
        /// converting 3 to a name may yield either one.
        /// </summary>
        ShowMaximized = 3,
        ShowNoActivate = 4,
        Show = 5,
        Minimize = 6,
        ShowMinNoActive = 7,
        ShowNA = 8,
        Restore = 9,
        ShowDefault = 10,
        ForceMinimize = 11
    }

    /// <summary>
    /// A delegate instance handed to native code must stay referenced for as long as the hook is
    /// installed, because the garbage collector does not see references held by native code.
    /// </summary>
    delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);
}
