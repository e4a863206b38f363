/*
 * In-process IQueue that keeps handlers in a list with their filters, and Publish runs each
 * matching handler on its own task. Connect and Disconnect only flip a flag and raise events, and
 * Subscribe, Unsubscribe and Publish work whether or not it is connected.
 */
namespace Pulse.IO
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public class MemoryQueue : IQueue
    {
        private class HandlerEntry
        {
            public string Filter;
            public Action<string> Handler;
        }

        public void Subscribe(string filter, Action<string> handler)
        {
            lock (_handlers)
            {
                _handlers.Add(new HandlerEntry { Filter = filter, Handler = handler });
            }
        }

        public void Unsubscribe(string filter, Action<string> handler)
        {
            lock (_handlers)
            {
                // Removes all entries with both this filter and an equal delegate; a pair that was
                // never subscribed is ignored.
                _handlers.RemoveAll(x => x.Filter == filter &&
                    x.Handler == handler);
            }
        }

        public Task Publish(string to, string message)
        {
            var t = new Task(() =>
            {
                lock (_handlers)
                {
                    foreach (var h in _handlers)
                    {
                        // No wildcard parsing is done: publishing "events.42" reaches the filters
                        // "events.42" and "*" but not "events.*".
                        if (to == h.Filter || h.Filter == "*")
                        {
                            // Each handler task is attached to the publishing task, so the
                            // returned task completes only after every handler has run and carries
                            // their exceptions; handlers run on other threads, not under the lock.
                            Task.Factory.StartNew(delegate(object e) { ((Action<string>)e)(message); }, h.Handler, TaskCreationOptions.AttachedToParent);
                        }
                    }
                }
            });

            t.Start();
            return t;
        }

        private List<HandlerEntry> _handlers = new List<HandlerEntry>();

        private bool _connected;
        public bool IsConnected
        {
            get { return _connected; }
        }

        public event EventHandler Connected;
        public event EventHandler Disconnected;

        public void Connect()
        {
            if (_connected)
            {
                throw new InvalidOperationException("Already connected");
            }

            _connected = true;

            if (Connected != null)
            {
                Connected(this, EventArgs.Empty);
            }
        }

        public void Disconnect()
        {
            if (!_connected)
            {
                // Throws here, unlike AmqpQueue.Disconnect, which returns quietly.
                throw new InvalidOperationException("Not connected");
            }

            _connected = false;

            if (Disconnected != null)
            {
                Disconnected(this, EventArgs.Empty);
            }
        }
    }
}
