using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Solvelin.AIEBrowser
{
    public static class Win32
    {
        public const int WM_COPYDATA = 0x004A;

        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        }

        [DllImport("user32.dll")]
        public static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        /// <summary>
        /// Sends the text to the window as WM_COPYDATA.
        /// </summary>
        public static IntPtr SendWindowsStringMessage(IntPtr hWnd, string text)
        {
            var cds = new COPYDATASTRUCT();
            cds.dwData = IntPtr.Zero;
            // The +1 counts the null terminator that the LPStr marshaller adds after the ANSI
            // bytes, so "abc" gives 4.
            cds.cbData = Encoding.Default.GetByteCount(text) + 1;
            cds.lpData = text;
            // WM_COPYDATA is sent, never posted: SendMessage blocks until the receiver returns, so
            // the marshalled text stays valid while it is read.
            return SendMessage(hWnd, WM_COPYDATA, IntPtr.Zero, ref cds);
        }
    }
}
