/*
 * Receives UDP datagrams on a port, 22123 unless another is given, in a loop on a thread-pool
 * task, and raises OnMessageReceived with each payload and its sender. Start launches the loop,
 * and Stop cancels it and closes the socket.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;

namespace PelvaNix
{
    public class UdpListenerService
    {
        private readonly int port;
        private UdpClient udpClient;
        private CancellationTokenSource cancellationTokenSource;

        public event Action<byte[], IPEndPoint> OnMessageReceived;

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
            // ReceiveAsync takes no token, so a waiting receive ends only when Close disposes the
            // client, which shows up as ObjectDisposedException in the loop.
            cancellationTokenSource?.Cancel();
            udpClient?.Close();
        }

        private async Task ListenAsync(CancellationToken cancellationToken)
        {
            udpClient = new UdpClient(port);
            if (cancellationToken.IsCancellationRequested)
                udpClient.Close();

            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    var result = await udpClient.ReceiveAsync();

                    // Handlers run on the listener's thread-pool thread, so form code must marshal
                    // its work to the UI thread.
                    OnMessageReceived?.Invoke(result.Buffer, result.RemoteEndPoint);
                }
            }
            catch (ObjectDisposedException)
            {
                // UDP-Client wurde während der Verbindung geschlossen – erwartetes Verhalten.
            }
            catch (Exception ex)
            {
                // Any other error ends the loop after writing to the console, and the listener
                // isn't restarted.
                Console.WriteLine("UDP Listener Fehler: " + ex.Message);
            }
        }
    }
}
