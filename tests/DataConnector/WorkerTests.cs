using System.Collections.Concurrent;
using System.Threading;
using DataConnector;
using Xunit;

namespace Tests.DataConnector
{
    public class WorkerTests
    {
        [Fact]
        public void FakeDeviceDeliversStatusesUntilStopped()
        {
            var statuses = new BlockingCollection<Status>();
            var stopped = new ManualResetEventSlim();
            bool reported = false;
            Worker worker = new Worker(Bench.Configured());
            worker.AddCallback(statuses.Add);

            worker.StartFake();
            Status first = Take(statuses);
            Status second = Take(statuses);
            worker.Stop(ok => { reported = ok; stopped.Set(); });

            Assert.True(first.isConnected);
            Assert.Equal(49f, first.press);
            Assert.Equal(48f, second.press);
            Assert.Equal(23f, first.temp);
            Assert.True(stopped.Wait(5000));
            Assert.True(reported);
            Status last = null;
            while (statuses.TryTake(out Status s)) last = s;
            Assert.False(last.isConnected);
        }

        internal static Status Take(BlockingCollection<Status> statuses)
        {
            Assert.True(statuses.TryTake(out Status s, 5000));
            return s;
        }
    }
}
