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
        public void ConnectDeliversEventsFromTheBackingQueueUntilDisconnect()
        {
            var json = "{\"connectionId\":\"alice\",\"entityId\":\"42\",\"data\":\"remote\"}";
            _broker.Connect();
            Assert.True(_queue.Publish("events", json).Wait(TimeSpan.FromSeconds(5)));
            _delivered.Sort();
            Assert.Equal(new[] { "bob remote", "carol remote" }, _delivered);

            _delivered.Clear();
            _broker.Disconnect();
            Assert.True(_queue.Publish("events", json).Wait(TimeSpan.FromSeconds(5)));
            Assert.Empty(_delivered);
        }
    }
}
