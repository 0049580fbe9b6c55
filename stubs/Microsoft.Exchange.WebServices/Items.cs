// Stand-in for the EWS Managed API's items, folders, views, property sets and search filters,
// working on ExchangeStandIn's in-process mailbox store. Not the real library.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>
    /// Only two of the real library's many well-known folders exist in this stub.
    /// </summary>
    public enum WellKnownFolderName { Inbox, DeletedItems }
    public enum BasePropertySet { IdOnly, FirstClassProperties }
    public enum MapiPropertyType { String }
    public enum ConflictResolutionMode { AutoResolve }
    public enum DeleteMode { HardDelete, MoveToDeletedItems }

    public sealed class ItemId
    {
        public ItemId(string uniqueId) { UniqueId = uniqueId; }
        public string UniqueId { get; }
        public static implicit operator ItemId(string uniqueId) { return new ItemId(uniqueId); }
        public override string ToString() { return UniqueId; }
    }

    public sealed class FolderId
    {
        internal WellKnownFolderName Name;
        public static implicit operator FolderId(WellKnownFolderName name) { return new FolderId { Name = name }; }
    }

    public abstract class PropertyDefinitionBase { }

    public sealed class ExtendedPropertyDefinition : PropertyDefinitionBase
    {
        public ExtendedPropertyDefinition(Guid propertySetId, string name, MapiPropertyType mapiType)
        {
            Key = propertySetId.ToString("B") + ":" + name + ":" + mapiType;
        }
        internal string Key { get; }
    }

    public sealed class ExtendedProperty
    {
        public ExtendedPropertyDefinition PropertyDefinition { get; internal set; }
        public object Value { get; internal set; }
    }

    public sealed class ExtendedPropertyCollection : Collection<ExtendedProperty> { }

    public sealed class PropertySet : Collection<PropertyDefinitionBase>
    {
        public PropertySet() { }
        /// <summary>
        /// The base property set is dropped here, so an item read through this stub always carries
        /// its subject, read flag, recipients and attachments; the real library, given IdOnly,
        /// loads only the id and throws when an unloaded property is read.
        /// </summary>
        public PropertySet(BasePropertySet basePropertySet) { }
    }

    public sealed class ItemView
    {
        public ItemView(int pageSize) { PageSize = pageSize; }
        public ItemView(int pageSize, int offset) { PageSize = pageSize; Offset = offset; }
        public int PageSize { get; }
        public int Offset { get; }
        public PropertySet PropertySet { get; set; }
    }

    public abstract class SearchFilter
    {
        internal abstract bool Matches(StoredItem item);

        public sealed class IsEqualTo : SearchFilter
        {
            private readonly ExtendedPropertyDefinition m_property;
            private readonly object m_value;
            public IsEqualTo(PropertyDefinitionBase propertyDefinition, object value)
            {
                m_property = (ExtendedPropertyDefinition)propertyDefinition;
                m_value = value;
            }
            internal override bool Matches(StoredItem item)
            {
                object v;
                return item.Props.TryGetValue(m_property.Key, out v) && Equals(v, m_value);
            }
        }
    }

    public sealed class FindItemsResults<T> : IEnumerable<T> where T : Item
    {
        internal FindItemsResults(ExchangeService service, IEnumerable<StoredItem> found, ItemView view)
        {
            var all = found.ToList();
            TotalCount = all.Count;
            // Each hit becomes an EmailMessage built with no property set, so view.PropertySet is
            // ignored and FindItems never returns extended properties in this stub; the real
            // library returns those the view asks for and gives each item its own type.
            Items = new Collection<T>(all.Skip(view.Offset).Take(view.PageSize).Select(i => (T)(Item)new EmailMessage(service, i, null)).ToList());
        }
        public Collection<T> Items { get; }
        public int TotalCount { get; }
        public IEnumerator<T> GetEnumerator() { return Items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class FileAttachment
    {
        public string Name { get; internal set; }
        public byte[] Content { get; internal set; }
    }

    public sealed class AttachmentCollection : Collection<FileAttachment>
    {
        public FileAttachment AddFileAttachment(string fileName)
        {
            var attachment = new FileAttachment { Name = Path.GetFileName(fileName), Content = File.ReadAllBytes(fileName) };
            Add(attachment);
            return attachment;
        }
    }

    public sealed class EmailAddressCollection : Collection<string> { }

    public class Item
    {
        public ItemId Id { get; internal set; }
    }

    public class EmailMessage : Item
    {
        private readonly ExchangeService m_service;
        private readonly Dictionary<string, object> m_setProps = new Dictionary<string, object>();

        public EmailMessage(ExchangeService service) { m_service = service; }

        internal EmailMessage(ExchangeService service, StoredItem stored, PropertySet props) : this(service)
        {
            Id = new ItemId(stored.Id);
            Subject = stored.Subject;
            IsRead = stored.IsRead;
            foreach (var to in stored.To) ToRecipients.Add(to);
            foreach (var a in stored.Attachments) Attachments.Add(a);
            // Extended properties come back only when asked for, in the order asked.
            foreach (var def in (props ?? new PropertySet()).OfType<ExtendedPropertyDefinition>())
            {
                object v;
                if (stored.Props.TryGetValue(def.Key, out v))
                {
                    ExtendedProperties.Add(new ExtendedProperty { PropertyDefinition = def, Value = v });
                }
            }
        }

        public string Subject { get; set; }
        public bool IsRead { get; set; }
        public EmailAddressCollection ToRecipients { get; } = new EmailAddressCollection();
        public AttachmentCollection Attachments { get; } = new AttachmentCollection();
        public ExtendedPropertyCollection ExtendedProperties { get; } = new ExtendedPropertyCollection();

        public void SetExtendedProperty(ExtendedPropertyDefinition extendedPropertyDefinition, object value)
        {
            m_setProps[extendedPropertyDefinition.Key] = value;
        }

        public static EmailMessage Bind(ExchangeService service, ItemId id)
        {
            return Bind(service, id, null);
        }

        public static EmailMessage Bind(ExchangeService service, ItemId id, PropertySet propertySet)
        {
            return service.Execute("GetItem", box => new EmailMessage(service, box.Get(id.UniqueId), propertySet));
        }

        /// <summary>Delivers a copy, with its extended properties, to each recipient's Inbox; a
        /// recipient without a mailbox gets nothing.</summary>
        public void Send()
        {
            m_service.Execute("CreateItem", box =>
            {
                foreach (string to in ToRecipients)
                {
                    Mailbox target = ExchangeStandIn.Find(to);
                    if (target == null) continue;
                    var copy = new StoredItem
                    {
                        Id = ExchangeStandIn.NewId(), Folder = WellKnownFolderName.Inbox, Subject = Subject,
                        To = ToRecipients.ToList(), Attachments = Attachments.ToList(), Props = new Dictionary<string, object>(m_setProps)
                    };
                    target.Items.Add(copy);
                    ExchangeStandIn.Raise(target, EventType.NewMail, copy.Id, null);
                }
                return 0;
            });
        }

        public void Update(ConflictResolutionMode conflictResolutionMode)
        {
            m_service.Execute("UpdateItem", box =>
            {
                StoredItem stored = box.Get(Id.UniqueId);
                bool changed = stored.IsRead != IsRead || m_setProps.Any(p => !stored.Props.ContainsKey(p.Key) || !Equals(stored.Props[p.Key], p.Value));
                stored.IsRead = IsRead;
                foreach (var p in m_setProps) stored.Props[p.Key] = p.Value;
                if (changed && stored.Folder == WellKnownFolderName.Inbox)
                {
                    ExchangeStandIn.Raise(box, EventType.Modified, stored.Id, null);
                }
                return 0;
            });
        }

        public void Delete(DeleteMode deleteMode)
        {
            m_service.Execute("DeleteItem", box =>
            {
                Folder.Remove(box, box.Get(Id.UniqueId), deleteMode);
                return 0;
            });
        }
    }

    public sealed class Folder
    {
        private ExchangeService m_service;
        private WellKnownFolderName m_name;

        public int TotalCount { get; private set; }

        public static Folder Bind(ExchangeService service, WellKnownFolderName name)
        {
            return service.Execute("GetFolder", box => new Folder
            {
                m_service = service, m_name = name, TotalCount = box.Items.Count(i => i.Folder == name)
            });
        }

        public FindItemsResults<Item> FindItems(ItemView view)
        {
            return m_service.Execute("FindItem", box => new FindItemsResults<Item>(m_service, box.Items.Where(i => i.Folder == m_name), view));
        }

        /// <summary>
        /// deleteSubFolders is ignored, since this store has no subfolders; in the real library
        /// true also removes the folder's subfolders.
        /// </summary>
        public void Empty(DeleteMode deleteMode, bool deleteSubFolders)
        {
            m_service.Execute("EmptyFolder", box =>
            {
                foreach (var item in box.Items.Where(i => i.Folder == m_name).ToList()) Remove(box, item, deleteMode);
                return 0;
            });
        }

        /// <summary>Moving to Deleted Items gives the item a new id there; a hard delete drops it.
        /// Either way an item that leaves the Inbox is reported with its old id.</summary>
        internal static void Remove(Mailbox box, StoredItem item, DeleteMode deleteMode)
        {
            string oldId = item.Id;
            bool fromInbox = item.Folder == WellKnownFolderName.Inbox;
            if (deleteMode == DeleteMode.MoveToDeletedItems && item.Folder != WellKnownFolderName.DeletedItems)
            {
                item.Folder = WellKnownFolderName.DeletedItems;
                item.Id = ExchangeStandIn.NewId();
                if (fromInbox) ExchangeStandIn.Raise(box, EventType.Moved, item.Id, oldId);
            }
            else
            {
                box.Items.Remove(item);
                if (fromInbox) ExchangeStandIn.Raise(box, EventType.Deleted, null, oldId);
            }
        }
    }
}
