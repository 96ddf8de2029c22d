/*
 * Forwards requests over a named pipe to a local process called WinQBaseCaliber, and turns its
 * one-line replies into integer status codes or strings written into the caller's byte buffers.
 * DBA_init opens the pipe and creates the shared reader and writer. Until then every other pipe
 * call returns DBA_ERROR_NOT_INITIALIZED, except DBA_message, which simply returns. DBA_close
 * sends exit and clears both again. Each request is one line of semicolon-separated fields with
 * the command first: it is written and flushed, then exactly one reply line is read, so callers
 * must wait for each reply before the next call. License checking does not use the pipe: it posts
 * a key and a hardware identity as JSON to an HTTP server and reads back a user count and days
 * until expiry.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.IO.Pipes;
using System.Text;
using Newtonsoft.Json;

namespace DLLTest
{
    public class Bridge
    {

        /// <summary>
        /// Status codes returned by the DBA_ functions; zero means success and every failure value
        /// is negative.
        /// </summary>
        public static int DBA_ERROR_NONE = 0;
        public static int DBA_ERROR_NOT_INITIALIZED = -1;
        public static int DBA_ERROR_NOT_FOUND = -2;
        public static int DBA_ERROR_CREATE_FILE = -3;
        public static int DBA_ERROR_INVALID_FILE_TYPE = -4;
        public static int DBA_ERROR_INVALID_FILE_INDEX = -5;
        public static int DBA_ERROR_FILE_NOT_FOUND = -6;
        public static int DBA_ERROR_INVALID_LINE_INDEX = -7;
        public static int DBA_ERROR_IGNORED = -8;
        public static int DBA_ERROR_OVERLOAD = -9;
        public static int DBA_ERROR_LICENSE_NOT_VERIFIED = -10;

        /// <summary>
        /// Shape of a successful license reply; both fields arrive as JSON strings and LicenseCheck
        /// converts them to integers.
        /// </summary>
        private class LicenseResponseOk
        {
            public string users { get; set; }
            public string exp_days { get; set; }
        }

        /// <summary>
        /// Shape of the body the license server sends with a failed HTTP status; it is used only to
        /// log status and message.
        /// </summary>
        private class LicenseResponseErr
        {
            public string status { get; set; }
            public string message { get; set; }
        }

        /// <summary>
        /// Shared connection state set by DBA_init. Every pipe call tests reader and writer for
        /// null to decide whether the connection is open. DBA_close clears those two but leaves
        /// client assigned.
        /// </summary>
        public static StreamReader reader;
        public static StreamWriter writer;
        public static NamedPipeClientStream client;

        /// <summary>
        /// Relative to the process working directory; DBA_load, DBA_isThere and PtrToString append
        /// trace lines here on every call, and nothing here truncates the file.
        /// </summary>
        private const string LOG_PATH = "./dbalog.txt";

        /// <summary>
        /// Sends the caller's string as one line and copies the reply line into response, setting
        /// len to its byte count. When not initialized, len stays 0 and response is untouched,
        /// since this method has no status code to report.
        /// </summary>
        public static void DBA_message(IntPtr message, IntPtr response, out int len)
        {
            len = 0;
            if (reader == null || writer == null) {
                Console.WriteLine("You have to call init() first.");
                return;
            }

            var messageStr = PtrToString(message);
            Console.WriteLine("Sending: " + messageStr);

            // StreamWriter buffers its output, so without Flush the server would not see the line
            // and the ReadLine below would keep waiting.
            writer.WriteLine(messageStr);
            writer.Flush();

            var responseStr = reader.ReadLine();
            StringToIntPtr(response, out len, responseStr);
        }

        public static int DBA_init()
        {            
            // Targets a pipe with this name on the local machine; the server must have created it
            // under the same name.
            client = new NamedPipeClientStream("WinQBaseCaliber");
            Console.WriteLine("Connecting to the WinQBase...");
            try {
                // Waits up to 5000 ms. On timeout reader and writer stay null, so later calls keep
                // reporting DBA_ERROR_NOT_INITIALIZED.
                client.Connect(5000);
            } catch (TimeoutException) {
                Console.WriteLine("Connection timed out. Check whether the WinQBase is running and try again");
                return DBA_ERROR_NOT_INITIALIZED;
            }
            // Both streams wrap the same duplex pipe: requests go out through the writer and
            // replies come back through the reader.
            reader = new StreamReader(client);
            writer = new StreamWriter(client);
            return DBA_ERROR_NONE;
        }

        public static int DBA_close()
        {
            if (reader == null || writer == null) {
                Console.WriteLine("You have to call init() first.");
                return DBA_ERROR_NOT_INITIALIZED;
            }
            Console.WriteLine("Closing connection to WinQBase...");
            // Tells the server the session is ending before the pipe closes; no reply is read for
            // it.
            writer.WriteLine("exit");
            writer.Flush();
            client.Close();
            // Nulling these is what marks the bridge as uninitialized again, so DBA_init can
            // reconnect afterwards.
            reader = null;
            writer = null;
            Console.WriteLine("Connection closed.");
            return DBA_ERROR_NONE;
        }

        public static int DBA_getItemCount(int type, out int count)
        {
            if (reader == null || writer == null) {
                Console.WriteLine("You have to call init() first.");
                count = 0;
                return DBA_ERROR_NOT_INITIALIZED;
            }
            // Only file types 0 through 5 are accepted; DBA_getItemName passes its type to the
            // server without this check.
            if (type < 0 || type > 5) {
                count = 0;
                return DBA_ERROR_INVALID_FILE_TYPE;
            }

            Console.WriteLine("getItemCount");

            var request = "getItemCount;" + type.ToString();
            writer.WriteLine(request);
            writer.Flush();

            var responseStr = reader.ReadLine();

            // A reply that is not an integer yields a count of 0, and this includes null when the
            // pipe has closed. The method still returns DBA_ERROR_NONE in that case.
            if (Int32.TryParse(responseStr, out var responseInt)) {
                count = responseInt;
            } else {
                count = 0;
            }

            return DBA_ERROR_NONE;
        }

        public static int DBA_getItemName(int type, int index, IntPtr dst, out int len)
        {
            len = 0;
            if (reader == null || writer == null) {
                Console.WriteLine("You have to call init() first.");
                return DBA_ERROR_NOT_INITIALIZED;
            }

            Console.WriteLine("getItemName");

            // Example: type 2 and index 7 give the line getItemName;2;7.
            var request = "getItemName;" + type.ToString() + ";" + index.ToString();
            writer.WriteLine(request);
            writer.Flush();

            var responseStr = reader.ReadLine();

            // The server answers the literal INVALID for a bad index, and any other reply is taken
            // as the name; on INVALID, len stays 0 and dst is not written.
            if (responseStr == "INVALID") return DBA_ERROR_INVALID_FILE_INDEX;

            StringToIntPtr(dst, out len, responseStr);
            return DBA_ERROR_NONE;
        }

        public static int DBA_load(IntPtr name, IntPtr path)
        {
            // Logged before the initialization check, so even rejected calls leave a trace.
            File.AppendAllText(LOG_PATH, "DBA_load\n");
            if (reader == null || writer == null) {
                Console.WriteLine("You have to call init() first.");
                return DBA_ERROR_NOT_INITIALIZED;
            }

            File.AppendAllText(LOG_PATH, "load\n");

            // If reading either pointer throws, the stack trace appears in a message box and the
            // placeholder unknown is what gets sent.
            var request = "unknown";
            try {
                request = "load;" + PtrToString(name) + ";" + PtrToString(path);
            } catch (Exception e) {
                System.Windows.Forms.MessageBox.Show(e.StackTrace);
            }
            File.AppendAllText(LOG_PATH, "DBA_load request: " + request + "\n");

            writer.WriteLine(request);
            writer.Flush();

            var responseStr = reader.ReadLine();
            File.AppendAllText(LOG_PATH, "DBA_load finished\n");

            // Any reply other than exactly OK maps to DBA_ERROR_FILE_NOT_FOUND, whatever the
            // server's reason.
            return (responseStr == "OK" ? DBA_ERROR_NONE : DBA_ERROR_FILE_NOT_FOUND);
        }

        public static int DBA_delete(IntPtr name)
        {
            if (reader == null || writer == null) {
                Console.WriteLine("You have to call init() first.");
                return DBA_ERROR_NOT_INITIALIZED;
            }

            Console.WriteLine("delete");

            // The name is inserted as-is, so it must not contain a semicolon or a line break,
            // which would change how the server splits the line.
            var request = "delete;" + PtrToString(name);
            writer.WriteLine(request);
            writer.Flush();

            var responseStr = reader.ReadLine();

            return (responseStr == "OK" ? DBA_ERROR_NONE : DBA_ERROR_FILE_NOT_FOUND);
        }

        public static int DBA_rename(IntPtr name, IntPtr newName)
        {
            if (reader == null || writer == null) {
                Console.WriteLine("You have to call init() first.");
                return DBA_ERROR_NOT_INITIALIZED;
            }

            Console.WriteLine("rename");

            // Example: renaming a to b sends rename;a;b; the reply is handled as in DBA_delete.
            var request = "rename;" + PtrToString(name) + ";" + PtrToString(newName);
            writer.WriteLine(request);
            writer.Flush();

            var responseStr = reader.ReadLine();

            return (responseStr == "OK" ? DBA_ERROR_NONE : DBA_ERROR_FILE_NOT_FOUND);
        }

        public static int DBA_isThere(IntPtr name, out int isthere)
        {
            File.AppendAllText(LOG_PATH, "DBA_isThere\n");
            if (reader == null || writer == null) {
                Console.WriteLine("You have to call init() first.");
                isthere = 0;
                return DBA_ERROR_NOT_INITIALIZED;
            }

            File.AppendAllText(LOG_PATH, "isThere\n");

            var request = "unknown";

            Console.WriteLine("isThere");

            try
            {
                request = "isThere;" + PtrToString(name);
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.StackTrace);
            }
            File.AppendAllText(LOG_PATH, "DBA_isThere req: " + request + "\n");

            writer.WriteLine(request);
            writer.Flush();

            var responseStr = reader.ReadLine();

            // isthere is 1 only for the reply OK. The return value is DBA_ERROR_NONE either way,
            // so a missing item is not an error here.
            isthere = responseStr == "OK" ? 1 : 0;
            File.AppendAllText(LOG_PATH, "DBA_isThere finished\n");

            return DBA_ERROR_NONE;
        }

        public static int DBA_save(IntPtr name, IntPtr path)
        {
            if (reader == null || writer == null) {
                Console.WriteLine("You have to call init() first.");
                return DBA_ERROR_NOT_INITIALIZED;
            }

            Console.WriteLine("save");

            var request = "save;" + PtrToString(name) + ";" + PtrToString(path);
            writer.WriteLine(request);
            writer.Flush();

            var responseStr = reader.ReadLine();

            return (responseStr == "OK" ? DBA_ERROR_NONE : DBA_ERROR_FILE_NOT_FOUND);
        }

        public static int DBA_getMode(int lineIndex, IntPtr content, out int len)
        {
            len = 0;
            if (reader == null || writer == null) {
                Console.WriteLine("You have to call init() first.");
                return DBA_ERROR_NOT_INITIALIZED;
            }

            Console.WriteLine("getMode");

            var request = "getMode;" + lineIndex.ToString();
            writer.WriteLine(request);
            writer.Flush();

            var responseStr = reader.ReadLine();

            // The literal INVALID marks a line index the server rejects; otherwise the reply text
            // is copied into content.
            if (responseStr == "INVALID") return DBA_ERROR_INVALID_LINE_INDEX;

            StringToIntPtr(content, out len, responseStr);
            return DBA_ERROR_NONE;
        }

        public static int DBA_finish(int end)
        {
            if (reader == null || writer == null) {
                Console.WriteLine("You have to call init() first.");
                return DBA_ERROR_NOT_INITIALIZED;
            }

            Console.WriteLine("finish");

            var request = "finish;" + end.ToString();
            writer.WriteLine(request);
            writer.Flush();

            var responseStr = reader.ReadLine();

            // Failure returns -496 rather than one of the named DBA_ constants, so callers
            // comparing against those constants will not match it.
            return (responseStr == "OK" ? DBA_ERROR_NONE : -496);
        }

        /// <summary>
        /// Converts the three pointers with PtrToString and treats any nonzero
        /// ignoreCertificateErrors as true. It then turns LicenseCheck's boolean into a status
        /// code, and it works without DBA_init.
        /// </summary>
        public static int DBA_checkLicense(out int maxUsers, out int expiresInDays, IntPtr licenseServer, int ignoreCertificateErrors, IntPtr licenseKey, IntPtr hardwareIdentity)
        {
            return LicenseCheck(out maxUsers, out expiresInDays, PtrToString(licenseServer), ignoreCertificateErrors != 0, PtrToString(licenseKey), PtrToString(hardwareIdentity)) ? DBA_ERROR_NONE : DBA_ERROR_LICENSE_NOT_VERIFIED;
        }

        public static bool LicenseCheck(out int outMaxUsers, out int outExpiresInDays, string licenseServer, bool ignoreCertificateErrors, string licenseKey, string hardwareIdentity)
        {
            // Zeroed first so that every failing path reports 0 users and 0 days.
            outMaxUsers = 0;
            outExpiresInDays = 0;

            Console.WriteLine("Validating the server license.");

            WebClient webClient = new WebClient();
            webClient.Headers.Add("Content-Type: application/json");
            webClient.Headers.Add(HttpRequestHeader.Accept, "application/json");

            // The validation callback is process-wide, so the previous one is saved and restored
            // in finally. While the request runs with ignoreCertificateErrors set, every
            // certificate is accepted for all HTTPS traffic in the process.
            RemoteCertificateValidationCallback originalCb = ServicePointManager.ServerCertificateValidationCallback;
            if (ignoreCertificateErrors) ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => true;

            try {
                Console.WriteLine("Contacting: " + licenseServer);
                // UploadString sends a POST whose body is built by concatenation; for example, key
                // K1 and hardware H1 give {"key" : "K1", "hw" : "H1"}.
                string resText = webClient.UploadString(licenseServer, "{\"key\" : \"" + licenseKey + "\", \"hw\" : \"" + hardwareIdentity + "\"}");
                LicenseResponseOk data = JsonConvert.DeserializeObject<LicenseResponseOk>(resText);
                // Convert.ToInt32 turns a missing (null) field into 0 and throws FormatException
                // on non-numeric text; the general catch turns that exception into false.
                outMaxUsers = Convert.ToInt32(data.users);
                outExpiresInDays = Convert.ToInt32(data.exp_days);
                Console.WriteLine("This license expires in: " + outExpiresInDays + " days and is for: " + outMaxUsers + " users.");
                return true;
            } catch (WebException e) {
                // A WebException without a response means no HTTP reply arrived, for example on a
                // connection failure, so there is no error body to read.
                if (e.Response == null) {
                    Console.WriteLine(e.Message);
                    Console.WriteLine("An error has occured while validating the server license.");
                    return false;
                }
                Stream responseStream = e.Response.GetResponseStream();
                // This local reader shadows the static pipe reader; disposing it closes only the
                // HTTP error stream.
                using (var reader = new StreamReader(responseStream)) {
                    try {
                        var resText = reader.ReadToEnd();
                        // If the body is not the expected JSON, the inner catch logs that instead;
                        // either way the result is false.
                        var data = JsonConvert.DeserializeObject<LicenseResponseErr>(resText);
                        Console.WriteLine("License error: [" + data.status + "] " + data.message);
                    } catch (Exception ee) {
                        Console.WriteLine(ee.Message);
                        Console.WriteLine("An error has occured while validating the server license.");
                    }
                }
                return false;
            } catch (Exception e) {
                Console.WriteLine(e.Message);
                Console.WriteLine("An error has occured while validating the server license.");
                return false;
            } finally {
                ServicePointManager.ServerCertificateValidationCallback = originalCb;
            }
        }

        /// <summary>
        /// Reads a zero-terminated UTF-8 string from unmanaged memory, scanning at most 255 bytes.
        /// </summary>
        public static unsafe string PtrToString(IntPtr ptr)
        {
            File.AppendAllText(LOG_PATH, "ptrtostring\n");
            int strlen = 0;
            // When a zero appears at offset i, strlen is i and i bytes are copied. If none of the
            // first 255 bytes is zero, strlen ends at 254 and only those 254 bytes are decoded.
            for (int i = 0; i < 255; ++i) {
                var pos = ((byte*)ptr.ToPointer() + i);
                strlen = i;
                if (*pos == 0) {
                    break;
                }
            }
            File.AppendAllText(LOG_PATH, "strlen: " + strlen + "\n");

            var bytes = new byte[strlen];
            Marshal.Copy(ptr, bytes, 0, bytes.Length);

            var chars = Encoding.UTF8.GetChars(bytes);
            File.AppendAllText(LOG_PATH, "ptrtostring predone: \n");
            var res = new string(chars);
            File.AppendAllText(LOG_PATH, "ptrtostring done\n");
            return res;
        }

        public static void StringToIntPtr(IntPtr ptr, out int len, string str)
        {
            var bytes = Encoding.UTF8.GetBytes(str);
            // At most 254 bytes are copied, so together with the terminating zero the caller's
            // buffer must hold 255 bytes.
            var count = Math.Min(bytes.Length, 254);
            while (count < bytes.Length && (bytes[count] & 0xC0) == 0x80) --count;
            Marshal.Copy(bytes, 0, ptr, count);
            // The terminator goes right after the copied bytes, and len excludes it.
            Marshal.WriteByte(ptr, count, 0);
            len = count;
        }

        /// <summary>
        /// Writes a fixed string of non-ASCII letters through StringToIntPtr, so a caller can check
        /// that the multi-byte output arrives intact.
        /// </summary>
        public static void testUTF8out(IntPtr ptr, out int len)
        {
            Console.WriteLine("testUTF8out");
            string text = "žščřcjďťň";
            StringToIntPtr(ptr, out len, text);
        }

        /// <summary>
        /// Prints whatever PtrToString decodes from the caller's buffer, checking the inbound
        /// direction of the encoding.
        /// </summary>
        public static void testUTF8in(IntPtr ptr)
        {
            Console.WriteLine("testUTF8in");
            var text = PtrToString(ptr);
            Console.WriteLine(text);
        }
    }
}
