/*
 * Declares managed mirrors of the Win32 show-window commands and the WINDOWPLACEMENT structure for
 * window-placement interop. Field order must match the native layout. Length returns the
 * marshalled size that the structure's length field is expected to hold before the structure is
 * passed to native code.
 */
using SlimDX;
using SlimDX.Windows;
using SlimDX.Direct3D9;
using System.Drawing;
using System.Runtime.InteropServices;

namespace SlimDX.SampleFramework
{
    internal enum ShowWindow : int
    {
        Hide = 0,
        Normal = 1,
        ShowMinimized = 2,
        ShowMaximized = 3,
        ShowNoActivate = 4,
        Show = 5,
        Minimize = 6,
        ShowMinimizedNoActivate = 7,
        ShowNoActivateRecentPosition = 8,
        Restore = 9,
        ShowDefault = 10,
        ForceMinimized = 11,
    }

    internal struct WINDOWPLACEMENT
    {
        public int length;
        public int flags;
        public ShowWindow showCmd;
        public System.Drawing.Point ptMinPosition;
        public System.Drawing.Point ptMaxPosition;
        public NativeRectangle rcNormalPosition;
        public static int Length
        {
            get { return Marshal.SizeOf(typeof(WINDOWPLACEMENT)); }
        }
    }
}
