// Stand-in for the EWS Managed API's streaming notifications: subscriptions on the in-process
// store, and connections that raise their events on a background thread. Not the real library.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum EventType { NewMail, Deleted, Modified, Moved }

    public class NotificationEvent
    {
        internal NotificationEvent(EventType eventType) { EventType = eventType; }
        public EventType EventType { get; }
    }

    public sealed class ItemEvent : NotificationEvent
    {
        internal ItemEvent(EventType eventType, ItemId itemId, ItemId oldItemId) : base(eventType)
        {
            ItemId = itemId;
            OldItemId = oldItemId;
        }
        public ItemId ItemId { get; }
        public ItemId OldItemId { get; }
        public override string ToString() { return EventType + " " + (ItemId ?? OldItemId); }
    }

    public sealed class NotificationEventArgs : EventArgs
    {
        internal NotificationEventArgs(StreamingSubscription subscription, IEnumerable<NotificationEvent> events)
        {
            Subscription = subscription;
            Events = events;
        }
        public StreamingSubscription Subscription { get; }
        public IEnumerable<NotificationEvent> Events { get; }
    }

    public sealed class SubscriptionErrorEventArgs : EventArgs
    {
        internal SubscriptionErrorEventArgs(StreamingSubscription subscription, Exception exception)
        {
            Subscription = subscription;
            Exception = exception;
        }
        public StreamingSubscription Subscription { get; }
        public Exception Exception { get; }
    }

    public sealed class StreamingSubscription
    {
        private readonly ExchangeService m_service;
        internal readonly Mailbox Box;
        internal readonly HashSet<EventType> Types;
        internal StreamingSubscriptionConnection Connection;

        internal StreamingSubscription(ExchangeService service, Mailbox box, IEnumerable<EventType> types)
        {
            m_service = service;
            Box = box;
            Types = new HashSet<EventType>(types);
        }

        public void Unsubscribe()
        {
            m_service.Execute("Unsubscribe", box =>
            {
                ExchangeStandIn.Subscriptions.Remove(this);
                if (Connection != null) Connection.Subscriptions.Remove(this);
                return 0;
            });
        }
    }

    public sealed class StreamingSubscriptionConnection
    {
        public delegate void NotificationEventDelegate(object sender, NotificationEventArgs args);
        public delegate void SubscriptionErrorDelegate(object sender, SubscriptionErrorEventArgs args);

        public event NotificationEventDelegate OnNotificationEvent;
        /// <summary>
        /// Nothing in this stub raises OnSubscriptionError, unlike the real connection, which
        /// raises it when a subscription fails on the server.
        /// </summary>
        public event SubscriptionErrorDelegate OnSubscriptionError;
        public event SubscriptionErrorDelegate OnDisconnect;

        internal readonly List<StreamingSubscription> Subscriptions = new List<StreamingSubscription>();
        private readonly int m_lifetimeMinutes;
        private Timer m_lifetime;
        private Task m_tail = Task.FromResult(0);
        private List<NotificationEvent> m_waiting;
        internal bool IsOpen;

        /// <summary>
        /// The service is not kept and lifetime is not checked here; the real constructor throws
        /// ArgumentOutOfRangeException for a lifetime outside 1 to 30 minutes.
        /// </summary>
        public StreamingSubscriptionConnection(ExchangeService service, int lifetime)
        {
            m_lifetimeMinutes = lifetime;
        }

        public IEnumerable<StreamingSubscription> CurrentSubscriptions
        {
            get { lock (ExchangeStandIn.Lock) { return Subscriptions.ToList(); } }
        }

        public void AddSubscription(StreamingSubscription subscription)
        {
            lock (ExchangeStandIn.Lock)
            {
                subscription.Connection = this;
                Subscriptions.Add(subscription);
            }
        }

        /// <summary>Opens the stream; when its lifetime ends it closes and raises OnDisconnect
        /// without an exception, as the server does.</summary>
        public void Open()
        {
            lock (ExchangeStandIn.Lock)
            {
                if (Subscriptions.Count == 0)
                {
                    throw new ServiceLocalException("You must add at least one subscription to this connection before it can be opened.");
                }
                IsOpen = true;
                m_lifetime = new Timer(_ => Disconnect(null), null, TimeSpan.FromMinutes(m_lifetimeMinutes), Timeout.InfiniteTimeSpan);
            }
        }

        public void Close()
        {
            lock (ExchangeStandIn.Lock)
            {
                IsOpen = false;
                if (m_lifetime != null) m_lifetime.Dispose();
            }
        }

        internal void Disconnect(Exception exception)
        {
            Close();
            Post(() => OnDisconnect?.Invoke(this, new SubscriptionErrorEventArgs(null, exception)));
        }

        /// <summary>Events that come while an earlier batch is still being handled wait, and are
        /// raised together as the next batch, as the server sends them in one response.</summary>
        internal void Deliver(StreamingSubscription subscription, NotificationEvent ev)
        {
            lock (Subscriptions)
            {
                if (m_waiting != null)
                {
                    m_waiting.Add(ev);
                    return;
                }
                var batch = m_waiting = new List<NotificationEvent> { ev };
                Post(() =>
                {
                    lock (Subscriptions) m_waiting = null;
                    OnNotificationEvent?.Invoke(this, new NotificationEventArgs(subscription, batch));
                });
            }
        }

        /// <summary>Raises events one after another, in order, off the caller's thread.</summary>
        private void Post(Action raise)
        {
            lock (Subscriptions)
            {
                m_tail = m_tail.ContinueWith(_ => raise(), TaskScheduler.Default);
            }
        }
    }
}
