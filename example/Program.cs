namespace Pulse.IO.Example
{
    using System;
    using System.Threading;

    /// <summary>
    /// Routes one event through an EventBroker over an AmqpQueue and prints what the broker sends back.
    /// Usage: dotnet run --project example -- [amqp://user:password@host/]
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            var url = args.Length > 0 ? args[0] : "amqp://guest:guest@localhost/";
            var queue = new AmqpQueue(url, "pulse-example-" + Guid.NewGuid().ToString("N"), true, false);
            try
            {
                queue.Connect();
            }
            catch (QueueConnectException ex)
            {
                Console.Error.WriteLine("{0}: {1}", ex.Message, ex.InnerException.Message);
                return 1;
            }

            // Counts down once for the event back from the broker and once for its delivery to bob.
            var received = new CountdownEvent(2);
            queue.Subscribe("*", message =>
            {
                Console.WriteLine("from broker: {0}", message);
                received.Signal();
            });

            var broker = new EventBroker(queue, (connectionId, e) =>
            {
                Console.WriteLine("to {0}: {1}", connectionId, e.Data);
                received.Signal();
            });
            broker.Connect();
            broker.Subscribe(new EventSubscription { EntityId = "42", ConnectionId = "alice" });
            broker.Subscribe(new EventSubscription { EntityId = "42", ConnectionId = "bob" });
            broker.Publish(new Event { EntityId = "42", ConnectionId = "alice", Data = "hello" });

            var cameBack = received.Wait(TimeSpan.FromSeconds(10));
            if (!cameBack)
            {
                Console.Error.WriteLine("the event did not come back from the broker");
            }

            broker.Disconnect();
            queue.Disconnect();
            return cameBack ? 0 : 1;
        }
    }
}
