/*
 * Keeps one Exchange Web Services handler per subscribed user and runs mailbox work through it:
 * subscribing and unsubscribing, forwarding change batches, sending voicemail or fax messages
 * tagged with custom extended properties, finding such messages by tag, setting their read state,
 * deleting them, and reading or emptying the Inbox. The constructor builds a root service and a
 * notification handler, and every later per-user handler receives that same notification handler.
 * The per-user dictionary is shared state guarded by one process-local mutex with a five-minute
 * wait. The subscription and item methods take it, while the Inbox count, latest-mail and
 * empty-Inbox methods do not. Helpers called while the lock is held take it again on the same
 * thread, which a Mutex allows as long as each wait is matched by its own release.
 */
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace NorreFen
{
    public class EwsManager
    {
        /// <summary>
        /// Chosen by the caller of subscribeUser and passed unchanged to the per-user handler.
        /// </summary>
        public enum eAuthType
        {
            DirectAuth,
            DomainAuth
        }

        private TraceListener m_trace;
        private NtfHandler m_ntfHandler;
        /// <summary>
        /// Keyed by username and holding the handler created in subscribeUser; entries leave only
        /// through unsubscribeUser or unsubscribeAllUsers.
        /// </summary>
        private Dictionary<string, NorreFen.EwsHandler> m_serviceDict;
        private bool m_isOnline;
        // app-auth
        private string m_serviceAccount;
        private string m_servicePassword;
        // service mode auth (msal)
        private string m_serviceAppId;
        private string m_servicetTntId;
        private string m_serviceClientSc;
        // auto-discover
        private string m_discoverUrl;
        /// <summary>
        /// Service taken from a handler built without a username; it backs the shared notification
        /// handler and receives log level changes.
        /// </summary>
        private ExchangeService m_rootService;
        private TraceFlags m_logLevel;
        /// <summary>
        /// Unnamed, so it only orders threads of this process; a thread that waits on it
        /// successfully must also release it, because ReleaseMutex from a thread that does not own
        /// it throws.
        /// </summary>
        private Mutex m_mutexLocker;
        /// <summary>
        /// Upper bound for every setLock wait; after 300000 ms without the lock, callers trace a
        /// timeout and skip their work.
        /// </summary>
        private int lockTimeoutMs;

        public EwsManager(TraceListener trace, NewEventDelegate newEv, DeleteEventDelegate deleteEv, ModifiedEventDelegate modifiedEv, ExcludeEventDelegate excludeEv, LostEventDelegate lostEv,
                          bool isOnline, string domain, string serviceAccount, string servicePassword, string serviceAppId, string serviceTntId, string serviceClientSc, string discoverUrl, int logLevel)
        {
            // ThreadPool: increase max threads
            ThreadPool.SetMaxThreads(5000, 10000);

            // increase concurrent connections limit
            System.Net.ServicePointManager.DefaultConnectionLimit = 5000;

            // The OR keeps whatever protocols are already enabled and adds TLS 1.1 and 1.2.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

            m_trace = trace;
            m_isOnline = isOnline;
            m_serviceAccount = serviceAccount;
            m_servicePassword = servicePassword;
            m_serviceAppId = serviceAppId;
            m_servicetTntId = serviceTntId;
            m_serviceClientSc = serviceClientSc;
            m_discoverUrl = discoverUrl;
            m_serviceDict = new Dictionary<string, NorreFen.EwsHandler>();
            // Stored once here so that handlers created later in subscribeUser start with the same
            // trace level.
            m_logLevel = intToTraceLevel(logLevel);
            m_mutexLocker = new Mutex();
            lockTimeoutMs = 300000; //5 min
            // The root service has to exist before the notification handler below is built,
            // because that handler receives it.
            m_rootService = new NorreFen.EwsHandler(m_trace, domain, m_isOnline, m_serviceAccount, m_servicePassword, m_serviceAppId, m_servicetTntId, m_serviceClientSc, m_discoverUrl, m_logLevel).getService();
            // The five event delegates reach the Exchange side only through this handler, which
            // subscribeUser passes to every per-user handler.
            m_ntfHandler = new NtfHandler(m_rootService,
                                            newEv,
                                            deleteEv,
                                            modifiedEv,
                                            excludeEv,
                                            lostEv);
        }

        /// <summary>
        /// True means the calling thread now owns the mutex and must call setUnlock; false after
        /// the timeout means it does not own it and must not release it.
        /// </summary>
        public bool setLock()
        {
            return m_mutexLocker.WaitOne(lockTimeoutMs);
        }

        public void setUnlock()
        {
            m_mutexLocker.ReleaseMutex();
        }

        public void subscribeUser(string username, string domain, eAuthType auth)
        {
            // The handler is built before the lock is taken; if the wait times out, it is only
            // traced and the handler is not stored.
            NorreFen.EwsHandler ewsHandler = new NorreFen.EwsHandler(this, m_trace, domain, m_isOnline, m_serviceAccount, m_servicePassword,
                                                                        m_serviceAppId, m_servicetTntId, m_serviceClientSc,
                                                                        m_discoverUrl, username, m_ntfHandler, m_logLevel, auth);
            // Dictionary.Add throws ArgumentException if the user is already subscribed; call
            // unsubscribeUser first to replace a handler. Only the Add takes the lock, so a slow
            // subscription does not hold up the other users.
            if (setLock() == true)
            {
                try
                {
                    m_serviceDict.Add(username, ewsHandler);
                }
                finally
                {
                    setUnlock();
                }
            }
            else
                m_trace.Trace("Error", "subscribeUser: Unable to set mutex due to timeout, user=" + username);
        }

        /// <summary>
        /// Maps the configured number to EWS trace flags: 1 gives requests and responses only, 2
        /// gives all, and 0 or any other value such as 5 gives None, so tracing ends up disabled.
        /// </summary>
        private TraceFlags intToTraceLevel(int logLevel)
        {
            TraceFlags outFlag = TraceFlags.None;
            switch (logLevel)
            {
                case 0:
                    outFlag = TraceFlags.None;
                    break;
                case 1:
                    outFlag=TraceFlags.EwsRequest|TraceFlags.EwsResponse;
                    break;
                case 2:
                    outFlag =TraceFlags.All;
                    break;
                default:
                    outFlag = TraceFlags.None;
                    break;
            }

            return outFlag;
        }

        public void updateLogLevel(int logLevel)
        {
            // The root service is switched before the lock is requested, so on a timeout the root
            // service has the new level while the per-user services keep the old one.
            m_logLevel = intToTraceLevel(logLevel);
            m_rootService.TraceFlags = m_logLevel;
            m_rootService.TraceEnabled = (m_logLevel != TraceFlags.None);
            // Changes every registered handler's service and the root one; the handlers are
            // walked under the lock, so subscribe and unsubscribe cannot change them meanwhile.
            if (setLock() == true)
            {
                try
                {
                    foreach (var item in m_serviceDict)
                    {
                        var service = item.Value.getService();
                        service.TraceFlags = m_logLevel;
                        service.TraceEnabled = (m_logLevel != TraceFlags.None);
                    }
                }
                finally
                {
                    setUnlock();
                }
            }
            else
                m_trace.Trace("Error", "updateLogLevel: Unable to set mutex due to timeout");
        }

        /// <summary>
        /// Holding the lock while the handler processes the batch means the handler cannot be
        /// removed by an unsubscribe in the meantime; an unknown user is traced and the batch is
        /// dropped.
        /// </summary>
        public void processChanges(string username, ArrayList items)
        {
            if (setLock() == true)
            {
                try
                {
                    if (!m_serviceDict.ContainsKey(username))
                    {
                        m_trace.Trace("Error", "processChanges: Unable to find service for username=" + username);
                        return;
                    }

                    NorreFen.EwsHandler ewsHandler = m_serviceDict[username];
                    if (ewsHandler != null)
                        ewsHandler.ProcessChanges(items);
                    else
                        m_trace.Trace("Error", "Unable to find Handler for username=" + username);
                }
                finally
                {
                    setUnlock();
                }
            }
            else
                m_trace.Trace("Error", "processChanges: Unable to set mutex due to timeout, user=" + username);
        }

        /// Get Original Bind
        private EmailMessage getMailMessage(ExchangeService service, ItemId itemId)
        {
            EmailMessage em;
            if (setLock() == true)
            {
                try
                {
                    // When this is reached from isItemAlreadyPresented, the thread already owns
                    // the mutex, so this wait succeeds at once and the matching release leaves the
                    // outer hold in place.
                    em = EmailMessage.Bind(service, itemId);
                }
                finally
                {
                    setUnlock();
                }
            }
            else
            {
                m_trace.Trace("Error", "getMailMessage(): Unable to set mutex due to timeout");
                return null;
            }

            return em;
        }

        /// <summary>
        /// The three GUIDs name the property sets of the custom properties written by addItem; the
        /// definitions built from them must match exactly for the search by VmId to find those
        /// messages.
        /// </summary>
        private static Guid vmIdPropId = new Guid("{69B65129-8C53-4836-A787-D31E014C4D40}");
        private static Guid mxSysIdPropId = new Guid("{10167C8F-5779-4284-995D-74C98CF8D8CD}");
        private static Guid userIdPropId = new Guid("{1D74BBCE-4A0C-425F-AA9B-B9CB20A98E2E}");

        /// <summary>
        /// Returns the Exchange unique id of the first Inbox item whose VmId property equals vmId,
        /// with its read state, or an empty string and false when the user is unknown, nothing
        /// matches or the lock times out.
        /// </summary>
        private string isItemAlreadyPresented(string vmId, string username, out bool isRead)
        {
            if (setLock() == true)
            {
                try
                {
                    if (!m_serviceDict.ContainsKey(username))
                    {
                        m_trace.Trace("Error", "isItemAlreadyPresented: Unable to find service for username=" + username);
                        isRead = false;
                        return "";
                    }
                    ExchangeService service = m_serviceDict[username].getService();

                    Microsoft.Exchange.WebServices.Data.SearchFilter sf = new Microsoft.Exchange.WebServices.Data.SearchFilter.IsEqualTo(getVmIdDef(), vmId);

                    // A one-item view with only ids keeps the search cheap, because only existence
                    // and the id are needed; the full bind afterwards is what supplies IsRead.
                    ItemView view = new ItemView(1);
                    view.PropertySet = new PropertySet(BasePropertySet.IdOnly);
                    FindItemsResults<Item> items = service.FindItems(Microsoft.Exchange.WebServices.Data.WellKnownFolderName.Inbox, sf, view);

                    if (items.Items.Count > 0)
                    {
                        var foundEmail = getMailMessage(service, items.Items[0].Id);
                        isRead = foundEmail.IsRead;

                        return items.Items[0].Id.UniqueId;
                    }
                }
                finally
                {
                    setUnlock();
                }
            }
            else
                m_trace.Trace("Error", "isItemAlreadyPresented: Unable to set mutex due to timeout, user=" + username);

            isRead = false;
            return "";
        }

        /// <summary>
        /// Returns normally when no tagged item is found, and also when its own lock wait times
        /// out; a found item is reported only as ItemExistsException carrying its id and read
        /// state.
        /// </summary>
        public void checkItemExists(string username, string vmId)
        {
            if (setLock() == true)
            {
                try
                {
                    bool recordRead = false;
                    // The nested lookup takes the same mutex again on this thread, so the outer
                    // hold is kept across the search and the exception.
                    var exchIdDupl = isItemAlreadyPresented(vmId, username, out recordRead);
                    if (exchIdDupl.Length > 0)
                    {
                        m_trace.Trace("Logic", "addItem: Item already exists vmId=" + vmId + " exchangeId=" + exchIdDupl);
                        throw new ItemExistsException("Item already exists", exchIdDupl, recordRead);
                    }
                }
                finally
                {
                    setUnlock();
                }
            }
            else
                m_trace.Trace("Error", "checkItemExists: Unable to set mutex due to timeout, user=" + username);
        }

        /// <summary>
        /// A new definition is built on each call, but with the same GUID, name and type, so writes
        /// and searches refer to one property.
        /// </summary>
        public static ExtendedPropertyDefinition getVmIdDef()
        {
             return new ExtendedPropertyDefinition(vmIdPropId, "VmId", MapiPropertyType.String);
        }

        public static ExtendedPropertyDefinition getMxSysIdDef()
        {
            return new ExtendedPropertyDefinition(mxSysIdPropId, "mxSysId", MapiPropertyType.String);
        }

        public static ExtendedPropertyDefinition getUserIdDef()
        {
            return new ExtendedPropertyDefinition(userIdPropId, "userId", MapiPropertyType.String);
        }

        /// <summary>
        /// The implicit values are UndefRec 0, VoiceMail 1 and Fax 2; addItem compares its integer
        /// argument against Fax.
        /// </summary>
        private enum eItemType
        {
            UndefRec,
            VoiceMail,
            Fax
        }

        /// <summary>
        /// Builds and sends a message to the user's own address, with the file attached and the
        /// three tags set, so isItemAlreadyPresented can later find it by vmId.
        /// </summary>
        public void addItem(string mxSysId, string vmId, string userId, string username, string domain, string from, string fileName, int itemType)
        {
            if (setLock() == true)
            {
                try
                {
                    if (!m_serviceDict.ContainsKey(username))
                    {
                        m_trace.Trace("Error", "updateItem: Unable to find service for username=" + username);
                        return;
                    }
                    // The message is created on the user's own service, so it is sent from that
                    // mailbox's connection.
                    EmailMessage email = new EmailMessage(m_serviceDict[username].getService());

                    string recipUser = buildEmail(username, domain);

                    email.ToRecipients.Add(recipUser);

                    string subVal = "Voicemail";
                    // Only 2 selects Fax; 0, 1 or any other number gives "Voicemail", so itemType
                    // 2 with from "5551" makes the subject "Fax from 5551".
                    if (itemType == (int)eItemType.Fax)
                        subVal = "Fax";
                    email.Subject = subVal + " from " + from;

                    email.Attachments.AddFileAttachment(fileName);
                    email.SetExtendedProperty(getVmIdDef(), vmId);
                    email.SetExtendedProperty(getMxSysIdDef(), mxSysId);
                    email.SetExtendedProperty(getUserIdDef(), userId);

                    // Send, unlike SendAndSaveCopy, keeps no copy in the sender's Sent Items.
                    email.Send();
                }
                finally
                {
                    setUnlock();
                }
            }
            else
                m_trace.Trace("Error", "addItem: Unable to set mutex due to timeout, user=" + username);
        }

        /// <summary>
        /// Adds the domain only when the name has no @: "u1" with "d1" gives "u1@d1", while "u1@d2"
        /// stays unchanged and the domain is ignored.
        /// </summary>
        private string buildEmail(string username, string domain)
        {
            var outEmail = username;
            if (username.IndexOf("@") == -1)
            {
                outEmail = outEmail + "@";
                outEmail += domain;
            }
            return outEmail;
        }
       
        /// <summary>
        /// Binds the item by its unique id and sets IsRead to readProp; AutoResolve lets the update
        /// go through even if the item changed on the server since the bind.
        /// </summary>
        public void updateItem(string username, string recordId, bool readProp)
        {
            try
            {
                if (setLock() == true)
                {
                    try
                    {
                        if (!m_serviceDict.ContainsKey(username))
                        {
                            m_trace.Trace("Error", "updateItem: Unable to find service for username=" + username);
                            return;
                        }
                        ExchangeService exchService = m_serviceDict[username].getService();
                        exchService.TraceListener.Trace("Logic", "updateItem before bind");
                        EmailMessage email = EmailMessage.Bind(exchService, recordId);
                        exchService.TraceListener.Trace("Logic", "updateItem after bind");
                        email.IsRead = readProp;
                        email.Update(ConflictResolutionMode.AutoResolve);
                        exchService.TraceListener.Trace("Logic", "updateItem before update");
                    }
                    finally
                    {
                        setUnlock();
                    }
                }
                else
                    m_trace.Trace("Error", "updateItem: Unable to set mutex due to timeout, user=" + username);
            }
            catch (ServiceResponseException resExc)
            {
                // The inner finally has already released the mutex before this handler runs, so
                // calling the exclude delegate and rethrowing happen without the lock held.
                m_trace.Trace("Logic", "updateItem ServiceResponseException err.ErrorCode=" + resExc.ErrorCode + " err.Msg=" + resExc.Message);
                // A message whose disposition moved is reported through the exclude delegate, a
                // missing item is ignored, and any other service error is raised as
                // ServiceRequestException; other exception types pass through unchanged.
                if (resExc.ErrorCode == ServiceError.ErrorMessageDispositionMoved)
                {
                    m_ntfHandler.callExcludeEvDlg(username, recordId);
                }
                else if (resExc.ErrorCode != ServiceError.ErrorItemNotFound)
                    throw new ServiceRequestException("Connection to Exchange is not available");
            }
        }

        /// <summary>
        /// Moves the item to Deleted Items rather than removing it permanently; the error handling
        /// matches updateItem, except that an object that cannot be deleted is also ignored.
        /// </summary>
        public void deleteItem(string username, string recordId)
        {
            try
            {
                if (setLock() == true)
                {
                    try
                    {
                        if (!m_serviceDict.ContainsKey(username))
                        {
                            m_trace.Trace("Error", "deleteItem: Unable to find service for username=" + username);
                            return;
                        }
                        var outItem = EmailMessage.Bind(m_serviceDict[username].getService(), recordId);
                        outItem.Delete(DeleteMode.MoveToDeletedItems);
                    }
                    finally
                    {
                        setUnlock();
                    }
                }
                else
                    m_trace.Trace("Error", "deleteItem: Unable to set mutex due to timeout, user=" + username);
            }
            catch (ServiceResponseException resExc)
            {
                m_trace.Trace("Logic", "deleteItem ServiceResponseException err.ErrorCode=" + resExc.ErrorCode + " err.Msg=" + resExc.Message);
                if (resExc.ErrorCode == ServiceError.ErrorMessageDispositionMoved)
                {
                    m_ntfHandler.callExcludeEvDlg(username, recordId);
                }
                else if (resExc.ErrorCode != ServiceError.ErrorItemNotFound && resExc.ErrorCode != ServiceError.ErrorCannotDeleteObject)
                    throw new ServiceRequestException("Connection to Exchange is not available");
            }
        }

        /// <summary>
        /// A ServiceRequestException while unsubscribing is only traced and the entry is still
        /// removed; any other exception skips the Remove, and the finally still releases the lock.
        /// </summary>
        public void unsubscribeUser(string username)
        {
            if (setLock() == true)
            {
                try
                {
                    try
                    {
                        if (!m_serviceDict.ContainsKey(username))
                        {
                            m_trace.Trace("Error", "unsubscribeUser: Unable to find service for username=" + username);
                            return;
                        }
                        m_trace.Trace("Logic", "unsubscribeUser " + username);
                        NorreFen.EwsHandler eh = m_serviceDict[username];
                        eh.unsubscribeNotifications();
                    }
                    catch (ServiceRequestException reqExc)
                    {
                        m_trace.Trace("Error", "unsubscribeUser, request exc error=" + reqExc.ToString());
                        m_trace.Trace("Error", "unsubscribeUser, request error=" + reqExc.Message + ", username=" + username);
                    }
                    m_serviceDict.Remove(username);
                }
                finally
                {
                    setUnlock();
                }
            }
            else
                m_trace.Trace("Error", "unsubscribeUser: Unable to set mutex due to timeout, user=" + username);
        }

        /// <summary>
        /// The first exception from any handler ends the loop, so later handlers are not asked to
        /// unsubscribe, yet Clear still drops every entry.
        /// </summary>
        public void unsubscribeAllUsers()
        {
            if (setLock() == true)
            {
                try
                {
                    try
                    {
                        // unsubscribe all ew users
                        foreach (var item in m_serviceDict)
                        {
                            var eh = item.Value;
                            eh.unsubscribeNotifications();
                        }
                    }
                    catch (ServiceRequestException reqExc)
                    {
                        m_trace.Trace("Error", "unsubscribeAllUsers, request exception info=" + reqExc.ToString());
                        m_trace.Trace("Error", "unsubscribeAllUsers, request exception error=" + reqExc.Message);
                    }
                    catch (Exception exc)
                    {
                        m_trace.Trace("Error", "unsubscribeAllUsers, general exception info=" + exc.ToString());
                        m_trace.Trace("Error", "unsubscribeAllUsers, general exception error=" + exc.Message);
                    }
                    m_serviceDict.Clear();
                }
                finally
                {
                    setUnlock();
                }
            }
            else
                m_trace.Trace("Error", "unsubscribeAllUsers: Unable to set mutex due to timeout");
        }

        /// <summary>
        /// Reads the dictionary without taking the lock and throws a general Exception for an
        /// unknown user, so the three Inbox methods below end with that exception instead of
        /// returning.
        /// </summary>
        private ExchangeService getService(string username)
        {
            if (!m_serviceDict.ContainsKey(username))
            {
                m_trace.Trace("Error", "getMailsCount: Unable to find service for username=" + username);
                throw new Exception("Unable to find service for username=" + username);
            }
            ExchangeService service = m_serviceDict[username].getService();
            return service;
        }

        /// <summary>
        /// TotalCount is the server's count for the Inbox at bind time, covering read and unread
        /// items.
        /// </summary>
        public int getMailsCount(string username)
        {
            ExchangeService service = getService(username);
            Folder folder = Folder.Bind(service, WellKnownFolderName.Inbox);
            return folder.TotalCount;
        }

        public EmailMessage getLatestMail(string username)
        {
            ExchangeService service = getService(username);
            Folder folder = Folder.Bind(service, WellKnownFolderName.Inbox);

            // The view offset is TotalCount minus 1000, floored at 0: with 1500 items it starts at
            // 500 and spans 500 to 1499, and with 300 items it starts at 0 and returns all 300.
            int numberOfItems = 1000;
            // The page is the last 1000 items of the Inbox, so it ends with the latest one.
            ItemView view = new ItemView(numberOfItems, Math.Max(folder.TotalCount - numberOfItems, 0));
            FindItemsResults<Item> foundItems = folder.FindItems(view);

            // Takes the last returned item; an empty Inbox has none and gives null.
            var mail = foundItems.ElementAtOrDefault<Item>(foundItems.Items.Count - 1);

            // The item from the page holds only the properties FindItems returned, so it is bound
            // again to load the full message.
            return mail == null ? null : EmailMessage.Bind(service, mail.Id);
        }

        /// <summary>
        /// Empties the Inbox with HardDelete, so items do not go to Deleted Items, and the true
        /// argument also deletes its subfolders.
        /// </summary>
        public void deleteMails(string username)
        {
            ExchangeService service = getService(username);
            Folder folder = Folder.Bind(service, WellKnownFolderName.Inbox);
            folder.Empty(DeleteMode.HardDelete, true);
        }
    }
}
