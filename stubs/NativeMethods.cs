// Stand-in for the Win32 clipboard calls (ole32, user32, kernel32) on machines without Windows.
// The system clipboard is a file that processes share (CLIPBOARD_STUB_FILE); where
// CLIPBOARD_STUB_PASTE_DIR is set, a program that pastes into that folder, as the shell does,
// reads each object put on the clipboard.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;

namespace Lanronia.ClipboardBridge {
    internal static class NativeMethods {
        public const int S_OK = 0;
        public const int S_FALSE = 1;
        public const uint GMEM_MOVEABLE = 0x0002;
        public const uint GMEM_ZEROINIT = 0x0040;

        private static readonly object sync = new object();
        private static readonly Dictionary<string, uint> formats = new Dictionary<string, uint>();
        private static IDataObject clipboardData;
        private static string clipboardToken;

        private static string ClipboardFile {
            get {
                var path = Environment.GetEnvironmentVariable("CLIPBOARD_STUB_FILE");
                return String.IsNullOrEmpty(path)
                    ? Path.Combine(Path.GetTempPath(), "clipboard-bridge-stub-clipboard")
                    : path;
            }
        }

        /// <summary>
        /// Here this always returns S_OK and needs no OLE initialization, whereas the real
        /// OleSetClipboard can return error codes, for example when the clipboard cannot be opened.
        /// </summary>
        public static int OleSetClipboard(IDataObject data) {
            lock (sync) {
                clipboardData = data;
                clipboardToken = data == null ? null : Guid.NewGuid().ToString("N");
                File.WriteAllText(ClipboardFile, clipboardToken ?? "");
            }
            var pasteDir = Environment.GetEnvironmentVariable("CLIPBOARD_STUB_PASTE_DIR");
            if (data != null && !String.IsNullOrEmpty(pasteDir)) {
                var thread = new Thread(() => Paste(data, pasteDir));
                thread.IsBackground = true;
                thread.Start();
            }
            return S_OK;
        }

        public static int OleIsCurrentClipboard(IDataObject data) {
            lock (sync) {
                if (data == null || !ReferenceEquals(data, clipboardData) || !File.Exists(ClipboardFile)) {
                    return S_FALSE;
                }
                return File.ReadAllText(ClipboardFile) == clipboardToken ? S_OK : S_FALSE;
            }
        }

        /// <summary>
        /// This always throws here, whereas COM waits on the handles while pumping messages.
        /// </summary>
        public static int CoWaitForMultipleHandles(uint flags, uint timeout, uint count, IntPtr[] handles, out uint index) {
            throw new NotSupportedException("没有 COM 套间");
        }

        /// <summary>
        /// Here ids count up from 0xC000 in first-use order and exist only within this process,
        /// whereas Windows shares registered format ids across processes.
        /// </summary>
        public static uint RegisterClipboardFormat(string name) {
            lock (sync) {
                uint id;
                if (!formats.TryGetValue(name, out id)) {
                    id = (uint)(0xC000 + formats.Count);
                    formats[name] = id;
                }
                return id;
            }
        }

        /// <summary>
        /// Flags are ignored and the memory is always zero-filled. The stub's GlobalLock returns
        /// the handle itself, and its GlobalUnlock always returns true, while Windows returns false
        /// once the lock count drops to zero.
        /// </summary>
        public static IntPtr GlobalAlloc(uint flags, UIntPtr bytes) {
            var size = (int)bytes.ToUInt32();
            var memory = Marshal.AllocHGlobal(size);
            Marshal.Copy(new byte[size], 0, memory, size);
            return memory;
        }

        public static IntPtr GlobalLock(IntPtr memory) {
            return memory;
        }

        public static bool GlobalUnlock(IntPtr memory) {
            return true;
        }

        // The program that pastes, as Windows Explorer does: descriptors, drop effect, then each file's stream.
        private static void Paste(IDataObject data, string folder) {
            try {
                var descriptors = GetGlobal(data, "FileGroupDescriptorW");
                var dropEffect = GetGlobal(data, "Preferred DropEffect");
                var copy = Marshal.ReadInt32(dropEffect) == 1;
                Marshal.FreeHGlobal(dropEffect);
                if (!copy) {
                    Marshal.FreeHGlobal(descriptors);
                    return;
                }
                var count = Marshal.ReadInt32(descriptors);
                for (var index = 0; index < count; index++) {
                    var descriptor = new IntPtr(descriptors.ToInt64() + 4 + 592 * index);
                    var writeTime = ((long)(uint)Marshal.ReadInt32(descriptor, 60) << 32) |
                        (uint)Marshal.ReadInt32(descriptor, 56);
                    var name = Marshal.PtrToStringUni(new IntPtr(descriptor.ToInt64() + 72));
                    var format = MakeFormat("FileContents", index, TYMED.TYMED_ISTREAM);
                    STGMEDIUM medium;
                    data.GetData(ref format, out medium);
                    var stream = (IStream)Marshal.GetObjectForIUnknown(medium.unionmember);
                    var contents = new MemoryStream();
                    var buffer = new byte[65536];
                    var readPointer = Marshal.AllocHGlobal(4);
                    try {
                        while (true) {
                            stream.Read(buffer, buffer.Length, readPointer);
                            var read = Marshal.ReadInt32(readPointer);
                            if (read == 0) {
                                break;
                            }
                            contents.Write(buffer, 0, read);
                        }
                    } finally {
                        Marshal.FreeHGlobal(readPointer);
                    }
                    var path = Path.Combine(folder, name);
                    File.WriteAllBytes(path, contents.ToArray());
                    File.SetLastWriteTimeUtc(path, DateTime.FromFileTimeUtc(writeTime));
                }
                Marshal.FreeHGlobal(descriptors);
            } catch (Exception error) {
                Console.Error.WriteLine("paste failed: " + error.Message);
            }
        }

        private static IntPtr GetGlobal(IDataObject data, string formatName) {
            var format = MakeFormat(formatName, -1, TYMED.TYMED_HGLOBAL);
            STGMEDIUM medium;
            data.GetData(ref format, out medium);
            return medium.unionmember;
        }

        private static FORMATETC MakeFormat(string name, int index, TYMED medium) {
            return new FORMATETC {
                cfFormat = unchecked((short)RegisterClipboardFormat(name)),
                dwAspect = DVASPECT.DVASPECT_CONTENT,
                lindex = index,
                ptd = IntPtr.Zero,
                tymed = medium
            };
        }
    }
}
