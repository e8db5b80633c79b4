/*
 * Tests Worker, which polls a device source on its own thread and hands each Status snapshot to
 * registered callbacks. StartFake uses a built-in fake source. Start polls a DeviceSimulator
 * TcpServer (or, in one test, a bare listener) bound to a system-chosen loopback port. Snapshots
 * are collected into a BlockingCollection and taken with a 5 s timeout. Every test ends with Stop,
 * whose completion callback must report success, and the last snapshot delivered is expected to
 * say the device is disconnected.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DataConnector;
using DeviceSimulator;
using Xunit;

namespace Tests.DataConnector
{
    [Collection("Files")]
    public class WorkerTests
    {
        public WorkerTests()
        {
            // The program loads its settings, and with them the texts its log records use, first.
            Settings.Load();
        }

        [Fact]
        public void FakeDeviceDeliversStatusesUntilStopped()
        {
            // A BlockingCollection lets the test thread wait for snapshots that callbacks add from
            // the polling thread.
            var statuses = new BlockingCollection<Status>();
            Worker worker = new Worker(Bench.Configured());
            worker.AddCallback(statuses.Add);

            worker.StartFake();
            Status first = Take(statuses);
            Status second = Take(statuses);

            Assert.True(first.isConnected);
            Assert.Equal(49f, first.press);
            // The fake source's first two snapshots give press values of 49 and then 48.
            Assert.Equal(48f, second.press);
            Assert.Equal(23f, first.temp);
            Assert.False(StopAndTakeLast(worker, statuses).isConnected);
        }

        [Fact]
        public void PollsTheControllerOverTcp()
        {
            Controller controller = new Controller();
            // Controller values are set as name=value strings; ips1, ips3 and auto are never set
            // and read back as false.
            controller.Set(new[] { "temp=21.5", "press=3.25", "vacuum=-0.5", "ips2=1", "ips4=1", "manual=1", "vacuum_reset=1" });
            // Port 0 lets the system choose a free port, which server.Port then reports.
            using (TcpServer server = new TcpServer(controller, 0))
            {
                var statuses = new BlockingCollection<Status>();
                Worker worker = new Worker(Tcp(server.Port, 5));
                worker.AddCallback(statuses.Add);

                worker.Start();
                Status s = Take(statuses);

                Assert.True(s.isConnected);
                Assert.Equal(new[] { 21.5f, 3.25f, -0.5f }, new[] { s.temp, s.press, s.vacuum });
                Assert.Equal(new[] { false, true, false, true }, new[] { s.ips1, s.ips2, s.ips3, s.ips4 });
                Assert.Equal(new[] { true, false, true }, new[] { s.manual, s.auto, s.vacuum_reset });
                Assert.False(StopAndTakeLast(worker, statuses).isConnected);
            }
        }

        [Fact]
        public void TestConnectFailsWhenNothingListens()
        {
            bool? result = null;
            using (TcpServer server = new TcpServer(new Controller(), 0))
            {
                // result is checked right after the call, so TestConnect must call back before it
                // returns.
                new Worker(Tcp(server.Port, 1)).TestConnect(new OnTestCompleteDelegate(ok => result = ok));
                Assert.True(result);

                // FreePort gives a port that was just released, so nothing accepts the connection.
                new Worker(Tcp(FreePort(), 1)).TestConnect(new OnTestCompleteDelegate(ok => result = ok));
                Assert.False(result);
            }
        }

        [Fact]
        public void StartsPollingAfterASuccessfulTest()
        {
            Controller controller = new Controller();
            controller.Set(new[] { "temp=21.5" });
            using (TcpServer server = new TcpServer(controller, 0))
            {
                bool? result = null;
                var statuses = new BlockingCollection<Status>();
                Worker worker = new Worker(Tcp(server.Port, 1));
                worker.AddCallback(statuses.Add);

                // The same worker is tested and then started, so a completed TestConnect must not
                // keep Start from polling.
                worker.TestConnect(new OnTestCompleteDelegate(ok => result = ok));
                worker.Start();
                Status s = Take(statuses);

                Assert.True(result);
                Assert.True(s.isConnected);
                Assert.Equal(21.5f, s.temp);
                StopAndTakeLast(worker, statuses);
            }
        }

        [Fact]
        public void ClonedSettingsKeepTheChannelMap()
        {
            Controller controller = new Controller();
            controller.Set(new[] { "press=3.25", "vacuum=-0.5" });
            using (TcpServer server = new TcpServer(controller, 0))
            {
                Settings settings = Tcp(server.Port, 1);
                // A controller wired with pressure and vacuum on each other's registers.
                settings.Connection.deviceChannelMap.press = 2;
                settings.Connection.deviceChannelMap.vacuum = 1;
                var statuses = new BlockingCollection<Status>();
                // The worker gets a clone, so the swapped channel map can only reach it through
                // Clone.
                Worker worker = new Worker(settings.Clone());
                worker.AddCallback(statuses.Add);

                worker.Start();
                Status s = Take(statuses);

                // Press is read from register 1, which holds the vacuum value, and vacuum from
                // register 2, which holds the press value.
                Assert.Equal(new[] { -0.5f, 3.25f }, new[] { s.press, s.vacuum });
                StopAndTakeLast(worker, statuses);
            }
        }

        [Fact]
        public void UnansweredIdentityQueryClosesTheConnection()
        {
            // A bare listener that accepts the worker's connection and never answers its identity
            // query.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Worker worker = new Worker(Tcp(((IPEndPoint)listener.LocalEndpoint).Port, 2));
            worker.Start();
            using (TcpClient client = listener.AcceptTcpClient())
            {
                // The worker gives up on the identity after 1 s; the next attempt comes 3 s later.
                client.ReceiveTimeout = 2500;
                NetworkStream stream = client.GetStream();
                byte[] request = new byte[64];
                while (stream.Read(request, 0, request.Length) > 0)
                {
                }
            }
            // No callback is registered, so the collection stays empty and only Stop's report is
            // checked.
            StopAndTakeLast(worker, new BlockingCollection<Status>());
            listener.Stop();
        }

        /// <summary>
        /// Default settings pointed at loopback TCP with a 20 ms fetch interval, so polls follow
        /// each other quickly.
        /// </summary>
        private static Settings Tcp(int port, int retries)
        {
            Settings s = Settings.GetDefault();
            s.Connection.IsTcpMode = true;
            s.Connection.Tcp_ip = "127.0.0.1";
            s.Connection.Tcp_port = port;
            s.Connection.FetchInterval = 20;
            s.Connection.RetryCount = retries;
            return s;
        }

        private static int FreePort()
        {
            // Binding to port 0 and stopping at once gives a port number with nothing listening on
            // it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Stops the worker, checks that Stop reports the end of the polling thread and gives the
        /// last snapshot delivered.
        /// </summary>
        private static Status StopAndTakeLast(Worker worker, BlockingCollection<Status> statuses)
        {
            var stopped = new ManualResetEventSlim();
            bool reported = false;
            worker.Stop(ok => { reported = ok; stopped.Set(); });

            // Waits at most 5 s for Stop's callback before failing.
            Assert.True(stopped.Wait(5000));
            Assert.True(reported);
            Status last = null;
            while (statuses.TryTake(out Status s)) last = s;
            return last;
        }

        private static Status Take(BlockingCollection<Status> statuses)
        {
            // Fails the test if no snapshot arrives within 5 s.
            Assert.True(statuses.TryTake(out Status s, 5000));
            return s;
        }
    }
}
