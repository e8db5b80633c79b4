/*
 * Forwards TCP connections. A background thread listens on m_port and, for each accepted client,
 * opens a connection to m_localport on the same machine. It then relays bytes both ways, using two
 * thread-pool items that each run transfer for one direction. Listening starts as soon as a Proxy
 * is constructed, and nothing in the class stops it.
 */
using System.Net.Sockets;
using System.Threading;


namespace utils
{
    internal class Proxy
    {
        private int m_port;
        private int m_localport;
        private Thread m_childThread;

        public Proxy(int port, int localport)
        {
            this.m_port = port;
            this.m_localport = localport;
            ThreadStart childThread = new ThreadStart(this.CallToChildThread);
            this.m_childThread = new Thread(childThread);
            // Background status keeps the endless accept loop from holding the process open at
            // exit.
            this.m_childThread.IsBackground = true;
            this.m_childThread.Start();
        }

        public void CallToChildThread()
        {
            // IPAddress.Any binds every interface, so the port is reachable from other hosts, not
            // only from loopback.
            System.Net.Sockets.TcpListener tcpListener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, this.m_port);
            tcpListener.Start();
            while (true)
            {
                TcpClient client1 = null;
                try
                {
                    client1 = tcpListener.AcceptTcpClient();
                    // If this local connection is refused, the catch closes the accepted client
                    // instead of leaving it open, and the loop accepts the next one.
                    TcpClient client2 = new TcpClient("localhost", this.m_localport);
                    // 300000 ms is five minutes. A read or write idle longer than that throws
                    // inside transfer, which then closes both sides.
                    client1.SendTimeout = 300000;
                    client1.ReceiveTimeout = 300000;
                    client2.SendTimeout = 300000;
                    client2.ReceiveTimeout = 300000;

                    // Array order is source then destination, so the two items cover client to
                    // local and local to client.
                    System.Threading.ThreadPool.QueueUserWorkItem(new
                    System.Threading.WaitCallback(Proxy.transfer), new TcpClient[] { client1, client2 });
                    System.Threading.ThreadPool.QueueUserWorkItem(new
                    System.Threading.WaitCallback(Proxy.transfer), new TcpClient[] { client2, client1 });
                }
                catch
                {
                    client1?.Close();
                }
            }
        }
        /// <summary>
        /// Copies from element 0 to element 1 of the array in chunks of up to 10240 bytes. It stops
        /// when Read returns 0 (end of stream) or anything throws. Either way it disposes both
        /// streams and closes both clients, which also makes the opposite direction's pending Read
        /// fail and end.
        /// </summary>
        public static void transfer(object obj)
        {
            TcpClient readClient = ((TcpClient[])obj)[0];
            TcpClient writeClient = ((TcpClient[])obj)[1];
            System.Net.Sockets.NetworkStream readstream = readClient.GetStream();
            System.Net.Sockets.NetworkStream writestream = writeClient.GetStream();

            while (true)
            {
                try
                {
                    byte[] data = new byte[10240];
                    int length = readstream.Read(data, 0, data.Length);
                    if (length <= 0)
                    {
                        readstream.Dispose();
                        writestream.Dispose();
                        readClient.Close();
                        writeClient.Close();
                        break;
                    }
                    writestream.Write(data, 0, length);
                }
                catch
                {
                    readstream.Dispose();
                    writestream.Dispose();
                    readClient.Close();
                    writeClient.Close();
                    break;
                }
            }
        }
    }
}
