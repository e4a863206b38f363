/*
 * Routes Events between client connections by entity id. Subscriptions are indexed twice, by
 * entity for delivery and by connection for bulk removal, and one lock guards both maps. Publish
 * writes the Event as JSON to the backing queue. While connected, it comes back through the "*"
 * subscription, is deserialized, and goes to the publisher callback for every subscriber to that
 * entity except the sending connection.
 */
namespace Pulse.IO
{
    #region Namespaces

    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    #endregion

    public class EventBroker
    {
        #region Constructors

        public EventBroker(IQueue backingQueue, Action<string, Event> publisher)
        {
            this._backingQueue = backingQueue;
            this._publisher = publisher;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Publish sends on "events.&lt;entityId&gt;", and a queue matches only exact topics or "*",
        /// so this listens on "*". While connected, local subscribers get events from the backing
        /// queue alone, as it hands this broker's own events back too.
        /// </summary>
        public void Connect()
        {
            this._backingQueue.Subscribe("*", this.onMessagePublished);
            this._connected = true;
        }

        public void Disconnect()
        {
            this._backingQueue.Unsubscribe("*", this.onMessagePublished);
            this._connected = false;
        }

        /// <summary>
        /// Duplicates are not checked, so subscribing the same pair twice delivers each event to it
        /// twice until Unsubscribe, which removes both copies.
        /// </summary>
        public void Subscribe(EventSubscription subscription)
        {
            lock (this._subscriptionLock)
            {
                if (!this._entitySubscriptions.ContainsKey(subscription.EntityId))
                {
                    this._entitySubscriptions[subscription.EntityId] = new List<EventSubscription>();
                }
                this._entitySubscriptions[subscription.EntityId].Add(subscription);

                if (!this._connectionSubscriptions.ContainsKey(subscription.ConnectionId))
                {
                    this._connectionSubscriptions[subscription.ConnectionId] = new List<EventSubscription>();
                }
                this._connectionSubscriptions[subscription.ConnectionId].Add(subscription);
            }
        }

        /// <summary>
        /// The connection must have subscriptions, or the lookup throws KeyNotFoundException; the
        /// list is copied because Unsubscribe edits and may remove it, and the lock is re-entered
        /// there.
        /// </summary>
        public void UnsubscribeConnection(string connectionId)
        {
            lock (this._subscriptionLock)
            {
                foreach (var s in this._connectionSubscriptions[connectionId].ToList())
                {
                    this.Unsubscribe(s);
                }
            }
        }

        /// <summary>
        /// Removes every entry for this connection and entity pair from both maps and drops emptied
        /// lists, so a later event for the entity finds no key; an unknown pair throws
        /// KeyNotFoundException.
        /// </summary>
        public void Unsubscribe(EventSubscription subscription)
        {
            lock (this._subscriptionLock)
            {
                this._entitySubscriptions[subscription.EntityId].RemoveAll(x => x.ConnectionId == subscription.ConnectionId);
                this._connectionSubscriptions[subscription.ConnectionId].RemoveAll(x => x.EntityId == subscription.EntityId);
                if (this._entitySubscriptions[subscription.EntityId].Count == 0)
                {
                    this._entitySubscriptions.Remove(subscription.EntityId);
                }

                if (this._connectionSubscriptions[subscription.ConnectionId].Count == 0)
                {
                    this._connectionSubscriptions.Remove(subscription.ConnectionId);
                }
            }
        }

        public void Publish(Event e)
        {
            this._backingQueue.Publish(this.getTopic(e), JsonConvert.SerializeObject(e));
            // Delivers directly to local subscribers unless the backing queue does.
            if (!this._connected)
            {
                this.onEventPublished(e);
            }
        }

        private string getTopic(Event e)
        {
            // EntityId "42" gives "events.42".
            return "events." + e.EntityId;
        }

        /// <summary>
        /// Runs on a backing-queue handler task; message is the JSON that Publish wrote.
        /// </summary>
        private void onMessagePublished(string message)
        {
            var e = JsonConvert.DeserializeObject<Event>(message);
            this.onEventPublished(e);
        }

        private void onEventPublished(Event e)
        {
            try
            {
                lock (this._subscriptionLock)
                {
                    // An entity with no subscribers has no key, so the lookup throws and the catch
                    // below turns that into no delivery; the publisher callback runs while the
                    // lock is held.
                    foreach (var s in this._entitySubscriptions[e.EntityId])
                    {
                        // Skips the connection that raised the event, so a sender does not receive
                        // its own event.
                        if (e.ConnectionId != s.ConnectionId)
                        {
                            this._publisher(s.ConnectionId, e);
                        }
                    }
                }
            }
            catch (KeyNotFoundException) { }
        }

        #endregion

        #region Fields

        private Action<string, Event> _publisher;
        private IQueue _backingQueue;
        /// <summary>
        /// Volatile because Publish reads it on caller threads while Connect and Disconnect set it.
        /// </summary>
        private volatile bool _connected;
        private object _subscriptionLock = new object();
        private Dictionary<string, List<EventSubscription>> _entitySubscriptions = new Dictionary<string, List<EventSubscription>>();
        private Dictionary<string, List<EventSubscription>> _connectionSubscriptions = new Dictionary<string, List<EventSubscription>>();

        #endregion
    }
}
