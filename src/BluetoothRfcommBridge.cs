/*
 * Hosts an RFCOMM service that answers newline-terminated text commands over Bluetooth. StartAsync
 * stores the handler, creates the provider and a listener bound to its service name, and starts
 * advertising. Each accepted socket is served by OnConnectionReceived, which sends every nonempty
 * line to the handler and writes the reply plus a newline. The running flag is shared by startup,
 * the connection loops and Dispose.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace DeviceControlWindows
{
    internal sealed class BluetoothRfcommBridge : IDisposable
    {
        internal static readonly Guid ServiceUuid = new Guid("7e1f4d91-6e65-4a91-9b3b-2f3a7c0d4e21");

        private RfcommServiceProvider provider;
        private StreamSocketListener listener;
        private Func<string, string> commandHandler;
        /// <summary>
        /// Zero when stopped and one once started; atomic exchanges make StartAsync set up at most
        /// once and Dispose release at most once.
        /// </summary>
        private int running;
        /// <summary>
        /// Holds the Dispose method of each open socket so Dispose can close connections still
        /// waiting in LoadAsync.
        /// </summary>
        private event Action closeConnections;

        internal async Task StartAsync(Func<string, string> handler)
        {
            if (System.Threading.Interlocked.Exchange(ref running, 1) != 0) return;
            commandHandler = handler;
            try
            {
                provider = await RfcommServiceProvider.CreateAsync(RfcommServiceId.FromUuid(ServiceUuid)).AsTask();
                listener = new StreamSocketListener();
                listener.ConnectionReceived += OnConnectionReceived;
                await listener.BindServiceNameAsync(provider.ServiceId.AsString(), SocketProtectionLevel.BluetoothEncryptionWithAuthentication).AsTask();
                provider.StartAdvertising(listener, false);
                // A Dispose during the awaits found nothing yet to release.
                if (System.Threading.Interlocked.CompareExchange(ref running, 1, 0) == 0) Dispose();
            }
            catch
            {
                // Releases whatever was created before the failure, then clears the flag so a
                // later StartAsync can retry.
                Dispose();
                System.Threading.Interlocked.Exchange(ref running, 0);
                throw;
            }
        }

        private async void OnConnectionReceived(StreamSocketListener sender, StreamSocketListenerConnectionReceivedEventArgs args)
        {
            using (var socket = args.Socket)
            using (var reader = new DataReader(socket.InputStream))
            using (var writer = new DataWriter(socket.OutputStream))
            {
                // Partial lets LoadAsync(1) complete as soon as one byte arrives; a result of zero
                // means the remote side closed the stream.
                reader.InputStreamOptions = InputStreamOptions.Partial;
                closeConnections += socket.Dispose;
                var bytes = new List<byte>();
                try
                {
                    while (System.Threading.Volatile.Read(ref running) != 0)
                    {
                        uint n = await reader.LoadAsync(1).AsTask();
                        if (n == 0) break;
                        byte c = reader.ReadByte();
                        if (c == '\n')
                        {
                            // Trim drops a trailing carriage return, so LF and CRLF endings both
                            // work; blank lines get no reply.
                            var line = Encoding.UTF8.GetString(bytes.ToArray()).Trim();
                            bytes.Clear();
                            if (line.Length == 0) continue;
                            string resp = commandHandler != null ? commandHandler(line) : "{\"ok\":false,\"error\":\"handler-unavailable\"}";
                            writer.WriteString(resp + "\n");
                            await writer.StoreAsync().AsTask();
                        }
                        else if (bytes.Count < 4096)
                        {
                            bytes.Add(c);
                        }
                        else
                        {
                            // Reached only when 4096 bytes are buffered without a newline; those
                            // bytes and this one are discarded.
                            bytes.Clear();
                            writer.WriteString("{\"ok\":false,\"error\":\"command-too-large\"}\n");
                            await writer.StoreAsync().AsTask();
                        }
                    }
                }
                catch { }
                // Errors, including reads failing on a socket closed by Dispose, end the loop
                // silently before the socket is unregistered.
                closeConnections -= socket.Dispose;
            }
        }

        public void Dispose()
        {
            if (System.Threading.Interlocked.Exchange(ref running, 0) == 0) return;
            try { if (provider != null) provider.StopAdvertising(); } catch { }
            try { if (listener != null) listener.Dispose(); } catch { }
            // Disposing each registered socket makes its pending read fail, so those connection
            // loops exit.
            try { if (closeConnections != null) closeConnections(); } catch { }
            provider = null;
            listener = null;
            commandHandler = null;
        }
    }
}
