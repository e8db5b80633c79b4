/*
 * Registers two callbacks on the shared Log.Logger and checks that one logged record reaches both;
 * each list is only touched under its own lock, both in the callback and in the assertion.
 */
using System.Collections.Generic;
using Xunit;

namespace Tests.DataConnector
{
    public class LoggerTests
    {
        [Fact]
        public void RecordsReachEveryCallback()
        {
            var first = new List<string>();
            var second = new List<string>();
            Log.Logger.AddCallback(r => { lock (first) first.Add(r); });
            Log.Logger.AddCallback(r => { lock (second) second.Add(r); });

            Log.Logger.Log("запись журнала");

            lock (first) Assert.Contains("запись журнала", first);
            lock (second) Assert.Contains("запись журнала", second);
        }
    }
}
