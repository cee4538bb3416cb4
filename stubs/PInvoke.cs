// Stand-in for the code that the Microsoft.Windows.CsWin32 source generator would write, which is
// not served here: plain DllImports of the user32 calls that LandaVio makes, with the enum
// members that it passes. Only members that the project calls.
namespace Windows.Win32
{
    internal static class PInvoke
    {
        [global::System.Runtime.InteropServices.DllImport("user32.dll", ExactSpelling = true)]
        internal static extern int GetSystemMetrics(global::Windows.Win32.UI.WindowsAndMessaging.SYSTEM_METRICS_INDEX nIndex);

        [global::System.Runtime.InteropServices.DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.Bool)]
        internal static extern bool SetWindowDisplayAffinity(global::System.IntPtr hWnd, global::Windows.Win32.UI.WindowsAndMessaging.WINDOW_DISPLAY_AFFINITY dwAffinity);
    }

    namespace UI.WindowsAndMessaging
    {
        internal enum SYSTEM_METRICS_INDEX
        {
            SM_REMOTESESSION = 0x1000,
        }

        internal enum WINDOW_DISPLAY_AFFINITY : uint
        {
            WDA_NONE = 0x00,
            WDA_EXCLUDEFROMCAPTURE = 0x11,
        }
    }
}
