/*
 * Part of the controller stand-in: serves the controller on 127.0.0.1, one client at a time, until
 * it is disposed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DeviceSimulator
{
    public sealed class TcpServer : IDisposable
    {
        private readonly Controller controller;
        private readonly TcpListener listener;
        private readonly Thread thread;
        private volatile bool stopped;
        private TcpClient client;

        /// <summary>Port 0 takes a free port; Port tells which.</summary>
        public TcpServer(Controller controller, int port)
        {
            this.controller = controller;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            thread = new Thread(Run) { IsBackground = true };
            thread.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Join()
        {
            thread.Join();
        }

        private void Run()
        {
            while (!stopped)
            {
                try
                {
                    using (client = listener.AcceptTcpClient())
                    {
                        controller.Serve(client.GetStream());
                    }
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
                {
                    // The client went away, or the server is stopping: take the next client or end.
                }
            }
        }

        public void Dispose()
        {
            stopped = true;
            listener.Stop();
            client?.Close();
            thread.Join();
        }
    }
}
