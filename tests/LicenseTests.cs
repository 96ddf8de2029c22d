/*
 * Checks that DBA_checkLicense reports LICENSE_NOT_VERIFIED with zero users and days, both when a
 * server refuses the licence and when nothing answers. The two cases are told apart by the message
 * the bridge prints to Console.
 */
using System;
using System.Net;
using System.Net.Sockets;
using DLLTest;
using Xunit;

namespace Tests
{
    public class LicenseTests
    {
        private static string FreeLoopbackUrl()
        {
            // Port 0 lets the system choose a free port, and the listener stops at once so the
            // server under test can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        private static string CheckLicense(string url)
        {
            var result = 0;
            // Starting at -1 shows that the bridge itself writes the zeros the asserts expect.
            var users = -1;
            var days = -1;
            var output = BridgeTests.Output(() => result = Bridge.DBA_checkLicense(out users, out days, BridgeTests.Native(url), 0, BridgeTests.Native("KEY-1"), BridgeTests.Native("HW-1")));
            Assert.Equal(Bridge.DBA_ERROR_LICENSE_NOT_VERIFIED, result);
            Assert.Equal(0, users);
            Assert.Equal(0, days);
            return output;
        }

        [Fact]
        public void TheLicenseServerStandInRefuses()
        {
            var url = FreeLoopbackUrl();
            var server = BridgeTests.Start("LicenseServer.exe", url);
            try {
                // The expected message carries the key and hardware values passed in CheckLicense.
                Assert.Contains("License error: [refused] No valid licence for key KEY-1 on hardware HW-1", CheckLicense(url));
            } finally {
                server.Kill();
                server.WaitForExit();
            }
        }

        [Fact]
        public void NoLicenseServerIsNotVerified()
        {
            // The port was just freed, so no server listens there.
            Assert.Contains("An error has occured while validating the server license.", CheckLicense(FreeLoopbackUrl()));
        }
    }
}
