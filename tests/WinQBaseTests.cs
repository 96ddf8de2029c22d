/*
 * Drives the bridge calls against a live WinQBase process. xUnit builds a new instance for each
 * test, so every test starts its own process with three mode lines, gets a fresh temporary folder
 * and opens a new DBA_init connection. Dispose undoes all three. Items come from files the test
 * writes itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using DLLTest;
using Xunit;

namespace Tests
{
    public class WinQBaseTests : IDisposable
    {
        private readonly Process winQBase;
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// A 256-byte unmanaged block, reused as the output buffer for names and modes.
        /// </summary>
        private readonly IntPtr buffer = BridgeTests.Native("");

        public WinQBaseTests()
        {
            // The space-separated arguments become three mode lines, "first", "second" and "a"
            // followed by 150 ž, indexed 0 to 2.
            winQBase = BridgeTests.Start("WinQBase.exe", "first second a" + new string('ž', 150));
            Directory.CreateDirectory(folder);
            Assert.Equal(Bridge.DBA_ERROR_NONE, Bridge.DBA_init());
        }

        public void Dispose()
        {
            // Close is tried first, but the process is killed and the folder removed even if it
            // throws.
            try {
                Bridge.DBA_close();
            } finally {
                winQBase.Kill();
                winQBase.WaitForExit();
                Directory.Delete(folder, true);
            }
        }

        private int Load(string name, string file, string text)
        {
            var path = Path.Combine(folder, file);
            File.WriteAllText(path, text);
            return Bridge.DBA_load(BridgeTests.Native(name), BridgeTests.Native(path));
        }

        private int IsThere(string name)
        {
            // The call itself must succeed, and only the flag is returned: 1 for present, 0 for
            // absent.
            Assert.Equal(Bridge.DBA_ERROR_NONE, Bridge.DBA_isThere(BridgeTests.Native(name), out var isThere));
            return isThere;
        }

        [Fact]
        public void LoadThenIsThere()
        {
            Assert.Equal(0, IsThere("report"));
            Assert.Equal(Bridge.DBA_ERROR_NONE, Load("report", "report.txt", "text"));
            Assert.Equal(1, IsThere("report"));
            // A missing file gives FILE_NOT_FOUND and registers nothing under the name.
            Assert.Equal(Bridge.DBA_ERROR_FILE_NOT_FOUND, Bridge.DBA_load(BridgeTests.Native("gone"), BridgeTests.Native(Path.Combine(folder, "gone.txt"))));
            Assert.Equal(0, IsThere("gone"));
        }

        [Fact]
        public void ListsItemsByTypeCountAndName()
        {
            Load("first", "a.txt", "a");
            Load("table", "b.csv", "b");
            Load("second", "c.txt", "c");
            // Both .txt files are type 0, and .csv is type 1.
            Assert.Equal(Bridge.DBA_ERROR_NONE, Bridge.DBA_getItemCount(0, out var texts));
            Assert.Equal(2, texts);
            Bridge.DBA_getItemCount(1, out var tables);
            Assert.Equal(1, tables);
            // Index 1 within type 0 follows load order (first, then second), and len is 6, the
            // byte count of "second".
            Assert.Equal(Bridge.DBA_ERROR_NONE, Bridge.DBA_getItemName(0, 1, buffer, out var len));
            Assert.Equal("second", Bridge.PtrToString(buffer));
            Assert.Equal(6, len);
            Bridge.DBA_getItemName(1, 0, buffer, out len);
            Assert.Equal("table", Bridge.PtrToString(buffer));
            // Type 6 is one past the six types, and index 2 is one past the two type-0 items.
            Assert.Equal(Bridge.DBA_ERROR_INVALID_FILE_TYPE, Bridge.DBA_getItemCount(6, out var none));
            Assert.Equal(Bridge.DBA_ERROR_INVALID_FILE_INDEX, Bridge.DBA_getItemName(0, 2, buffer, out len));
        }

        [Fact]
        public void SaveWritesTheLoadedText()
        {
            Load("data", "data.json", "{\"a\": 1}");
            var copy = Path.Combine(folder, "copy.json");
            Assert.Equal(Bridge.DBA_ERROR_NONE, Bridge.DBA_save(BridgeTests.Native("data"), BridgeTests.Native(copy)));
            Assert.Equal("{\"a\": 1}", File.ReadAllText(copy));
            // Saving into a folder that does not exist gives FILE_NOT_FOUND and leaves the item
            // loaded.
            Assert.Equal(Bridge.DBA_ERROR_FILE_NOT_FOUND, Bridge.DBA_save(BridgeTests.Native("data"), BridgeTests.Native(Path.Combine(folder, "missing", "copy.json"))));
            Assert.Equal(1, IsThere("data"));
        }

        [Fact]
        public void RenameMovesTheName()
        {
            Load("old", "old.xml", "<a/>");
            Assert.Equal(Bridge.DBA_ERROR_NONE, Bridge.DBA_rename(BridgeTests.Native("old"), BridgeTests.Native("new")));
            Assert.Equal(0, IsThere("old"));
            Assert.Equal(1, IsThere("new"));
        }

        [Fact]
        public void DeleteThenDeleteAgainFails()
        {
            Load("temp", "temp.ini", "a=1");
            Assert.Equal(Bridge.DBA_ERROR_NONE, Bridge.DBA_delete(BridgeTests.Native("temp")));
            Assert.Equal(0, IsThere("temp"));
            Assert.Equal(Bridge.DBA_ERROR_FILE_NOT_FOUND, Bridge.DBA_delete(BridgeTests.Native("temp")));
        }

        [Fact]
        public void GetModeOfALine()
        {
            Assert.Equal(Bridge.DBA_ERROR_NONE, Bridge.DBA_getMode(1, buffer, out var len));
            Assert.Equal("second", Bridge.PtrToString(buffer));
            var wide = Marshal.AllocHGlobal(512);
            Assert.Equal(Bridge.DBA_ERROR_NONE, Bridge.DBA_getMode(2, wide, out len));
            Assert.Equal(253, len);
            Assert.Equal("a" + new string('ž', 126), Bridge.PtrToString(wide));
            // Only three mode lines exist, so index 3 is out of range.
            Assert.Equal(Bridge.DBA_ERROR_INVALID_LINE_INDEX, Bridge.DBA_getMode(3, buffer, out len));
        }

        [Fact]
        public void Finish()
        {
            Assert.Equal(Bridge.DBA_ERROR_NONE, Bridge.DBA_finish(3));
        }

        [Fact]
        public void MessageGetsTheRawAnswer()
        {
            Bridge.DBA_message(BridgeTests.Native("getMode;0"), buffer, out var len);
            Assert.Equal("first", Bridge.PtrToString(buffer));
            Assert.Equal(5, len);
        }

        [Fact]
        public void CloseLetsWinQBaseTakeTheNextConnection()
        {
            Load("kept", "kept.dat", "1");
            Assert.Equal(Bridge.DBA_ERROR_NONE, Bridge.DBA_close());
            // After close, calls fail until the next init, which the same WinQBase accepts with
            // its loaded items intact.
            Assert.Equal(Bridge.DBA_ERROR_NOT_INITIALIZED, Bridge.DBA_getItemCount(0, out var count));
            Assert.Equal(Bridge.DBA_ERROR_NONE, Bridge.DBA_init());
            Assert.Equal(1, IsThere("kept"));
        }
    }
}
