/*
 * Puts virtual files on the Windows clipboard for a peer process that speaks JSON lines over
 * standard input and output. An offer command becomes a VirtualFileDataObject placed with
 * OleSetClipboard. When a paste target asks for file contents, the object hands out
 * LazyFileContentStream instances, and the first Read of one blocks in MaterializeBroker until the
 * peer answers a materialize request with local paths. Replies are resolved on the input thread.
 * Offer, clear and shutdown run on the form's UI thread, where a one-second timer also releases
 * offers once the clipboard has stayed with another owner long enough.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Lanronia.ClipboardBridge {
    /// <summary>
    /// Shape of every incoming JSON line, with lowercase property names matching the JSON keys.
    /// Which fields matter depends on type: offer uses offerId and files, materialized-file uses
    /// requestId, fileIndex and path, and materialized uses requestId with either paths or error.
    /// fileIndex stays 0 when the key is absent.
    /// </summary>
    internal sealed class BridgeCommand {
        public string type { get; set; }
        public string offerId { get; set; }
        public string requestId { get; set; }
        public VirtualFile[] files { get; set; }
        public string[] paths { get; set; }
        public string path { get; set; }
        public int fileIndex { get; set; }
        public string error { get; set; }
    }

    /// <summary>
    /// One file of an offer. byteLength feeds both the descriptor size and Stat. modifiedAt is
    /// milliseconds after the Unix epoch in UTC and is converted to a FILETIME in
    /// CreateDescriptorMedium.
    /// </summary>
    internal sealed class VirtualFile {
        public string name { get; set; }
        public long byteLength { get; set; }
        public double modifiedAt { get; set; }
    }

    /// <summary>
    /// Line-delimited JSON over the standard streams, one serialized object per line in each
    /// direction.
    /// </summary>
    internal static class JsonLineChannel {
        private static readonly object OutputLock = new object();
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
        private static TextWriter output;

        /// <summary>
        /// UTF-8 is used without a byte order mark, so the first line written carries no BOM before
        /// the JSON. The input reader is told not to detect an encoding from a BOM and to leave the
        /// underlying stream open. AutoFlush pushes each line out at once.
        /// </summary>
        public static void ConfigureUtf8Stdio() {
            var utf8 = new System.Text.UTF8Encoding(false);
            Console.SetIn(new StreamReader(Console.OpenStandardInput(), utf8, false, 4096, true));
            output = new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true };
            Console.SetOut(output);
            Console.SetError(new StreamWriter(Console.OpenStandardError(), utf8) { AutoFlush = true });
        }

        /// <summary>
        /// Malformed text throws from the serializer; ReadCommands catches that and replies with an
        /// error line.
        /// </summary>
        public static BridgeCommand Parse(string line) {
            return Serializer.Deserialize<BridgeCommand>(line);
        }

        /// <summary>
        /// Called from the input thread, the UI thread and whichever thread triggers a materialize
        /// request, so the lock keeps each object on its own whole line. It falls back to
        /// Console.Out if ConfigureUtf8Stdio was not called first.
        /// </summary>
        public static void Send(object value) {
            lock (OutputLock) {
                var writer = output ?? Console.Out;
                writer.WriteLine(Serializer.Serialize(value));
                writer.Flush();
            }
        }
    }

    /// <summary>
    /// State of one materialize request for one offer. Paths and Ready are indexed by file position
    /// and sized to the offer's file count. Fields are changed under MaterializeBroker's lock, and
    /// Updated is set after each change so a reader blocked in GetPath looks again.
    /// </summary>
    internal sealed class MaterializeWaiter {
        public string RequestId;
        public string OfferId;
        public int ExpectedCount;
        public readonly string[] Paths;
        public readonly bool[] Ready;
        public readonly ManualResetEventSlim Updated = new ManualResetEventSlim(false);
        public string Error;
        public bool Finished;

        public MaterializeWaiter(string requestId, string offerId, int expectedCount) {
            RequestId = requestId;
            OfferId = offerId;
            ExpectedCount = expectedCount;
            Paths = new string[expectedCount];
            Ready = new bool[expectedCount];
        }

        /// <summary>
        /// An out-of-range index counts as not ready instead of throwing.
        /// </summary>
        public bool IsFileReady(int fileIndex) {
            return fileIndex >= 0 && fileIndex < Ready.Length && Ready[fileIndex];
        }

        public bool AllReady() {
            for (int index = 0; index < Ready.Length; index++) {
                if (!Ready[index]) {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Coordinates fetching real files for offers. pendingByRequest routes replies by requestId,
    /// and inflightByOffer lets concurrent readers of one offer share a single request. completed
    /// caches the final path list per offer, so later reads skip the round trip until ReplaceOffer
    /// drops it.
    /// </summary>
    internal sealed class MaterializeBroker {
        private readonly object sync = new object();
        private readonly Dictionary<string, MaterializeWaiter> pendingByRequest =
            new Dictionary<string, MaterializeWaiter>();
        private readonly Dictionary<string, MaterializeWaiter> inflightByOffer =
            new Dictionary<string, MaterializeWaiter>();
        private readonly Dictionary<string, string[]> completed =
            new Dictionary<string, string[]>();

        public bool IsInflight(string offerId) {
            lock (sync) {
                return inflightByOffer.ContainsKey(offerId);
            }
        }

        /// <summary>
        /// The ownership timer uses this to allow more missed checks before releasing an offer that
        /// has a request in flight or files already materialized.
        /// </summary>
        public bool ShouldRetainClipboard(string offerId) {
            lock (sync) {
                return inflightByOffer.ContainsKey(offerId) || completed.ContainsKey(offerId);
            }
        }

        /// <summary>
        /// Starts a request without waiting, so the peer can begin producing files as soon as
        /// contents are asked for. It does nothing if the offer is cached or already in flight. A
        /// cached entry is revalidated in BeginOrGetWaiter and throws if one of its files has
        /// vanished.
        /// </summary>
        public void RequestMaterialize(string offerId, int expectedCount) {
            MaterializeWaiter waiter;
            bool shouldRequest;
            BeginOrGetWaiter(offerId, expectedCount, out waiter, out shouldRequest);
            if (!shouldRequest || waiter == null) {
                return;
            }
            JsonLineChannel.Send(new { type = "materialize", requestId = waiter.RequestId, offerId });
        }

        /// <summary>
        /// Blocks the calling thread until file fileIndex of the offer has a local path. It checks
        /// the cache first, then joins or starts a request, then polls in slices of at most 50 ms.
        /// It stops when that file is ready, the offer completes, an error is recorded or the
        /// deadline passes. A single file returns as soon as its materialized-file reply arrives,
        /// without waiting for the rest.
        /// </summary>
        public string GetPath(string offerId, int fileIndex, int expectedCount) {
            // The index is checked before any state is touched, so a bad index never starts a
            // request.
            if (fileIndex < 0 || fileIndex >= expectedCount) {
                throw new COMException("文件索引无效", unchecked((int)0x80070057));
            }

            lock (sync) {
                string[] cached;
                // Validate rechecks that every cached file still exists and throws rather than
                // return a path whose file is gone.
                if (completed.TryGetValue(offerId, out cached)) {
                    Validate(cached, expectedCount);
                    return cached[fileIndex];
                }
            }

            MaterializeWaiter waiter;
            bool shouldRequest;
            BeginOrGetWaiter(offerId, expectedCount, out waiter, out shouldRequest);
            // A null waiter means the offer completed between the cache check above and
            // BeginOrGetWaiter, so the cache now holds it.
            if (waiter == null) {
                lock (sync) {
                    return Validate(completed[offerId], expectedCount)[fileIndex];
                }
            }
            // Only the caller that created the waiter sends the request; callers that joined an
            // in-flight request just wait on it.
            if (shouldRequest) {
                JsonLineChannel.Send(new { type = "materialize", requestId = waiter.RequestId, offerId });
            }
            // The deadline runs from the start of this call rather than from when the request was
            // sent, so a reader joining an older request still gets the full ten minutes.
            DateTime deadline = DateTime.UtcNow + TimeSpan.FromMinutes(10);
            while (true) {
                lock (sync) {
                    // The error may come from Resolve, from a missing path in ResolveFile, or from
                    // Invalidate. The waiter is dropped so the next read starts a fresh request.
                    if (!String.IsNullOrEmpty(waiter.Error)) {
                        ForgetInflight(offerId, waiter);
                        throw new COMException(waiter.Error, unchecked((int)0x80004005));
                    }
                    if (waiter.IsFileReady(fileIndex)) {
                        return waiter.Paths[fileIndex];
                    }
                    string[] completedPaths;
                    // The offer's cached result is accepted whichever request produced it.
                    if (completed.TryGetValue(offerId, out completedPaths)) {
                        return Validate(completedPaths, expectedCount)[fileIndex];
                    }
                }
                TimeSpan remaining = deadline - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero) {
                    ForgetInflight(offerId, waiter);
                    throw new COMException("远端文件物化超时", unchecked((int)0x800705B4));
                }
                // With 30.7 ms left the slice is 30, and with two minutes left it is capped at 50.
                // A remainder under 1 ms is raised to 1, so the wait is never zero.
                int sliceMs = (int)Math.Min(50, Math.Max(1, remaining.TotalMilliseconds));
                WaitWithComPump(waiter.Updated, sliceMs);
            }
        }

        /// <summary>
        /// Waits on the waiter's event through the COM wait routine CoWaitForMultipleHandles,
        /// falling back to a plain managed wait if that call throws. The event is reset afterwards
        /// whether or not it fired, so the next slice blocks until a fresh Set. Because GetPath
        /// rechecks state under the lock before every wait, a Set cleared by this reset loses no
        /// update.
        /// </summary>
        private static void WaitWithComPump(ManualResetEventSlim updated, int timeoutMs) {
            try {
                IntPtr handle = updated.WaitHandle.SafeWaitHandle.DangerousGetHandle();
                uint reason;
                NativeMethods.CoWaitForMultipleHandles(
                    24u,
                    (uint)Math.Max(1, timeoutMs),
                    1,
                    new IntPtr[] { handle },
                    out reason);
            } catch {
                updated.Wait(timeoutMs);
            } finally {
                try { updated.Reset(); } catch { }
            }
        }

        /// <summary>
        /// Handles a materialized-file reply that carries one path. A reply with an unknown or
        /// retired requestId or an out-of-range index is ignored. A missing file records an error
        /// that GetPath turns into an exception. Otherwise the slot is filled, and when the last
        /// slot fills the paths are cached and the request is retired. For a three-file offer,
        /// replies for indexes 2 and 0 let readers of those files proceed while a reader of index 1
        /// keeps waiting.
        /// </summary>
        public void ResolveFile(BridgeCommand command) {
            MaterializeWaiter waiter;
            lock (sync) {
                if (String.IsNullOrEmpty(command.requestId) ||
                    !pendingByRequest.TryGetValue(command.requestId, out waiter)) {
                    return;
                }
                if (command.fileIndex < 0 || command.fileIndex >= waiter.ExpectedCount) {
                    return;
                }
                if (String.IsNullOrWhiteSpace(command.path) || !File.Exists(command.path)) {
                    waiter.Error = "物化文件不存在: " + command.path;
                    waiter.Finished = true;
                } else {
                    waiter.Paths[command.fileIndex] = command.path;
                    waiter.Ready[command.fileIndex] = true;
                    if (waiter.AllReady()) {
                        // Cloned so the cache does not share the waiter's array.
                        completed[waiter.OfferId] = (string[])waiter.Paths.Clone();
                        inflightByOffer.Remove(waiter.OfferId);
                        pendingByRequest.Remove(waiter.RequestId);
                        waiter.Finished = true;
                    }
                }
            }
            // Signalled outside the lock; the waiter object stays usable after its removal from
            // the maps.
            waiter.Updated.Set();
        }

        /// <summary>
        /// Handles a materialized reply for a whole request. An error fails the waiter. A paths
        /// array of the expected length fills every slot and is validated before being cached. Any
        /// other reply completes the request only if earlier materialized-file replies already
        /// filled every slot, so it can act as a final marker after per-file replies.
        /// </summary>
        public void Resolve(BridgeCommand command) {
            MaterializeWaiter waiter;
            lock (sync) {
                if (String.IsNullOrEmpty(command.requestId) || !pendingByRequest.TryGetValue(command.requestId, out waiter)) {
                    return;
                }
                if (!String.IsNullOrEmpty(command.error)) {
                    pendingByRequest.Remove(command.requestId);
                    waiter.Error = command.error;
                    waiter.Finished = true;
                    inflightByOffer.Remove(waiter.OfferId);
                } else if (command.paths != null && command.paths.Length == waiter.ExpectedCount) {
                    pendingByRequest.Remove(command.requestId);
                    for (int index = 0; index < command.paths.Length; index++) {
                        waiter.Paths[index] = command.paths[index];
                        waiter.Ready[index] = true;
                    }
                    // Validate throws on a blank path or a missing file. The message is recorded
                    // on the waiter so GetPath throws too, and the rethrown exception reaches
                    // ReadCommands, which reports it on the output channel.
                    try {
                        completed[waiter.OfferId] = Validate(command.paths, waiter.ExpectedCount);
                    } catch (COMException error) {
                        waiter.Error = error.Message;
                        inflightByOffer.Remove(waiter.OfferId);
                        throw;
                    }
                    inflightByOffer.Remove(waiter.OfferId);
                    waiter.Finished = true;
                } else if (waiter.AllReady()) {
                    pendingByRequest.Remove(command.requestId);
                    completed[waiter.OfferId] = (string[])waiter.Paths.Clone();
                    inflightByOffer.Remove(waiter.OfferId);
                    waiter.Finished = true;
                }
            }
            waiter.Updated.Set();
        }

        /// <summary>
        /// Fails any in-flight request for the offer so blocked readers stop waiting, and keeps an
        /// earlier error message if one is already set. The completed cache is left alone here;
        /// ReplaceOffer clears that as well.
        /// </summary>
        public void Invalidate(string offerId) {
            MaterializeWaiter waiter = null;
            lock (sync) {
                if (inflightByOffer.TryGetValue(offerId, out waiter)) {
                    inflightByOffer.Remove(offerId);
                    pendingByRequest.Remove(waiter.RequestId);
                    if (String.IsNullOrEmpty(waiter.Error)) {
                        waiter.Error = "系统剪贴板已被新的本地内容替换";
                    }
                    waiter.Finished = true;
                }
            }
            if (waiter != null) {
                waiter.Updated.Set();
            }
        }

        /// <summary>
        /// Used when an offer is superseded or cleared: blocked readers fail and the offer's cached
        /// paths are forgotten, so nothing later serves files from it.
        /// </summary>
        public void ReplaceOffer(string offerId) {
            Invalidate(offerId);
            lock (sync) {
                completed.Remove(offerId);
            }
        }

        /// <summary>
        /// Decides under one lock whether a request is needed, so readers racing on the same offer
        /// produce one request. It returns a null waiter when the offer is already completed and
        /// the existing waiter when one is in flight. Otherwise it registers a new waiter, whose
        /// requestId is a 32-digit hex GUID with no hyphens, in both maps and sets shouldRequest.
        /// </summary>
        private void BeginOrGetWaiter(
            string offerId,
            int expectedCount,
            out MaterializeWaiter waiter,
            out bool shouldRequest
        ) {
            lock (sync) {
                string[] completedPaths;
                if (completed.TryGetValue(offerId, out completedPaths)) {
                    Validate(completedPaths, expectedCount);
                    waiter = null;
                    shouldRequest = false;
                    return;
                }
                if (inflightByOffer.TryGetValue(offerId, out waiter)) {
                    shouldRequest = false;
                    return;
                }
                waiter = new MaterializeWaiter(Guid.NewGuid().ToString("N"), offerId, expectedCount);
                inflightByOffer[offerId] = waiter;
                pendingByRequest[waiter.RequestId] = waiter;
                shouldRequest = true;
            }
        }

        /// <summary>
        /// Removes the offer's in-flight entry only if it still points at this waiter, so a newer
        /// request started after a failure is kept. The requestId entry is removed regardless, so
        /// late replies for it are ignored.
        /// </summary>
        private void ForgetInflight(string offerId, MaterializeWaiter waiter) {
            lock (sync) {
                MaterializeWaiter current;
                if (inflightByOffer.TryGetValue(offerId, out current) && ReferenceEquals(current, waiter)) {
                    inflightByOffer.Remove(offerId);
                }
                pendingByRequest.Remove(waiter.RequestId);
            }
        }

        /// <summary>
        /// Checks the count, non-blank paths and the existence of each file. A count mismatch and a
        /// bad path throw COMExceptions with different codes. It returns the same array so calls
        /// can be chained.
        /// </summary>
        private static string[] Validate(string[] paths, int expectedCount) {
            if (paths == null || paths.Length != expectedCount) {
                throw new COMException("物化文件数量与提议不一致", unchecked((int)0x8007000D));
            }
            for (var index = 0; index < paths.Length; index++) {
                if (String.IsNullOrWhiteSpace(paths[index])) {
                    throw new COMException("物化文件路径为空", unchecked((int)0x80070002));
                }
                if (!File.Exists(paths[index])) {
                    throw new COMException("物化文件不存在: " + paths[index], unchecked((int)0x80070002));
                }
            }
            return paths;
        }
    }

    /// <summary>
    /// Invisible form that owns the UI thread on which the clipboard object is set, offers are
    /// replaced or cleared, and the ownership timer ticks.
    /// </summary>
    internal sealed class BridgeForm : Form {
        private readonly MaterializeBroker broker = new MaterializeBroker();
        private readonly System.Windows.Forms.Timer ownershipTimer =
            new System.Windows.Forms.Timer();
        /// <summary>
        /// Data object last placed on the clipboard, or null; it is read and written only on the UI
        /// thread.
        /// </summary>
        private VirtualFileDataObject current;
        private Thread inputThread;
        /// <summary>
        /// Consecutive timer ticks on which the clipboard did not hold current. It resets to zero
        /// when ownership is confirmed, a new offer is set or the current one is cleared.
        /// </summary>
        private int ownershipLostStreak;

        /// <summary>
        /// One pixel, fully transparent, borderless, off screen and absent from the taskbar, so the
        /// window is not seen.
        /// </summary>
        public BridgeForm() {
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.None;
            Opacity = 0;
            Width = 1;
            Height = 1;
            Left = -32000;
            Top = -32000;
            ownershipTimer.Interval = 1000;
            ownershipTimer.Tick += (sender, eventArgs) => CheckClipboardOwnership();
        }

        /// <summary>
        /// The timer and input thread start in OnLoad, after the window handle exists, so
        /// BeginInvoke from the input thread has somewhere to post. ready is sent last, as the
        /// peer's cue that commands will be handled.
        /// </summary>
        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            ownershipTimer.Start();
            inputThread = new Thread(ReadCommands);
            inputThread.IsBackground = true;
            inputThread.Name = "LanteZaInput";
            inputThread.Start();
            JsonLineChannel.Send(new { type = "ready" });
        }

        /// <summary>
        /// A null offerId clears whichever offer is current.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e) {
            ownershipTimer.Stop();
            ClearCurrent(null);
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Runs on a background thread until standard input ends. Materialize replies are resolved
        /// directly on this thread, so they reach a waiting GetPath without queuing behind UI work.
        /// Every other command is posted to the UI thread. At end of input the form is asked to
        /// close, and the empty catch covers a form that is already gone.
        /// </summary>
        private void ReadCommands() {
            string line;
            while ((line = Console.In.ReadLine()) != null) {
                try {
                    var command = JsonLineChannel.Parse(line);
                    if (command == null || String.IsNullOrEmpty(command.type)) {
                        continue;
                    }
                    if (command.type == "materialized-file") {
                        broker.ResolveFile(command);
                        continue;
                    }
                    if (command.type == "materialized") {
                        broker.Resolve(command);
                        continue;
                    }
                    BeginInvoke(new Action(delegate { HandleCommand(command); }));
                } catch (Exception error) {
                    // Parse and resolve failures become an error line, and reading continues.
                    JsonLineChannel.Send(new { type = "error", message = error.Message });
                }
            }
            try {
                BeginInvoke(new Action(delegate { Close(); }));
            } catch {
            }
        }

        /// <summary>
        /// Unknown types are ignored. A failure is sent back with the command's offerId so the peer
        /// can tie the error to its offer.
        /// </summary>
        private void HandleCommand(BridgeCommand command) {
            try {
                if (command.type == "offer") {
                    SetOffer(command);
                } else if (command.type == "clear") {
                    ClearCurrent(command.offerId);
                } else if (command.type == "shutdown") {
                    Close();
                }
            } catch (Exception error) {
                JsonLineChannel.Send(new { type = "error", offerId = command.offerId, message = error.Message });
            }
        }

        /// <summary>
        /// Validates the whole offer before touching the clipboard, so a bad offer leaves the
        /// current one in place. An offer needs 1 to 4096 files, names that are non-blank and at
        /// most 240 characters, and sizes that are not negative. The previous offer is replaced
        /// only after OleSetClipboard succeeds, and offered is sent last.
        /// </summary>
        private void SetOffer(BridgeCommand command) {
            if (String.IsNullOrWhiteSpace(command.offerId) ||
                command.files == null || command.files.Length == 0 || command.files.Length > 4096) {
                throw new InvalidDataException("文件提议无效");
            }
            for (var index = 0; index < command.files.Length; index++) {
                var item = command.files[index];
                if (item == null || String.IsNullOrWhiteSpace(item.name) ||
                    item.name.Length > 240 || item.byteLength < 0) {
                    throw new InvalidDataException("文件提议条目无效");
                }
            }
            var data = new VirtualFileDataObject(command.offerId, command.files, broker);
            var result = NativeMethods.OleSetClipboard(data);
            // A negative HRESULT is a failure; ThrowExceptionForHR turns it into an exception that
            // HandleCommand reports.
            if (result < 0) {
                Marshal.ThrowExceptionForHR(result);
            }
            // Readers still waiting on the old offer fail, and its cached paths are dropped.
            if (current != null) {
                broker.ReplaceOffer(current.OfferId);
            }
            current = data;
            ownershipLostStreak = 0;
            JsonLineChannel.Send(new { type = "offered", offerId = command.offerId });
        }

        private void ClearCurrent(string offerId) {
            if (current == null || (!String.IsNullOrEmpty(offerId) && current.OfferId != offerId)) {
                return;
            }
            // OleIsCurrentClipboard returns zero (S_OK) only while this object is on the
            // clipboard, so content copied since by another program is left alone.
            if (NativeMethods.OleIsCurrentClipboard(current) == 0) {
                NativeMethods.OleSetClipboard(null);
            }
            broker.ReplaceOffer(current.OfferId);
            current = null;
            ownershipLostStreak = 0;
        }

        /// <summary>
        /// Releases the offer after enough consecutive ticks on which the clipboard was not ours.
        /// That is 8 ticks, about eight seconds at the 1000 ms interval, while files are in flight
        /// or materialized, and 3 otherwise. With nothing materialized, three not-current ticks
        /// give streaks 1, 2 and 3, and the third releases. Any tick that finds the object current
        /// resets the streak. Release fails in-flight requests and reports released.
        /// </summary>
        private void CheckClipboardOwnership() {
            if (current == null) {
                return;
            }
            if (NativeMethods.OleIsCurrentClipboard(current) == 0) {
                ownershipLostStreak = 0;
                return;
            }
            int requiredStreak = broker.ShouldRetainClipboard(current.OfferId) ? 8 : 3;
            ownershipLostStreak += 1;
            if (ownershipLostStreak < requiredStreak) {
                return;
            }
            string releasedOfferId = current.OfferId;
            broker.Invalidate(releasedOfferId);
            current = null;
            ownershipLostStreak = 0;
            JsonLineChannel.Send(new { type = "released", offerId = releasedOfferId });
        }
    }

    /// <summary>
    /// Presents an offer to the shell as virtual files through the FileGroupDescriptorW,
    /// FileContents and Preferred DropEffect formats. The descriptor comes from offer metadata
    /// alone; no file bytes exist until a consumer reads a FileContents stream.
    /// </summary>
    internal sealed class VirtualFileDataObject : System.Runtime.InteropServices.ComTypes.IDataObject {
        private const int DV_E_FORMATETC = unchecked((int)0x80040064);
        private const int E_NOTIMPL = unchecked((int)0x80004001);
        private const int OLE_E_ADVISENOTSUPPORTED = unchecked((int)0x80040003);
        private const int DATA_S_SAMEFORMATETC = 0x00040130;
        private const uint FD_ATTRIBUTES = 0x00000004;
        private const uint FD_WRITESTIME = 0x00000020;
        private const uint FD_FILESIZE = 0x00000040;
        private const uint FD_PROGRESSUI = 0x00004000;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
        private const uint DROPEFFECT_COPY = 1;
        /// <summary>
        /// Cast to short to match FORMATETC.cfFormat. Registered IDs above 0x7FFF turn negative,
        /// but both sides of each comparison use the same cast, so they still match.
        /// </summary>
        private static readonly short FileDescriptorFormat =
            (short)NativeMethods.RegisterClipboardFormat("FileGroupDescriptorW");
        private static readonly short FileContentsFormat =
            (short)NativeMethods.RegisterClipboardFormat("FileContents");
        private static readonly short PreferredDropEffectFormat =
            (short)NativeMethods.RegisterClipboardFormat("Preferred DropEffect");

        private readonly VirtualFile[] files;
        private readonly MaterializeBroker broker;
        public VirtualFileDataObject(string offerId, VirtualFile[] files, MaterializeBroker broker) {
            OfferId = offerId;
            this.files = files;
            this.broker = broker;
        }

        public string OfferId { get; private set; }

        /// <summary>
        /// Each call builds a fresh medium: an HGLOBAL for the descriptor and the drop effect, or
        /// an IStream for the file at lindex. A contents request starts materializing the whole
        /// offer at once but does not wait, because the stream blocks only on its first Read.
        /// Unsupported formats, and contents requests with lindex out of range including -1, throw
        /// DV_E_FORMATETC.
        /// </summary>
        public void GetData(ref FORMATETC format, out STGMEDIUM medium) {
            if (format.cfFormat == FileDescriptorFormat && Supports(format, TYMED.TYMED_HGLOBAL)) {
                medium = CreateDescriptorMedium();
                return;
            }
            if (format.cfFormat == PreferredDropEffectFormat && Supports(format, TYMED.TYMED_HGLOBAL)) {
                // Advertises copy as the preferred drop effect.
                medium = CreateUIntMedium(DROPEFFECT_COPY);
                return;
            }
            if (format.cfFormat == FileContentsFormat &&
                Supports(format, TYMED.TYMED_ISTREAM) &&
                format.lindex >= 0 && format.lindex < files.Length) {
                broker.RequestMaterialize(OfferId, files.Length);
                var stream = new LazyFileContentStream(
                    broker,
                    OfferId,
                    files.Length,
                    format.lindex,
                    files[format.lindex].byteLength);
                medium = new STGMEDIUM();
                medium.tymed = TYMED.TYMED_ISTREAM;
                // The medium carries a COM interface pointer to the stream for the receiver.
                medium.unionmember = Marshal.GetComInterfaceForObject(stream, typeof(IStream));
                medium.pUnkForRelease = null;
                return;
            }
            throw new COMException("不支持的剪贴板格式", DV_E_FORMATETC);
        }

        public void GetDataHere(ref FORMATETC format, ref STGMEDIUM medium) {
            throw new COMException("GetDataHere 未实现", E_NOTIMPL);
        }

        /// <summary>
        /// Answers like GetData, except that a FileContents query with lindex -1 is accepted, which
        /// GetData itself rejects. A wrong aspect fails before any format is checked.
        /// </summary>
        public int QueryGetData(ref FORMATETC format) {
            if (format.dwAspect != DVASPECT.DVASPECT_CONTENT) {
                return DV_E_FORMATETC;
            }
            if (format.cfFormat == FileDescriptorFormat && Supports(format, TYMED.TYMED_HGLOBAL)) {
                return NativeMethods.S_OK;
            }
            if (format.cfFormat == PreferredDropEffectFormat && Supports(format, TYMED.TYMED_HGLOBAL)) {
                return NativeMethods.S_OK;
            }
            if (format.cfFormat == FileContentsFormat &&
                Supports(format, TYMED.TYMED_ISTREAM) &&
                files.Length > 0 &&
                (format.lindex == -1 || (format.lindex >= 0 && format.lindex < files.Length))) {
                return NativeMethods.S_OK;
            }
            return DV_E_FORMATETC;
        }

        /// <summary>
        /// Reports each format as its own canonical form, with the target-device pointer cleared in
        /// the copy.
        /// </summary>
        public int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut) {
            formatOut = formatIn;
            formatOut.ptd = IntPtr.Zero;
            return DATA_S_SAMEFORMATETC;
        }

        public void SetData(ref FORMATETC formatIn, ref STGMEDIUM medium, bool release) {
            throw new COMException("SetData 未实现", E_NOTIMPL);
        }

        /// <summary>
        /// Only the get direction is enumerated, and each format is listed with lindex -1.
        /// </summary>
        public IEnumFORMATETC EnumFormatEtc(DATADIR direction) {
            if (direction != DATADIR.DATADIR_GET) {
                throw new COMException("只支持读取格式", E_NOTIMPL);
            }
            return new FormatEnumerator(new[] {
                MakeFormat(FileDescriptorFormat, -1, TYMED.TYMED_HGLOBAL),
                MakeFormat(FileContentsFormat, -1, TYMED.TYMED_ISTREAM),
                MakeFormat(PreferredDropEffectFormat, -1, TYMED.TYMED_HGLOBAL)
            });
        }

        /// <summary>
        /// Change notifications are not supported; the connection is returned as zero.
        /// </summary>
        public int DAdvise(ref FORMATETC pFormatetc, ADVF advf, IAdviseSink adviseSink, out int connection) {
            connection = 0;
            return OLE_E_ADVISENOTSUPPORTED;
        }

        public void DUnadvise(int connection) {
            throw new COMException("DAdvise 未实现", OLE_E_ADVISENOTSUPPORTED);
        }

        public int EnumDAdvise(out IEnumSTATDATA enumAdvise) {
            enumAdvise = null;
            return OLE_E_ADVISENOTSUPPORTED;
        }

        /// <summary>
        /// Accepts only the content aspect and treats tymed as a bit mask, so a request that allows
        /// several media passes if it includes the one needed.
        /// </summary>
        private static bool Supports(FORMATETC format, TYMED medium) {
            return format.dwAspect == DVASPECT.DVASPECT_CONTENT &&
                (format.tymed & medium) != 0;
        }

        private static FORMATETC MakeFormat(short id, int index, TYMED medium) {
            return new FORMATETC {
                cfFormat = id,
                dwAspect = DVASPECT.DVASPECT_CONTENT,
                lindex = index,
                ptd = IntPtr.Zero,
                tymed = medium
            };
        }

        /// <summary>
        /// Builds the descriptor block: a 4-byte count followed by one FileDescriptor per file,
        /// marshalled into zeroed movable global memory. A FileDescriptor marshals to 592 bytes, so
        /// two files need 4 + 2 × 592 = 1188 bytes, and file 1 starts at offset 596. pUnkForRelease
        /// is null, so under OLE rules the receiver frees the handle.
        /// </summary>
        private STGMEDIUM CreateDescriptorMedium() {
            var descriptorSize = Marshal.SizeOf(typeof(FileDescriptor));
            var byteLength = 4 + descriptorSize * files.Length;
            IntPtr global = NativeMethods.GlobalAlloc(
                NativeMethods.GMEM_MOVEABLE | NativeMethods.GMEM_ZEROINIT,
                new UIntPtr((uint)byteLength));
            if (global == IntPtr.Zero) {
                throw new OutOfMemoryException();
            }
            IntPtr pointer = NativeMethods.GlobalLock(global);
            if (pointer == IntPtr.Zero) {
                throw new OutOfMemoryException();
            }
            try {
                Marshal.WriteInt32(pointer, files.Length);
                for (var index = 0; index < files.Length; index++) {
                    var file = files[index];
                    // ToFileTimeUtc yields 100-nanosecond ticks since 1601, which are split below
                    // into the low and high 32-bit halves of FILETIME. For example, modifiedAt 0
                    // gives 116444736000000000.
                    var ticks = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                        .AddMilliseconds(file.modifiedAt)
                        .ToFileTimeUtc();
                    var descriptor = new FileDescriptor {
                        flags = FD_ATTRIBUTES | FD_WRITESTIME | FD_FILESIZE | FD_PROGRESSUI,
                        attributes = FILE_ATTRIBUTE_NORMAL
                    };
                    descriptor.writeTime.dwLowDateTime = unchecked((int)(ticks & 0xFFFFFFFFL));
                    descriptor.writeTime.dwHighDateTime = unchecked((int)(ticks >> 32));
                    // The 64-bit size is split the same way: a 5368709120-byte file gives high 1
                    // and low 1073741824.
                    descriptor.fileSizeLow = unchecked((uint)(file.byteLength & 0xFFFFFFFFL));
                    descriptor.fileSizeHigh = unchecked((uint)(file.byteLength >> 32));
                    // The marshaller copies the name into the fixed 260-character buffer; SetOffer
                    // already limits names to 240 characters.
                    descriptor.fileName = file.name;
                    var itemPointer = new IntPtr(pointer.ToInt64() + 4 + descriptorSize * index);
                    // fDeleteOld is false because the memory was freshly zeroed and holds no
                    // earlier structure to free.
                    Marshal.StructureToPtr(descriptor, itemPointer, false);
                }
            } finally {
                // Unlocked on every path; the handle is returned, not the locked pointer.
                NativeMethods.GlobalUnlock(global);
            }
            var medium = new STGMEDIUM();
            medium.tymed = TYMED.TYMED_HGLOBAL;
            medium.unionmember = global;
            medium.pUnkForRelease = null;
            return medium;
        }

        /// <summary>
        /// Builds a 4-byte HGLOBAL holding one DWORD, here the drop effect.
        /// </summary>
        private static STGMEDIUM CreateUIntMedium(uint value) {
            IntPtr global = NativeMethods.GlobalAlloc(NativeMethods.GMEM_MOVEABLE | NativeMethods.GMEM_ZEROINIT, new UIntPtr(4));
            IntPtr pointer = NativeMethods.GlobalLock(global);
            if (pointer == IntPtr.Zero) {
                throw new OutOfMemoryException();
            }
            try {
                Marshal.WriteInt32(pointer, unchecked((int)value));
            } finally {
                NativeMethods.GlobalUnlock(global);
            }
            return new STGMEDIUM {
                tymed = TYMED.TYMED_HGLOBAL,
                unionmember = global,
                pUnkForRelease = null
            };
        }
    }

    /// <summary>
    /// IEnumFORMATETC over a fixed array with a cursor. Next returns S_OK only when it filled the
    /// full count and 1 (S_FALSE) when it ran short.
    /// </summary>
    internal sealed class FormatEnumerator : IEnumFORMATETC {
        private readonly FORMATETC[] formats;
        private int index;

        public FormatEnumerator(FORMATETC[] formats) {
            this.formats = formats;
        }

        /// <summary>
        /// With three formats, Next(2) fills two and returns S_OK. A second Next(2) fills one,
        /// stores 1 in fetched and returns 1.
        /// </summary>
        public int Next(int count, FORMATETC[] output, int[] fetched) {
            var written = 0;
            while (written < count && index < formats.Length) {
                output[written++] = formats[index++];
            }
            if (fetched != null && fetched.Length > 0) {
                fetched[0] = written;
            }
            return written == count ? NativeMethods.S_OK : 1;
        }

        /// <summary>
        /// Clamps the cursor at the end and returns 1 whenever the cursor sits at the end
        /// afterwards.
        /// </summary>
        public int Skip(int count) {
            index = Math.Min(formats.Length, index + count);
            return index >= formats.Length ? 1 : NativeMethods.S_OK;
        }

        public int Reset() {
            index = 0;
            return NativeMethods.S_OK;
        }

        /// <summary>
        /// The clone shares the format array and continues from the same position.
        /// </summary>
        public void Clone(out IEnumFORMATETC clone) {
            clone = new FormatEnumerator(formats) { index = this.index };
        }
    }

    /// <summary>
    /// Managed mirror of the shell's FILEDESCRIPTORW, with sequential Unicode layout and an inline
    /// 260-character name, 592 bytes when marshalled. Field order and sizes must match the native
    /// struct. Only flags, attributes, writeTime, size and name are filled, and the rest stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct FileDescriptor {
        public uint flags;
        public Guid clsid;
        public int sizeX;
        public int sizeY;
        public int pointX;
        public int pointY;
        public uint attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME creationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME lastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME writeTime;
        public uint fileSizeHigh;
        public uint fileSizeLow;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string fileName;
    }

    /// <summary>
    /// Read-only IStream for one file of an offer that defers all work until the first Read: only
    /// then does it block in GetPath for a local path and open the file. The position lives in this
    /// object and is applied to the FileStream before each read, so Seek never touches the file.
    /// Stat reports the offer's declared size, not the size on disk.
    /// </summary>
    internal sealed class LazyFileContentStream : IStream {
        private const int E_NOTIMPL = unchecked((int)0x80004001);
        private const int STGTY_STREAM = 2;
        private const int STREAM_SEEK_SET = 0;
        private const int STREAM_SEEK_CUR = 1;

        private readonly MaterializeBroker broker;
        private readonly string offerId;
        private readonly int expectedCount;
        private readonly int fileIndex;
        private readonly long byteLength;
        private FileStream stream;
        private long position;

        public LazyFileContentStream(
            MaterializeBroker broker,
            string offerId,
            int expectedCount,
            int fileIndex,
            long byteLength
        ) {
            this.broker = broker;
            this.offerId = offerId;
            this.expectedCount = expectedCount;
            this.fileIndex = fileIndex;
            this.byteLength = byteLength;
        }

        /// <summary>
        /// The first call may block until the broker's deadline, and it throws a COMException if
        /// materialization fails. The file is opened sharing read, write and delete, so other
        /// handles on it are not refused. A read at or past the end returns 0 bytes.
        /// </summary>
        public void Read(byte[] buffer, int count, IntPtr bytesRead) {
            if (stream == null) {
                var path = broker.GetPath(offerId, fileIndex, expectedCount);
                stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            }
            stream.Position = position;
            var read = stream.Read(buffer, 0, count);
            position += read;
            if (bytesRead != IntPtr.Zero) {
                Marshal.WriteInt32(bytesRead, read);
            }
        }

        /// <summary>
        /// Origins other than SET and CUR are treated as END, measured from the declared
        /// byteLength, so Seek(-10, END) on a 100-byte file sets position 90. The new position is
        /// written through newPosition when the caller supplies one.
        /// </summary>
        public void Seek(long offset, int origin, IntPtr newPosition) {
            if (origin == STREAM_SEEK_SET) {
                position = offset;
            } else if (origin == STREAM_SEEK_CUR) {
                position += offset;
            } else {
                position = byteLength + offset;
            }
            if (newPosition != IntPtr.Zero) {
                Marshal.WriteInt64(newPosition, position);
            }
        }

        /// <summary>
        /// Only type and cbSize are filled; flags are ignored.
        /// </summary>
        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG statistics, int flags) {
            statistics = new System.Runtime.InteropServices.ComTypes.STATSTG { type = STGTY_STREAM, cbSize = byteLength };
        }

        /// <summary>
        /// Writing, resizing, copying, transactions, locking and cloning all throw E_NOTIMPL,
        /// leaving the stream read-only.
        /// </summary>
        public void Write(byte[] buffer, int count, IntPtr bytesWritten) {
            throw new COMException("Write 未实现", E_NOTIMPL);
        }

        public void SetSize(long size) {
            throw new COMException("SetSize 未实现", E_NOTIMPL);
        }

        public void CopyTo(IStream target, long count, IntPtr bytesRead, IntPtr bytesWritten) {
            throw new COMException("CopyTo 未实现", E_NOTIMPL);
        }

        public void Commit(int flags) {
            throw new COMException("Commit 未实现", E_NOTIMPL);
        }

        public void Revert() {
            throw new COMException("Revert 未实现", E_NOTIMPL);
        }

        public void LockRegion(long offset, long count, int lockType) {
            throw new COMException("LockRegion 未实现", E_NOTIMPL);
        }

        public void UnlockRegion(long offset, long count, int lockType) {
            throw new COMException("UnlockRegion 未实现", E_NOTIMPL);
        }

        public void Clone(out IStream clone) {
            throw new COMException("Clone 未实现", E_NOTIMPL);
        }
    }
}
