using System;
using System.Runtime.InteropServices;
using System.Text;
using DLLTest;

namespace Example
{
    public class Program
    {
        private static IntPtr Native(string str)
        {
            // The appended "\0" makes the copy NUL-terminated, and GetBytes counts bytes, so "ž"
            // gives a 3-byte block: two for the letter and one for the terminator.
            var bytes = Encoding.UTF8.GetBytes(str + "\0");
            var ptr = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, ptr, bytes.Length);
            return ptr;
        }

        private static string Read(IntPtr ptr, int len)
        {
            var bytes = new byte[len];
            // len is a byte count, not a character count, so multi-byte UTF-8 text is decoded
            // whole.
            Marshal.Copy(ptr, bytes, 0, len);
            return Encoding.UTF8.GetString(bytes);
        }

        public static int Main(string[] args)
        {
            var init = Bridge.DBA_init();
            Console.WriteLine("DBA_init: " + init);
            // If DBA_init fails, the run stops here with exit code 1.
            if (init != Bridge.DBA_ERROR_NONE) return 1;
            // Needs two arguments, the name and then the file path; with fewer, indexing args
            // throws.
            var name = Native(args[0]);
            var buffer = Marshal.AllocHGlobal(256);
            Console.WriteLine("DBA_load: " + Bridge.DBA_load(name, Native(args[1])));
            Console.WriteLine("DBA_isThere: " + Bridge.DBA_isThere(name, out var isThere) + ", is there: " + isThere);
            for (int type = 0; type <= 5; ++type) {
                Console.WriteLine("DBA_getItemCount(" + type + "): " + Bridge.DBA_getItemCount(type, out var count) + ", count: " + count);
                for (int index = 0; index < count; ++index) {
                    var result = Bridge.DBA_getItemName(type, index, buffer, out var len);
                    Console.WriteLine("DBA_getItemName(" + type + ", " + index + "): " + result + ", name: " + Read(buffer, len));
                }
            }
            var mode = Bridge.DBA_getMode(0, buffer, out var modeLen);
            Console.WriteLine("DBA_getMode(0): " + mode + ", mode: " + Read(buffer, modeLen));
            Console.WriteLine("DBA_finish(0): " + Bridge.DBA_finish(0));
            Console.WriteLine("DBA_close: " + Bridge.DBA_close());
            return 0;
        }
    }
}
