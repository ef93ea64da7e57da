/*
 * Drives a real bridge process over its JSON-line protocol. The tests cover startup and shutdown,
 * malformed input, offer validation, clear, release when the stub clipboard file changes
 * underneath the bridge, and pastes through the stub's paste folder. Each test owns its own
 * BridgeProcess, so clipboard files and folders are never shared. Paste tests answer the
 * materialize request, then check the contents and last-write times of the files written into the
 * paste folder.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Lanronia.ClipboardBridge.Tests {
    public class BridgeTests {
        /// <summary>
        /// Epoch is in UTC. modifiedAt is a count of milliseconds from it, and PasteTwoFiles adds
        /// that count to get the expected last-write time.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Builds an offer message in which every file claims 11 bytes and the same timestamp.
        /// Passing no names gives an empty files array.
        /// </summary>
        private static object Offer(string offerId, params string[] names) {
            return new {
                type = "offer",
                offerId,
                files = names.Select(name => new { name, byteLength = 11, modifiedAt = 1700000000000 }).ToArray()
            };
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StartsReadyAndStopsOnShutdownOrEndOfInput(bool closeInput) {
            using (var bridge = new BridgeProcess()) {
                // ready must be the very first stdout line, serialized exactly like this.
                Assert.Equal("{\"type\":\"ready\"}", bridge.ReadLine());
                if (closeInput) {
                    bridge.CloseInput();
                } else {
                    bridge.Send(new { type = "shutdown" });
                }
                // Either a shutdown message or end of input on stdin must end the process within
                // 20 seconds.
                Assert.True(bridge.Process.WaitForExit(20000));
            }
        }

        [Fact]
        public void LineThatIsNotJsonAnswersErrorAndBridgeGoesOn() {
            using (var bridge = new BridgeProcess()) {
                bridge.Next("ready");
                bridge.SendLine("not json");
                // The error must be the very next line after the bad input.
                var error = BridgeProcess.Parse(bridge.ReadLine());
                Assert.Equal("error", error["type"]);
                Assert.False(String.IsNullOrEmpty((string)error["message"]));
                bridge.Send(Offer("o1", "a.txt"));
                Assert.Equal("o1", bridge.Next("offered")["offerId"]);
            }
        }

        [Fact]
        public void OfferPutsFilesOnClipboardAndRejectsBadOffers() {
            using (var bridge = new BridgeProcess()) {
                bridge.Send(Offer("o1", "a.txt", "b.txt"));
                Assert.Equal("o1", bridge.Next("offered")["offerId"]);
                // A non-empty token in the stub clipboard file shows that a data object was set.
                Assert.NotEmpty(File.ReadAllText(bridge.ClipboardFile));

                // An offer with no files is rejected, and the error echoes the offer's id.
                bridge.Send(Offer("o2"));
                var error = bridge.Next("error");
                Assert.Equal("o2", error["offerId"]);
                Assert.Equal("文件提议无效", error["message"]);

                bridge.Send(Offer("o3", ""));
                Assert.Equal("文件提议条目无效", bridge.Next("error")["message"]);
            }
        }

        [Fact]
        public void ClearTakesOnlyItsOwnOfferOffClipboard() {
            using (var bridge = new BridgeProcess()) {
                bridge.Send(Offer("o1", "a.txt"));
                bridge.Next("offered");
                var token = File.ReadAllText(bridge.ClipboardFile);
                bridge.Send(new { type = "clear", offerId = "other" });
                // The clear for another offer should change nothing. The error for this bad offer
                // acts as a marker that the clear was handled before the file is compared.
                bridge.Send(Offer("after-clear"));
                bridge.Next("error");
                Assert.Equal(token, File.ReadAllText(bridge.ClipboardFile));

                bridge.Send(new { type = "clear", offerId = "o1" });
                // The stub writes an empty string when the clipboard is set to null, so an empty
                // file shows that the offer was taken off.
                BridgeProcess.Eventually(() => File.ReadAllText(bridge.ClipboardFile) == "");
                Assert.Equal("", File.ReadAllText(bridge.ClipboardFile));
            }
        }

        [Fact]
        public void AnotherProgramCopyingReleasesOffer() {
            using (var bridge = new BridgeProcess()) {
                bridge.Send(Offer("o1", "a.txt"));
                bridge.Next("offered");
                // Overwriting the token makes OleIsCurrentClipboard report S_FALSE, which the
                // bridge is expected to report as released.
                File.WriteAllText(bridge.ClipboardFile, "copied by another program");
                Assert.Equal("o1", bridge.Next("released")["offerId"]);
            }
        }

        /// <summary>
        /// answer receives the bridge, the materialize requestId and the source paths, and must
        /// send the materialization. The second name and content check non-ASCII text end to end.
        /// </summary>
        private static void PasteTwoFiles(Action<BridgeProcess, string, string[]> answer) {
            using (var bridge = new BridgeProcess(true)) {
                var names = new[] { "a.txt", "第二个文件.txt" };
                var contents = new[] { "hello world", "剪贴板里的内容" };
                var times = new[] { 1700000000000L, 1600000000000L };
                var paths = new string[names.Length];
                var files = new object[names.Length];
                for (var index = 0; index < names.Length; index++) {
                    paths[index] = Path.Combine(bridge.Folder, "source" + index);
                    File.WriteAllText(paths[index], contents[index]);
                    files[index] = new { name = names[index], byteLength = new FileInfo(paths[index]).Length, modifiedAt = times[index] };
                }
                bridge.Send(new { type = "offer", offerId = "o1", files });
                var request = bridge.Next("materialize");
                Assert.Equal("o1", request["offerId"]);
                answer(bridge, (string)request["requestId"], paths);

                for (var index = 0; index < names.Length; index++) {
                    var pasted = Path.Combine(bridge.PasteFolder, names[index]);
                    var writeTime = Epoch.AddMilliseconds(times[index]);
                    // Waits for the timestamp as well as the file, because the stub writes the
                    // bytes first and sets the last-write time afterwards, so checking existence
                    // alone could race.
                    BridgeProcess.Eventually(() => File.Exists(pasted) && File.GetLastWriteTimeUtc(pasted) == writeTime);
                    Assert.True(File.Exists(pasted), "not pasted: " + names[index] + bridge.Errors);
                    Assert.Equal(contents[index], File.ReadAllText(pasted));
                    Assert.Equal(writeTime, File.GetLastWriteTimeUtc(pasted));
                }
            }
        }

        [Fact]
        public void PasteReadsFilesMaterializedOneByOne() {
            PasteTwoFiles((bridge, requestId, paths) => {
                for (var index = 0; index < paths.Length; index++) {
                    bridge.Send(new { type = "materialized-file", requestId, fileIndex = index, path = paths[index] });
                }
            });
        }

        [Fact]
        public void PasteReadsFilesMaterializedAllAtOnce() {
            PasteTwoFiles((bridge, requestId, paths) =>
                bridge.Send(new { type = "materialized", requestId, paths }));
        }

        [Fact]
        public void PasteFailsWithParentsError() {
            using (var bridge = new BridgeProcess(true)) {
                bridge.Send(Offer("o1", "a.txt"));
                // ReadLine with a 100 ms timeout doubles as the polling step, and the request is
                // answered as soon as it appears.
                BridgeProcess.Eventually(() => {
                    var line = bridge.ReadLine(100);
                    if (line != null && line.Contains("\"type\":\"materialize\"")) {
                        var requestId = BridgeProcess.Parse(line)["requestId"];
                        // The parent refuses rather than sending paths, so the stub's paste should
                        // fail and log this message on stderr.
                        bridge.Send(new { type = "materialized", requestId, error = "父程序拒绝物化" });
                    }
                    return bridge.Errors.Contains("paste failed");
                });
                Assert.Contains("paste failed: 父程序拒绝物化", bridge.Errors);
                Assert.Empty(Directory.GetFiles(bridge.PasteFolder));
            }
        }
    }
}
