/*
 * Runs the bridge as a child process with its own temp folder and stub clipboard file, and gives
 * tests a line-by-line view of it. Stdout lines go into a blocking queue from the async reader,
 * while stderr collects under a lock for use in failure messages. Tests read with ReadLine or
 * Next, write with Send, and must Dispose the object to kill the child and delete the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace Lanronia.ClipboardBridge.Tests {
    // Starts the built ClipboardBridge.exe under Mono as the parent app does: pipes, one JSON object a line.
    internal sealed class BridgeProcess : IDisposable {
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
        /// <summary>
        /// Filled by the OutputDataReceived handler on a pool thread. ReadLine takes lines out of
        /// it, so each line is consumed at most once.
        /// </summary>
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        private readonly StringBuilder errors = new StringBuilder();
        private readonly StreamWriter input;
        public readonly Process Process;
        public readonly string Folder;
        public readonly string ClipboardFile;
        public readonly string PasteFolder;

        /// <summary>
        /// When paste is true, CLIPBOARD_STUB_PASTE_DIR is set, so the stub clipboard in the child
        /// writes every offered file into PasteFolder.
        /// </summary>
        public BridgeProcess(bool paste = false) {
            Folder = Path.Combine(Path.GetTempPath(), "bridge-test-" + Guid.NewGuid().ToString("N"));
            ClipboardFile = Path.Combine(Folder, "clipboard");
            PasteFolder = Path.Combine(Folder, "paste");
            Directory.CreateDirectory(PasteFolder);
            // Uses UTF-8 without a byte-order mark, so no BOM comes before the first JSON line
            // sent to stdin.
            var utf8 = new UTF8Encoding(false);
            var info = new ProcessStartInfo("mono", "\"" + typeof(BridgeForm).Assembly.Location + "\"") {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = utf8,
                StandardErrorEncoding = utf8
            };
            info.EnvironmentVariables["CLIPBOARD_STUB_FILE"] = ClipboardFile;
            if (paste) {
                info.EnvironmentVariables["CLIPBOARD_STUB_PASTE_DIR"] = PasteFolder;
            }
            Process = Process.Start(info);
            // Null Data marks the end of the stream and is skipped, so the queue only ever holds
            // real lines.
            Process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
            Process.ErrorDataReceived += (sender, e) => { lock (errors) errors.AppendLine(e.Data); };
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
            input = new StreamWriter(Process.StandardInput.BaseStream, utf8) { AutoFlush = true };
        }

        public string Errors {
            get { lock (errors) return errors.ToString(); }
        }

        public string ReadLine(int timeoutMs = 30000) {
            string line;
            return lines.TryTake(out line, timeoutMs) ? line : null;
        }

        public static Dictionary<string, object> Parse(string line) {
            return Serializer.Deserialize<Dictionary<string, object>>(line);
        }

        /// <summary>
        /// Discards lines of other types, such as a ready line that comes before offered. The test
        /// fails if no line arrives within the 30-second ReadLine timeout.
        /// </summary>
        public Dictionary<string, object> Next(string type) {
            while (true) {
                var line = ReadLine();
                Assert.True(line != null, "the bridge wrote no " + type + " line");
                var message = Parse(line);
                if ((string)message["type"] == type) {
                    return message;
                }
            }
        }

        public void Send(object value) {
            SendLine(Serializer.Serialize(value));
        }

        public void SendLine(string line) {
            input.WriteLine(line);
        }

        public void CloseInput() {
            input.Close();
        }

        /// <summary>
        /// Polls every 100 ms for up to 30 seconds and returns silently either way, so callers must
        /// assert the condition afterwards.
        /// </summary>
        public static void Eventually(Func<bool> condition) {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!condition() && DateTime.UtcNow < deadline) {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Kills the child before waiting, so a bridge that never exits cannot hang the test. Then
        /// it deletes the folder together with the clipboard file and any pasted files.
        /// </summary>
        public void Dispose() {
            if (!Process.HasExited) {
                Process.Kill();
            }
            Process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
