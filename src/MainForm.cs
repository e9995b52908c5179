/*
 * Hosts the bridge in a window: it starts when the form is first shown or when Start is clicked,
 * lists each received command and answers every one with a fixed success reply. The label shows
 * the service id or the start failure message, and closing the form disposes the bridge.
 */
using System;
using System.Windows.Forms;

namespace DeviceControlWindows
{
    internal sealed class MainForm : Form
    {
        private readonly BluetoothRfcommBridge bridge = new BluetoothRfcommBridge();
        private readonly Label status = new Label { Dock = DockStyle.Top };
        private readonly ListBox commands = new ListBox { Dock = DockStyle.Fill };

        internal MainForm()
        {
            Width = 480;
            var start = new Button { Text = "Start", Dock = DockStyle.Top };
            start.Click += (s, e) => StartBridge();
            // The Fill list is added first because docking lays out the last-added control first,
            // which puts status at the very top, Start below it, and the list in the remaining
            // space.
            Controls.Add(commands);
            Controls.Add(start);
            Controls.Add(status);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            StartBridge();
        }

        private async void StartBridge()
        {
            try
            {
                await bridge.StartAsync(HandleCommand);
                status.Text = "RFCOMM service running: " + BluetoothRfcommBridge.ServiceUuid;
            }
            catch (Exception ex)
            {
                status.Text = "RFCOMM service failed: " + ex.Message;
            }
        }

        // The bridge calls this off the UI thread.
        private string HandleCommand(string command)
        {
            // Invoke blocks the bridge's thread until the UI thread has added the item, so a
            // command is listed before its reply is returned.
            Invoke((Action)(() => commands.Items.Add(command)));
            return "{\"ok\":true}";
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            bridge.Dispose();
            base.OnFormClosed(e);
        }
    }
}
