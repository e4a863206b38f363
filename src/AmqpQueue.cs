/*
 * Bridges a RabbitMQ topic exchange named "pulse" to local handlers. Connect builds the
 * connection, channel, exchange, queue and binding, then starts a background thread that polls the
 * queue and republishes each message into a private MemoryQueue, where Subscribe and Unsubscribe
 * register handlers. Publish sends on the same channel from a pool task, and both paths lock the
 * channel object. Disconnect, which also runs when the broker connection shuts down, stops and
 * joins the poller before disposing the channel and connection.
 */
namespace Pulse.IO
{
    using System;
    using System.Threading;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using RabbitMQ.Client;
    using RabbitMQ.Client.Exceptions;
    using RabbitMQ.Client.Events;
    using Neudesic.Data;
    using System.Collections.Generic;
    using Neudesic.Diagnostics;

    public class AmqpQueue : IQueue
    {
        private string _queueName;
        private bool _exclusive;
        private bool _durable;
        private string _connectionString;
        private Thread _worker;
        /// <summary>
        /// Volatile so the poller thread sees the flag that Disconnect sets on another thread;
        /// Connect clears it so a later reconnect polls again.
        /// </summary>
        private volatile bool _stopping = false;
        /// <summary>
        /// Local fan-out for received messages; only its Subscribe, Unsubscribe and Publish are
        /// used, so its own connected state does not matter.
        /// </summary>
        private MemoryQueue _queue = new MemoryQueue();

        public AmqpQueue(string connectionString, string queueName, bool exclusive, bool durable)
        {
            // Only the connection string is checked, and null, empty or whitespace-only values are
            // rejected; queueName is stored as given.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new ArgumentException("connectionString must not be null");
            }
            _connectionString = connectionString;
            _queueName = queueName;
            _exclusive = exclusive;
            _durable = durable;
        }

        private AmqpQueue() { }

        /// <summary>
        /// Runs on the background thread until _stopping is set or an exception is thrown; after
        /// any exception it traces, the thread ends and polling does not restart.
        /// </summary>
        private void worker()
        {
            try
            {
                while (true)
                {
                    if (_stopping)
                    {
                        break;
                    }

                    BasicGetResult r = null;

                    // Serializes channel use with Publish tasks; BasicGet with autoAck true
                    // removes the message from the broker when it is fetched, so it is not
                    // redelivered even if local dispatch fails.
                    lock (_channel)
                    {
                        r = _channel.BasicGet(_queueName, true);
                    }

                    if (r != null)
                    {
                        var message = Encoding.UTF8.GetString(r.Body);
                        Diag.Utility.Trace(System.Diagnostics.TraceEventType.Verbose, (int)Diag.TraceIds.AmqpQueue, null, null, "message recieved from queue: {0}", message);
                        // Dots in topics are sent as underscores, and underscores and "%" escaped, so
                        // they are converted back here; "events_42" becomes "events.42" before the
                        // local dispatch.
                        _queue.Publish(r.RoutingKey.Replace("_", ".").Replace("%5F", "_").Replace("%25", "%"), message);
                        // After a message it only yields the time slice, so a backlog drains
                        // without the 100 ms pause.
                        Thread.Sleep(0);
                    }
                    else
                    {
                        // The queue was empty, so it waits 100 ms, which makes an idle queue cost
                        // about ten broker round trips per second.
                        Thread.Sleep(100);
                    }
                }
            }
            catch (OperationInterruptedException ex)
            {
                Diag.Utility.Trace(System.Diagnostics.TraceEventType.Warning, (int)Diag.TraceIds.AmqpQueue, ex, null, "OperationInterruptedException in AmqpQueue.worker()");
            }
            catch (Exception ex)
            {
                Diag.Utility.Trace(System.Diagnostics.TraceEventType.Error, (int)Diag.TraceIds.AmqpQueue, ex, null, "exception in AmqpQueue.worker()");
            }
        }

        /// <summary>
        /// Connects, declares the exchange and queue, and binds them; any failure closes the
        /// connection and is rethrown as QueueConnectException with the cause attached.
        /// </summary>
        private void createChannel()
        {
            try
            {
                var factory = new ConnectionFactory();
                // Host, user name, password and the HA option all come from the connection string;
                // blank credentials leave the factory defaults in place.
                var ub = new RabbitMQUrlBuilder(_connectionString);
                factory.Protocol = Protocols.DefaultProtocol;
                factory.HostName = ub.Host;
                factory.RequestedHeartbeat = 10;
                if (!string.IsNullOrWhiteSpace(ub.Username))
                {
                    factory.UserName = ub.Username;
                }

                if (!string.IsNullOrWhiteSpace(ub.Password))
                {
                    factory.Password = ub.Password;
                }

                _connection = factory.CreateConnection();
                // Attached before the channel exists; if the connection drops during setup,
                // Disconnect returns at once because _connected is still false.
                _connection.ConnectionShutdown += new EventHandler<ShutdownEventArgs>(_connection_ConnectionShutdown);
                _channel = _connection.CreateModel();
                // On a topic exchange the "*" binding below matches only routing keys of exactly
                // one dot-free word, which is why Publish turns dots into underscores.
                _channel.ExchangeDeclare("pulse", "topic");
                Dictionary<string, object> args =  new Dictionary<string, object>();
                if ((ub != null) && (ub.XHaPolicy == XHaPolicy.All))
                {
                    args["x-ha-policy"] = "all"; 
                }
                // autoDelete is always true; durable and exclusive come from the constructor.
                _channel.QueueDeclare(_queueName, _durable, _exclusive, true, args);
                _channel.QueueBind(_queueName, "pulse", "*");
            }
            catch (Exception ex)
            {
                if (_connection != null)
                {
                    _connection.Dispose();
                }
                throw new QueueConnectException("Unable to connect to queue", ex);
            }
        }

        void _connection_ConnectionShutdown(object sender, ShutdownEventArgs reason)
        {
            this.Disconnect();
        }

        public event EventHandler Connected;
        public event EventHandler Disconnected;
        
        private bool _connected;
        private object _connectLock = new object();
        public bool IsConnected
        {
            get { return _connected; }
        }

        private IConnection _connection;
        private IModel _channel;

        /// <summary>
        /// Not guarded by _connectLock. The channel has to exist before the worker starts, because
        /// the worker locks on _channel.
        /// </summary>
        public void Connect()
        {
            if (_connected)
            {
                throw new InvalidOperationException("Already connected");
            }

            createChannel();

            _stopping = false;
            _worker = new Thread(worker);
            _worker.IsBackground = true;
            _worker.Start();

            _connected = true;

            if (Connected != null)
            {
                Connected(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Only the first caller after Connect gets past the lock; later or concurrent calls return
        /// silently, with no exception.
        /// </summary>
        public void Disconnect()
        {
            lock (_connectLock)
            {
                if (!_connected)
                {
                    return;
                }

                _connected = false;
            }
            Diag.Utility.Trace(System.Diagnostics.TraceEventType.Verbose, (int)Diag.TraceIds.AmqpQueue, null, null, "Disconnecting queue. Stacktrace: {0}", 
                new System.Diagnostics.StackTrace().ToString());

            // The worker is stopped and joined before disposal so it never calls BasicGet on a
            // disposed channel; the join can wait up to one 100 ms sleep.
            _stopping = true;
            _worker.Join();
            _channel.Dispose();
            _connection.Dispose();

            if (Disconnected != null)
            {
                Disconnected(this, EventArgs.Empty);
            }
        }

        public void Subscribe(string filter, Action<string> handler)
        {
            _queue.Subscribe(filter, handler);
        }

        public void Unsubscribe(string filter, Action<string> handler)
        {
            _queue.Unsubscribe(filter, handler);
        }

        /// <summary>
        /// Returns an already started pool task that does not fault: any error, including a call
        /// before Connect while _channel is null, is only traced at Verbose level.
        /// </summary>
        public Task Publish(string to, string message)
        {
            var t = new Task(() =>
            {
                try
                {
                    var props = _channel.CreateBasicProperties();
                    props.ContentType = "text/plain";
                    props.DeliveryMode = 2;

                    lock (_channel)
                    {
                        // Escapes "%" first, then "_", then turns "." into "_", so "events.a_b"
                        // goes out as "events_a%5Fb", a single word that the "*" binding matches.
                        _channel.BasicPublish("pulse", to.Replace("%", "%25").Replace("_", "%5F").Replace(".", "_"), props, Encoding.UTF8.GetBytes(message));
                    }
                }
                catch (Exception ex)
                {
                    Diag.Utility.Trace(System.Diagnostics.TraceEventType.Verbose, (int)Diag.TraceIds.AmqpQueue, ex, null, "Error sending to queue");
                }
            });

            t.Start();
            return t;
        }
    }
}
