namespace Pulse.IO.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using Xunit;

    public class EventBrokerTests
    {
        private readonly MemoryQueue _queue = new MemoryQueue();
        private readonly List<string> _delivered = new List<string>();
        private readonly EventBroker _broker;

        public EventBrokerTests()
        {
            _broker = new EventBroker(_queue, (connectionId, e) => { lock (_delivered) { _delivered.Add(connectionId + " " + e.Data); } });
            foreach (var connectionId in new[] { "alice", "bob", "carol" })
            {
                _broker.Subscribe(new EventSubscription { EntityId = "42", ConnectionId = connectionId });
            }
        }

        [Fact]
        public void PublishReachesOtherSubscribersAndTheBackingQueue()
        {
            var sent = new List<string>();
            var sentEvent = new ManualResetEventSlim();
            _queue.Subscribe("events.42", m => { sent.Add(m); sentEvent.Set(); });

            _broker.Publish(new Event { EntityId = "42", ConnectionId = "alice", Data = "hello" });
            Assert.Equal(new[] { "bob hello", "carol hello" }, _delivered);
            Assert.True(sentEvent.Wait(TimeSpan.FromSeconds(5)));
            Assert.Equal(new[] { "{\"connectionId\":\"alice\",\"entityId\":\"42\",\"data\":\"hello\"}" }, sent);

            _delivered.Clear();
            _broker.Publish(new Event { EntityId = "7", ConnectionId = "alice", Data = "nobody" });
            _broker.Unsubscribe(new EventSubscription { EntityId = "42", ConnectionId = "bob" });
            _broker.UnsubscribeConnection("carol");
            _broker.Publish(new Event { EntityId = "42", ConnectionId = "bob", Data = "again" });
            Assert.Equal(new[] { "alice again" }, _delivered);
            Assert.Throws<KeyNotFoundException>(() => _broker.UnsubscribeConnection("carol"));
        }

        [Fact]
        public void ConnectDeliversEventsFromTheBackingQueueOnceUntilDisconnect()
        {
            // As another process's broker publishes it.
            var json = "{\"connectionId\":\"dave\",\"entityId\":\"42\",\"data\":\"remote\"}";
            _broker.Connect();
            Assert.True(_queue.Publish("events.42", json).Wait(TimeSpan.FromSeconds(5)));
            _delivered.Sort();
            Assert.Equal(new[] { "alice remote", "bob remote", "carol remote" }, _delivered);

            // The backing queue hands the broker's own event back, and it is delivered only once.
            _delivered.Clear();
            _broker.Publish(new Event { EntityId = "42", ConnectionId = "alice", Data = "local" });
            Assert.True(SpinWait.SpinUntil(() => { lock (_delivered) { return _delivered.Count >= 2; } }, TimeSpan.FromSeconds(5)));
            Assert.False(SpinWait.SpinUntil(() => { lock (_delivered) { return _delivered.Count > 2; } }, TimeSpan.FromMilliseconds(500)));
            _delivered.Sort();
            Assert.Equal(new[] { "bob local", "carol local" }, _delivered);

            _delivered.Clear();
            _broker.Disconnect();
            Assert.True(_queue.Publish("events.42", json).Wait(TimeSpan.FromSeconds(5)));
            Assert.Empty(_delivered);
        }
    }
}
