/*
 * Declares the Win32 entry points the bridge uses: OLE calls that put a data object on the
 * clipboard and test whether it is still there, a COM wait on handles, registration of named
 * clipboard formats, and global memory allocation and locking for HGLOBAL payloads.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Lanronia.ClipboardBridge {
    internal static class NativeMethods {
        public const int S_OK = 0;
        public const uint GMEM_MOVEABLE = 0x0002;
        public const uint GMEM_ZEROINIT = 0x0040;

        [DllImport("ole32.dll")]
        public static extern int OleSetClipboard(IDataObject data);

        [DllImport("ole32.dll")]
        public static extern int OleIsCurrentClipboard(IDataObject data);

        [DllImport("ole32.dll")]
        public static extern int CoWaitForMultipleHandles(
            uint flags,
            uint timeout,
            uint count,
            IntPtr[] handles,
            out uint index);

        /// <summary>
        /// The name is marshalled as UTF-16. The returned id is what FORMATETC.cfFormat carries,
        /// and 0 means failure, with the reason in the last error.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint RegisterClipboardFormat(string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr GlobalLock(IntPtr memory);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GlobalUnlock(IntPtr memory);
    }
}
