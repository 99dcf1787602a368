/*
 * Listens for UDP datagrams on a port (22123 by default) on a background task and raises
 * OnMessageReceived with each datagram's bytes and sender. Start creates the cancellation source
 * and launches the receive loop. Stop cancels that source and closes the socket, which is what
 * ends a pending receive.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PelvaNix
{
    public class UdpListenerService
    {
        private readonly int port;
        private UdpClient? udpClient;
        private CancellationTokenSource? cancellationTokenSource;

        public event Action<byte[], IPEndPoint>? OnMessageReceived;

        public UdpListenerService(int port = 22123)
        {
            this.port = port;
        }

        public void Start()
        {
            cancellationTokenSource = new CancellationTokenSource();
            Task.Run(() => ListenAsync(cancellationTokenSource.Token));
        }

        public void Stop()
        {
            cancellationTokenSource?.Cancel();
            // ReceiveAsync here takes no token, so closing the client is what interrupts the wait;
            // this surfaces as an ObjectDisposedException, which is swallowed.
            udpClient?.Close();
        }

        private async Task ListenAsync(CancellationToken cancellationToken)
        {
            udpClient = new UdpClient(port);
            if (cancellationToken.IsCancellationRequested)
                udpClient.Close();
            IPEndPoint remoteEP = new IPEndPoint(IPAddress.Any, 0);

            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Cancellation is only checked between datagrams.
                    UdpReceiveResult result = await udpClient.ReceiveAsync();
                    byte[] data = result.Buffer;
                    string message = Encoding.UTF8.GetString(data);

                    // Handlers run on the listener's thread-pool thread. An exception thrown by a
                    // handler reaches the general catch and ends the loop.
                    OnMessageReceived?.Invoke(result.Buffer, result.RemoteEndPoint);
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                Console.WriteLine($"UDP Listener Fehler: {ex.Message}");
            }
        }
    }
}
