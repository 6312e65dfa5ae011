/*
 * Tests the shared helpers by round-tripping IPC messages through unmanaged memory and by checking
 * size formatting, array slicing, customer-id creation and diagnostic posting. The diagnostic test
 * starts a local HTTP listener, points V_DIAGNOSTIC_URL at it, and records each form-encoded post
 * as a field dictionary for the assertions. It relies on the relative file "userInfo" in the
 * working directory, which it deletes first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using VShared;
using Xunit;

namespace VDashboard.Tests
{
    public class MessageTests
    {
        [Fact]
        public void EveryKindIsReadBackFromOneBlockInOrder()
        {
            var key = new IPCKeyEvent { WindowsKeyCode = 65, Modifiers = 2, Type = 3, FocusOnEditableField = true };
            IPCMessage[] sent =
            {
                new IPCMessageString("pageLoaded"),
                new IPCMessageKeyEvent(key),
                new IPCMessageMouseEvent(10, 20, MouseEvent.Type.Wheel, 3, -4, true),
                new IPCMessageBrowserEvent(new BrowserEvent { type = BrowserEvent.Type.FORWARD }),
                new IPCMessageString("focusOn ü"),
            };
            // Each message's bytes are concatenated into one contiguous block, so Read must find
            // message boundaries from the bytes alone.
            byte[] block = sent.SelectMany(message => message.ToBytes()).ToArray();
            IntPtr memory = Marshal.AllocHGlobal(block.Length);
            try
            {
                Marshal.Copy(block, 0, memory, block.Length);
                int totalBytes = 0;
                // totalBytes is shared across the five Read calls through ref; each call reads at
                // the current offset and advances it by what it consumed.
                var read = sent.Select(_ => IPCMessage.Read(memory, ref totalBytes)).ToArray();

                // Equality with the block length shows that the reads consumed every byte, with no
                // gap or overlap between messages.
                Assert.Equal(block.Length, totalBytes);
                Assert.Equal("pageLoaded", ((IPCMessageString)read[0]).data);
                Assert.Equal(key, ((IPCMessageKeyEvent)read[1]).data);
                var mouse = ((IPCMessageMouseEvent)read[2]).data;
                Assert.Equal((10, 20, MouseEvent.Type.Wheel, 3, -4, true), (mouse.x, mouse.y, mouse.type, mouse.wheelDeltaX, mouse.wheelDeltaY, mouse.mouseUp));
                Assert.Equal(BrowserEvent.Type.FORWARD, ((IPCMessageBrowserEvent)read[3]).data.type);
                // The non-ASCII character checks that strings keep their encoding through the byte
                // round trip.
                Assert.Equal("focusOn ü", ((IPCMessageString)read[4]).data);
            }
            finally
            {
                Marshal.FreeHGlobal(memory);
            }
        }
    }

    public class UtilTests
    {
        [Fact]
        public void SizeToStringPicksTheUnit()
        {
            // Exactly 1024 bytes is expected to stay in bytes, while 1536 becomes 1.50 KB, so the
            // switch to a larger unit happens only above 1024.
            Assert.Equal(1024.0.ToString("f2") + "B", Util.SizeToString(1024));
            Assert.Equal(1.5.ToString("f2") + "KB", Util.SizeToString(1536));
            Assert.Equal(2.0.ToString("f2") + "MB", Util.SizeToString(2 * 1024 * 1024));
            Assert.Equal(3.0.ToString("f2") + "GB", Util.SizeToString(3.0 * 1024 * 1024 * 1024));
        }

        [Fact]
        public void SubArrayCopiesTheRange()
        {
            Assert.Equal(new[] { 2, 3 }, new[] { 1, 2, 3, 4 }.SubArray(1, 2));
        }

        [Fact]
        public void CustomerIsMadeOnceAndPostedWithDiagnosticsUntilRepeatedTooOften()
        {
            // File.Delete does not throw when the file is absent, so the test starts without a
            // stored customer either way.
            File.Delete("userInfo");
            Assert.False(Util.IsKnownCustomer());
            Util.EnsureCustomer();
            string customerId = File.ReadAllText("userInfo");
            Assert.True(Guid.TryParse(customerId, out _));
            // A second call must leave the stored id unchanged.
            Util.EnsureCustomer();
            Assert.Equal(customerId, File.ReadAllText("userInfo"));
            Assert.True(Util.IsKnownCustomer());

            // Binding to port 0 lets the OS choose a free port, which is then released and reused
            // for the HttpListener prefix.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var server = new HttpListener();
            server.Prefixes.Add($"http://127.0.0.1:{port}/");
            server.Start();
            var posts = new List<Dictionary<string, string>>();
            Task.Run(() =>
            {
                while (server.IsListening)
                {
                    var context = server.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    // Each body is split on '&' and '=' and each value is URL-decoded.
                    posts.Add(body.Split('&').Select(field => field.Split('='))
                        .ToDictionary(field => field[0], field => WebUtility.UrlDecode(field[1])));
                    context.Response.Close();
                }
            });
            Environment.SetEnvironmentVariable("V_DIAGNOSTIC_URL", $"http://127.0.0.1:{port}");
            try
            {
                for (int i = 0; i < 8; i++)
                {
                    Util.SendDiagnosticMessage("TEST", "same message", true);
                }

                Util.SendDiagnosticMessage("TEST", "other message", true);
            }
            finally
            {
                Environment.SetEnvironmentVariable("V_DIAGNOSTIC_URL", null);
                server.Stop();
            }

            // The eight identical messages yield six posts, so the later repeats are dropped, and
            // the different message still follows as the seventh post.
            Assert.Equal(7, posts.Count);
            Assert.Equal("TEST", posts[0]["eventType"]);
            Assert.Equal("same message", posts[0]["systemInfo"]);
            // The message field is expected to carry the customer id stored in userInfo, while the
            // text passed in goes to systemInfo.
            Assert.Equal(customerId, posts[0]["message"]);
            Assert.Equal("other message", posts[6]["systemInfo"]);
        }
    }
}
