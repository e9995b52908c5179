// Stand-in for the Windows Runtime Bluetooth types: a TCP listener on 127.0.0.1 (README); advertising does nothing.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Windows.Networking.Sockets;

namespace System
{
    internal static class WindowsRuntimeStub
    {
        /// <summary>
        /// Hands back its argument unchanged, whereas the Windows Runtime AsTask wraps an async
        /// operation in a Task.
        /// </summary>
        internal static T AsTask<T>(this T task) where T : Task { return task; }
    }
}

namespace Windows.Devices.Bluetooth.Rfcomm
{
    internal sealed class RfcommServiceId
    {
        private Guid uuid;
        internal static RfcommServiceId FromUuid(Guid uuid) { return new RfcommServiceId { uuid = uuid }; }
        internal string AsString() { return uuid.ToString(); }
    }

    internal sealed class RfcommServiceProvider
    {
        internal RfcommServiceId ServiceId;
        internal static Task<RfcommServiceProvider> CreateAsync(RfcommServiceId id) { return Task.FromResult(new RfcommServiceProvider { ServiceId = id }); }
        internal void StartAdvertising(StreamSocketListener listener, bool radioDiscoverable) { }
        internal void StopAdvertising() { }
    }
}

namespace Windows.Networking.Sockets
{
    internal enum SocketProtectionLevel { BluetoothEncryptionWithAuthentication }

    internal sealed class StreamSocket : IDisposable
    {
        internal Stream InputStream, OutputStream;
        public void Dispose() { InputStream.Dispose(); }
    }

    internal sealed class StreamSocketListenerConnectionReceivedEventArgs
    {
        internal StreamSocket Socket;
    }

    internal sealed class StreamSocketListener : IDisposable
    {
        private TcpListener tcp;
        internal event Action<StreamSocketListener, StreamSocketListenerConnectionReceivedEventArgs> ConnectionReceived;

        internal Task BindServiceNameAsync(string serviceName, SocketProtectionLevel level)
        {
            return Task.Run(() =>
            {
                tcp = new TcpListener(IPAddress.Loopback, int.Parse(Environment.GetEnvironmentVariable("RFCOMM_STUB_PORT") ?? "47291"));
                tcp.Start();
                Accept();
            });
        }

        // Dispose's Stop ends the chain.
        private async void Accept()
        {
            try
            {
                var stream = (await tcp.AcceptTcpClientAsync()).GetStream();
                Accept();
                ConnectionReceived(this, new StreamSocketListenerConnectionReceivedEventArgs { Socket = new StreamSocket { InputStream = stream, OutputStream = stream } });
            }
            catch { }
        }

        public void Dispose() { tcp.Stop(); }
    }
}

namespace Windows.Storage.Streams
{
    internal enum InputStreamOptions { Partial }

    internal sealed class DataReader : IDisposable
    {
        private readonly Stream stream;
        private readonly byte[] buffer = new byte[1];
        internal InputStreamOptions InputStreamOptions;
        internal DataReader(Stream stream) { this.stream = stream; }

        /// <summary>
        /// Reads at most one byte whatever count asks for, whereas the Windows Runtime DataReader
        /// loads up to count bytes.
        /// </summary>
        internal async Task<uint> LoadAsync(uint count) { return (uint)await stream.ReadAsync(buffer, 0, 1); }
        internal byte ReadByte() { return buffer[0]; }
        public void Dispose() { }
    }

    internal sealed class DataWriter : IDisposable
    {
        private readonly Stream stream;
        internal DataWriter(Stream stream) { this.stream = stream; }
        /// <summary>
        /// Writes straight to the stream, whereas the Windows Runtime DataWriter buffers until
        /// StoreAsync.
        /// </summary>
        internal void WriteString(string value) { var bytes = Encoding.UTF8.GetBytes(value); stream.Write(bytes, 0, bytes.Length); }
        internal Task StoreAsync() { return Task.FromResult(0); }

        public void Dispose() { }
    }
}
