/*
 * Acts as the device over the loopback port the stub listens on, writing newline-ended commands
 * and reading one reply line for each. The tests cover line splitting and the size limit, start
 * failure and retry, and the window end to end on its own STA thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace DeviceControlWindows.Tests
{
    // One class, run one test at a time: all use the stand-in's default port.
    public class DeviceTests
    {
        private static StreamReader Connect(out StreamWriter device)
        {
            var stream = new TcpClient("127.0.0.1", 47291).GetStream();
            stream.ReadTimeout = 5000;
            device = new StreamWriter(stream) { AutoFlush = true };
            return new StreamReader(stream);
        }

        [Fact]
        public async Task EachLineGetsOneReplyAndDisposeClosesTheConnection()
        {
            var bridge = new BluetoothRfcommBridge();
            await bridge.StartAsync(line => "got " + line);
            var replies = Connect(out var device);
            // The blank lines, bare or with CR, get no reply, since the next line read is the
            // oversize error for the 4097 x's, and d has no newline, so it gets no reply.
            device.Write("a\nb\r\n\n\r\n" + new string('x', 4097) + "\nd");
            Assert.Equal("got a", replies.ReadLine());
            Assert.Equal("got b", replies.ReadLine());
            Assert.Equal("{\"ok\":false,\"error\":\"command-too-large\"}", replies.ReadLine());
            Thread.Sleep(200); // the bridge takes "d"
            bridge.Dispose();
            // Null means disposing the bridge closed the socket, and the 5000 ms ReadTimeout turns
            // a hang into a failure.
            Assert.Null(replies.ReadLine());
        }

        [Fact]
        public async Task FailedStartThrowsAndRetrySucceedsThenStartReturnsAtOnce()
        {
            var taken = new TcpListener(IPAddress.Loopback, 47291);
            taken.Start();
            using (var bridge = new BluetoothRfcommBridge())
            {
                await Assert.ThrowsAsync<SocketException>(() => bridge.StartAsync(line => "first"));
                taken.Stop();
                await bridge.StartAsync(line => "first");
                Assert.True(bridge.StartAsync(line => "second").IsCompleted);
                var replies = Connect(out var device);
                device.Write("a\n");
                Assert.Equal("first", replies.ReadLine());
            }
        }

        [Fact]
        public void WindowListsAndAnswersADevicesCommands()
        {
            MainForm form = null;
            var ui = new Thread(() => Application.Run(form = new MainForm()));
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(SpinWait.SpinUntil(() => form != null && form.Controls.OfType<Label>().Single().Text.StartsWith("RFCOMM service running"), 10000));
            var replies = Connect(out var device);
            device.Write("led on\nstatus\n");
            Assert.Equal("{\"ok\":true}", replies.ReadLine());
            Assert.Equal("{\"ok\":true}", replies.ReadLine());
            // HandleCommand returns its reply only after its Invoke has added the item, so both
            // commands are listed once both replies have arrived.
            Assert.Equal(new[] { "led on", "status" }, form.Controls.OfType<ListBox>().Single().Items.Cast<string>());
            // Close must run on the UI thread; it ends Application.Run so Join returns, and
            // OnFormClosed disposes the bridge, freeing the shared port.
            form.Invoke((Action)form.Close);
            ui.Join();
        }
    }
}
