// One test at a time: AmqpQueueTests closes every connection the broker has.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Pulse.IO.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using Xunit;

    public class MemoryQueueTests
    {
        [Fact]
        public void PublishReachesExactAndStarFiltersAndUnsubscribeRemovesOnlyThatPair()
        {
            var queue = new MemoryQueue();
            var got = new List<string>();
            Action<string> first = m => { Thread.Sleep(50); lock (got) { got.Add("first " + m); } };
            Action<string> second = m => { lock (got) { got.Add("second " + m); } };
            queue.Subscribe("a.b", first);
            queue.Subscribe("*", first);
            queue.Subscribe("*", second);
            queue.Subscribe("a", second);

            // The task ends only after every handler ran, the slow ones too.
            Assert.True(queue.Publish("a.b", "1").Wait(TimeSpan.FromSeconds(5)));
            got.Sort();
            Assert.Equal(new[] { "first 1", "first 1", "second 1" }, got);

            queue.Unsubscribe("*", first);
            got.Clear();
            Assert.True(queue.Publish("a.b", "2").Wait(TimeSpan.FromSeconds(5)));
            got.Sort();
            Assert.Equal(new[] { "first 2", "second 2" }, got);
        }

        [Fact]
        public void ConnectAndDisconnectRaiseEventsAndRefuseToRepeat()
        {
            var queue = new MemoryQueue();
            var events = new List<string>();
            queue.Connected += (s, e) => events.Add("connected");
            queue.Disconnected += (s, e) => events.Add("disconnected");

            queue.Connect();
            Assert.True(queue.IsConnected);
            Assert.Throws<InvalidOperationException>(() => queue.Connect());
            queue.Disconnect();
            Assert.False(queue.IsConnected);
            Assert.Throws<InvalidOperationException>(() => queue.Disconnect());
            Assert.Equal(new[] { "connected", "disconnected" }, events);
        }
    }
}
