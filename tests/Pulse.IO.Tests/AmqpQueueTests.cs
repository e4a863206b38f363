namespace Pulse.IO.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics;
    using Xunit;

    /// <summary>
    /// Runs against the local broker; each queue and topic has a name of its own, since every queue
    /// bound to the "pulse" exchange sees every message.
    /// </summary>
    public class AmqpQueueTests : IDisposable
    {
        private const string Url = "amqp://guest:guest@localhost/";
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly ConcurrentBag<AmqpQueue> _queues = new ConcurrentBag<AmqpQueue>();

        private AmqpQueue newQueue(string url = Url)
        {
            var queue = new AmqpQueue(url, "pulse-test-" + Guid.NewGuid().ToString("N"), true, false);
            _queues.Add(queue);
            return queue;
        }

        private static string newTopic()
        {
            return "t" + Guid.NewGuid().ToString("N") + ".x";
        }

        public void Dispose()
        {
            foreach (var queue in _queues)
            {
                queue.Disconnect();
            }
        }

        [Fact]
        public void ConnectChecksTheConnectionString()
        {
            var queue = newQueue(Url + "?x-ha-policy=all");
            var connected = false;
            queue.Connected += (s, e) => connected = true;
            queue.Connect();
            Assert.True(connected && queue.IsConnected);

            Assert.Throws<ArgumentException>(() => new AmqpQueue(" ", "q", true, false));
            var ex = Assert.Throws<QueueConnectException>(() => newQueue("amqp://guest:wrong@localhost/").Connect());
            Assert.NotNull(ex.InnerException);
        }

        [Fact]
        public void DottedTopicReachesItsSubscribersOnAnotherQueue()
        {
            var sender = newQueue();
            var receiver = newQueue();
            var topic = newTopic();
            var got = new BlockingCollection<string>();
            receiver.Subscribe(topic, got.Add);
            sender.Connect();
            receiver.Connect();

            sender.Publish(topic, "hello");
            Assert.True(got.TryTake(out var message, Wait));
            Assert.Equal("hello", message);
        }

        [Fact]
        public void DisconnectIsQuietTheSecondTimeAndConnectResumes()
        {
            var queue = newQueue();
            var topic = newTopic();
            var got = new BlockingCollection<string>();
            var disconnects = 0;
            queue.Subscribe(topic, got.Add);
            queue.Disconnected += (s, e) => disconnects++;

            queue.Connect();
            queue.Disconnect();
            queue.Disconnect();
            Assert.Equal(1, disconnects);
            Assert.False(queue.IsConnected);

            queue.Connect();
            queue.Publish(topic, "again");
            Assert.True(got.TryTake(out var message, Wait));
            Assert.Equal("again", message);
        }

        [Fact]
        public void BrokerClosingTheConnectionDisconnectsTheQueue()
        {
            var queue = newQueue();
            var disconnected = new BlockingCollection<bool>();
            queue.Disconnected += (s, e) => disconnected.Add(true);
            queue.Connect();

            using (var ctl = Process.Start("rabbitmqctl", "close_all_connections test"))
            {
                Assert.True(ctl.WaitForExit(60000));
                Assert.Equal(0, ctl.ExitCode);
            }

            // Disconnect runs on the client's connection thread, so closing the channel there waits
            // out the client's close timeout (about 10 s) before Disconnected is raised.
            Assert.True(disconnected.TryTake(out _, TimeSpan.FromSeconds(30)));
            Assert.False(queue.IsConnected);
        }
    }
}
