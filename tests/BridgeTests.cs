/*
 * Holds the helpers the other test classes use, plus bridge tests that need no outside process.
 * Native fills a 256-byte unmanaged block through the bridge's own string writer, Start runs a
 * helper executable under mono, and Output captures what a call prints. Tests run one at a time
 * because they set Bridge's static reader and writer and share outside processes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using DLLTest;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class BridgeTests
    {
        public static IntPtr Native(string str)
        {
            // Every string gets 256 bytes, and Native("") is reused elsewhere as an output buffer
            // of that size.
            var ptr = Marshal.AllocHGlobal(256);
            Bridge.StringToIntPtr(ptr, out var len, str);
            return ptr;
        }

        public static Process Start(string exe, string arguments)
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);
            var process = Process.Start(new ProcessStartInfo("mono", path + " " + arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the child prints its first line, so a server that announces itself
            // before serving is ready when Start returns.
            process.StandardOutput.ReadLine();
            return process;
        }

        public static string Output(Action action)
        {
            var original = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try {
                action();
            } finally {
                Console.SetOut(original);
            }
            return output.ToString();
        }

        [Fact]
        public void TestUTF8OutWritesTheStringWithItsByteLength()
        {
            var buffer = Native("");
            Bridge.testUTF8out(buffer, out var len);
            // "žščřcjďťň" is 16 UTF-8 bytes (seven two-byte letters plus c and j), so len counts
            // bytes without the terminator, which sits at offset 16.
            Assert.Equal(16, len);
            Assert.Equal(0, Marshal.ReadByte(buffer, 16));
            Assert.Equal("žščřcjďťň", Bridge.PtrToString(buffer));
        }

        [Fact]
        public void TestUTF8InReadsANativeString()
        {
            Assert.Contains("žščřcjďťň", Output(() => Bridge.testUTF8in(Native("žščřcjďťň"))));
        }

        [Fact]
        public void WithoutWinQBaseInitTimesOutAndCallsAnswerNotInitialized()
        {
            // Clearing the static connection makes DBA_init try afresh; with no WinQBase listening
            // it is expected to give up within 4.5 to 15 seconds.
            Bridge.reader = null;
            Bridge.writer = null;
            var watch = Stopwatch.StartNew();
            Assert.Equal(Bridge.DBA_ERROR_NOT_INITIALIZED, Bridge.DBA_init());
            Assert.InRange(watch.ElapsedMilliseconds, 4500, 15000);
            Assert.Equal(Bridge.DBA_ERROR_NOT_INITIALIZED, Bridge.DBA_getItemCount(0, out var count));
            Assert.Equal(Bridge.DBA_ERROR_NOT_INITIALIZED, Bridge.DBA_close());
        }
    }
}
