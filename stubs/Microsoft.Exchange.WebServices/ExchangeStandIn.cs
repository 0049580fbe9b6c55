// Stand-in for an Exchange server: the in-process mailbox store that every ExchangeService of
// the process shares, with its streaming-notification fan-out. Not the real EWS Managed API.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>
    /// Set-up of the stand-in. The mailboxes that exist are the addresses listed, separated by
    /// commas, in the environment variable EWS_MAILBOXES (read on each lookup).
    /// </summary>
    public static class ExchangeStandIn
    {
        internal static readonly object Lock = new object();
        private static readonly Dictionary<string, Mailbox> s_boxes = new Dictionary<string, Mailbox>(StringComparer.OrdinalIgnoreCase);
        internal static readonly List<StreamingSubscription> Subscriptions = new List<StreamingSubscription>();

        /// <summary>Drops every open streaming connection that watches this mailbox, as a broken
        /// network would: each raises OnDisconnect with an exception carrying the message.</summary>
        public static void DropConnections(string address, string message)
        {
            List<StreamingSubscriptionConnection> dropped;
            lock (Lock)
            {
                dropped = Subscriptions.Where(s => s.Box.Address.Equals(address, StringComparison.OrdinalIgnoreCase) && s.Connection != null && s.Connection.IsOpen)
                    .Select(s => s.Connection).Distinct().ToList();
            }
            foreach (var connection in dropped)
            {
                connection.Disconnect(new ServiceRequestException(message));
            }
        }

        internal static bool Holds(string address)
        {
            lock (Lock) return Find(address) != null;
        }

        internal static Mailbox Find(string address)
        {
            string listed = Environment.GetEnvironmentVariable("EWS_MAILBOXES") ?? "";
            if (address == null || !listed.Split(',').Any(a => a.Trim().Equals(address, StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }
            Mailbox box;
            if (!s_boxes.TryGetValue(address, out box))
            {
                box = new Mailbox { Address = address };
                s_boxes[address] = box;
            }
            return box;
        }

        internal static string EwsUrl(string address)
        {
            return "https://mail." + address.Substring(address.IndexOf('@') + 1) + "/EWS/Exchange.asmx";
        }

        internal static string NewId()
        {
            // EWS-style ids: base64 of a binary entry id, so they may hold '/' and '+'.
            byte[] raw = new byte[48];
            new Random(Guid.NewGuid().GetHashCode()).NextBytes(raw);
            return "AAMkA" + Convert.ToBase64String(raw);
        }

        /// <summary>Reports an Inbox change to the open connections subscribed to it.</summary>
        internal static void Raise(Mailbox box, EventType type, string itemId, string oldItemId)
        {
            foreach (var s in Subscriptions.Where(s => s.Box == box && s.Types.Contains(type) && s.Connection != null && s.Connection.IsOpen))
            {
                var ev = new ItemEvent(type, itemId == null ? null : new ItemId(itemId), oldItemId == null ? null : new ItemId(oldItemId));
                s.Connection.Deliver(s, ev);
            }
        }
    }

    internal class Mailbox
    {
        public string Address;
        public readonly List<StoredItem> Items = new List<StoredItem>();

        public StoredItem Get(string id)
        {
            var item = Items.FirstOrDefault(i => i.Id == id);
            if (item == null)
            {
                throw new ServiceResponseException(ServiceError.ErrorItemNotFound, "The specified object was not found in the store.");
            }
            return item;
        }
    }

    internal class StoredItem
    {
        public string Id;
        public WellKnownFolderName Folder;
        public string Subject;
        public bool IsRead;
        public List<string> To = new List<string>();
        public List<FileAttachment> Attachments = new List<FileAttachment>();
        public Dictionary<string, object> Props = new Dictionary<string, object>();
    }
}
