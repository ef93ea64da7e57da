/*
 * Tests MaterializeBroker in-process by capturing Console.Out, where the tests expect its
 * materialize requests to appear, and answering those requests by requestId. GetPath blocks until
 * the request is resolved, so it runs on a pool task while the test thread waits for the request
 * line. Dispose restores the console and deletes the temp file.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Xunit;

namespace Lanronia.ClipboardBridge.Tests {
    public class MaterializeBrokerTests : IDisposable {
        private readonly TextWriter previousOutput = Console.Out;
        private readonly StringWriter written = new StringWriter();
        private readonly TextWriter output;
        private readonly MaterializeBroker broker = new MaterializeBroker();
        private readonly string file = Path.GetTempFileName();

        public MaterializeBrokerTests() {
            // The broker writes from the GetPath task while the test thread reads. RequestIds
            // locks the same writer to keep those reads from interleaving with the writes.
            output = TextWriter.Synchronized(written);
            Console.SetOut(output);
        }

        public void Dispose() {
            Console.SetOut(previousOutput);
            File.Delete(file);
        }

        private string[] RequestIds() {
            lock (output) {
                // Re-parses all captured output on each call, so WaitForRequest picks the nth
                // request by count rather than with a cursor.
                return written.ToString().Split('\n')
                    .Where(line => line.Contains("\"type\":\"materialize\""))
                    .Select(line => (string)BridgeProcess.Parse(line)["requestId"])
                    .ToArray();
            }
        }

        /// <summary>
        /// count is 1-based. If fewer requests exist after the 30-second wait, the indexer throws
        /// and fails the test.
        /// </summary>
        private string WaitForRequest(int count) {
            BridgeProcess.Eventually(() => RequestIds().Length >= count);
            return RequestIds()[count - 1];
        }

        private Task<string> GetPathAsync() {
            return Task.Run(() => broker.GetPath("o1", 0, 1));
        }

        [Fact]
        public async Task GetPathFailsForMissingFileAndIndexOutsideOffer() {
            // An index outside a one-file offer fails at once without writing a request, which is
            // why the next request is counted as the first.
            var outside = Assert.Throws<COMException>(() => broker.GetPath("o1", 1, 1));
            Assert.Equal("文件索引无效", outside.Message);

            var pending = GetPathAsync();
            var requestId = WaitForRequest(1);
            broker.ResolveFile(new BridgeCommand { requestId = requestId, fileIndex = 0, path = file + ".missing" });
            var missing = await Assert.ThrowsAsync<COMException>(() => pending);
            Assert.Equal("物化文件不存在: " + file + ".missing", missing.Message);

            pending = GetPathAsync();
            var paths = new[] { file + ".missing" };
            // The missing path makes Resolve throw to its own caller and also fails the waiting
            // GetPath.
            Assert.Throws<COMException>(() => broker.Resolve(new BridgeCommand { requestId = WaitForRequest(2), paths = paths }));
            missing = await Assert.ThrowsAsync<COMException>(() => pending);
            Assert.Equal("物化文件不存在: " + file + ".missing", missing.Message);
            Assert.False(broker.IsInflight("o1"));
        }

        [Fact]
        public async Task MaterializedOfferIsReusedUntilReplaced() {
            var pending = GetPathAsync();
            broker.Resolve(new BridgeCommand { requestId = WaitForRequest(1), paths = new[] { file } });
            Assert.Equal(file, await pending);
            // The path is reused with no new request.
            Assert.Equal(file, broker.GetPath("o1", 0, 1));
            Assert.Single(RequestIds());

            // After ReplaceOffer, the next GetPath has to request the paths again.
            broker.ReplaceOffer("o1");
            pending = GetPathAsync();
            broker.Resolve(new BridgeCommand { requestId = WaitForRequest(2), paths = new[] { file } });
            Assert.Equal(file, await pending);
        }

        [Fact]
        public async Task InvalidateFailsWaitingPaste() {
            var pending = GetPathAsync();
            WaitForRequest(1);
            broker.Invalidate("o1");
            var error = await Assert.ThrowsAsync<COMException>(() => pending);
            Assert.Equal("系统剪贴板已被新的本地内容替换", error.Message);
        }
    }
}
