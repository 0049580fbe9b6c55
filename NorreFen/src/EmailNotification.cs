/*
 * Turns Exchange streaming notifications for one user's mailbox into calls on an NtfHandler and
 * keeps the streaming connection alive. OnEvent receives batches of item events. It binds the
 * affected messages through the manager's lock, reads three extended properties, and forwards new,
 * deleted, moved or modified mail to the handler. OnDisconnect and OnError either reopen the
 * connection or call subscribe(). When that recovery fails, doReconnect takes the handler's
 * lost-connection delegate and fires it. Because the delegate is taken and cleared in one step, it
 * fires at most once. unsubscribe detaches the three event handlers and then ends the
 * subscription.
 */
using System;
using System.Linq;

namespace NorreFen
{
    using Microsoft.Exchange.WebServices.Data;
    internal partial class EmailNotification
    {
        /// <summary>
        /// Every EmailMessage.Bind call in this class runs between m_manager.setLock and setUnlock,
        /// so all message binding shares one lock.
        /// </summary>
        private EwsManager m_manager;
        private string m_username;
        private ExchangeService m_service;
        /// <summary>
        /// unsubscribe removes handlers from this connection; when it is null, removing handlers is
        /// skipped.
        /// </summary>
        private StreamingSubscriptionConnection m_connection;
        private NtfHandler m_ntfHandler;
        /// <summary>
        /// When this is null, unsubscribe has nothing to end and its retry branches do nothing.
        /// </summary>
        private StreamingSubscription m_streamingsubscription;


        public EmailNotification(EwsManager manager, ExchangeService service, string username, NtfHandler ntfHandler)
        {
            m_manager = manager;
            m_username = username;
            m_service = service;
            m_ntfHandler = ntfHandler;
        }

        /// <summary>
        /// Handlers are removed before Unsubscribe so no further events, errors or disconnects
        /// reach this object during teardown. Removing with new delegate instances works because
        /// delegate equality compares target and method.
        /// </summary>
        public void unsubscribe()
        {
            try
            {
                if (m_connection != null)
                {
                    m_connection.OnNotificationEvent -=
                        new StreamingSubscriptionConnection.NotificationEventDelegate(OnEvent);
                    m_connection.OnSubscriptionError -=
                        new StreamingSubscriptionConnection.SubscriptionErrorDelegate(OnError);
                    m_connection.OnDisconnect -=
                        new StreamingSubscriptionConnection.SubscriptionErrorDelegate(OnDisconnect);
                }
                if (m_streamingsubscription != null)
                {
                    m_streamingsubscription.Unsubscribe();                    
                }

            }
            catch (Microsoft.Exchange.WebServices.Data.ServiceLocalException ex)
            {
                // A local failure is traced and Unsubscribe is tried once more; a failure of that
                // retry is traced and swallowed.
                m_service.TraceListener.Trace("unsubscribe Error local exception info", ex.ToString());
                m_service.TraceListener.Trace("unsubscribe Error", ex.Message);
                if (m_streamingsubscription != null)
                {
                    try { m_streamingsubscription.Unsubscribe(); }
                    catch (Exception retryEx) { m_service.TraceListener.Trace("unsubscribe Error", retryEx.Message); }
                }
            }
            catch (Microsoft.Exchange.WebServices.Data.ServiceRequestException ex)
            {
                // Here the retry is not guarded. If it throws, that exception propagates;
                // otherwise the original request exception is rethrown to the caller.
                m_service.TraceListener.Trace("unsubscribe Error request exception info", ex.ToString());
                m_service.TraceListener.Trace("Error", ex.Message);
                if (m_streamingsubscription != null)
                {
                    m_streamingsubscription.Unsubscribe();
                }
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure gets one guarded retry and is then only traced, not rethrown.
                m_service.TraceListener.Trace("unsubscribe Error exception info", ex.ToString());
                if (m_streamingsubscription != null)
                {
                    try { m_streamingsubscription.Unsubscribe(); }
                    catch (Exception retryEx) { m_service.TraceListener.Trace("unsubscribe Error", retryEx.Message); }
                }
                m_service.TraceListener.Trace("Error", ex.Message);
            }
        }


        /// <summary>
        /// detachLostEvDlg returns the delegate and clears it, so only the first of several racing
        /// failure paths fires it. Later calls find null and only log. The message is cut to 512
        /// characters: a 700-character exception message passes its first 512.
        /// </summary>
        private void doReconnect(Exception exc)
        {
            LostEventDelegate lostEv = m_ntfHandler.detachLostEvDlg();
            if (lostEv != null)
            {
                m_service.TraceListener.Trace("Error", "OnDisconnect detected connection loss, do reconnect");
                int maxLen = 512;
                // Truncate reconnect message to max space allowed 
                string msg = (exc.Message.Length <= maxLen ? exc.Message : exc.Message.Substring(0,maxLen));
                lostEv(msg);
            }
            else
            {
                m_service.TraceListener.Trace("Error", "OnDisconnect detected connection loss, do nothing, reconnect already called");
            }
        }

        /// <summary>
        /// A null Exception is treated as a plain close, and the same connection is reopened if it
        /// still holds subscriptions. With none left, reopening is skipped and the OnError path is
        /// trusted to resubscribe. An exception in args, or a failing Open, ends in doReconnect.
        /// </summary>
        private void OnDisconnect(object sender, SubscriptionErrorEventArgs args)
        {
            StreamingSubscriptionConnection connection;

            try
            {
                m_service.TraceListener.Trace("Error", "Disconnect or Subscribe has been expired, reopen it, username=" + m_username);
                if (args.Exception == null)
                {
                    connection = (StreamingSubscriptionConnection)sender;
                    if (connection.CurrentSubscriptions.Count() > 0)
                    {
                        connection.Open();
                    }
                    else
                    {
                        m_service.TraceListener.Trace("Logic", "Expired, we start resubscribe from OnError already");
                    }
                }
                else
                {
                    doReconnect(args.Exception);
                }
            }
            catch (Exception ex)
            {
                m_service.TraceListener.Trace("OnDisconnect exception Info", ex.ToString());
                doReconnect(ex);
            }

        }

        /// <summary>
        /// Recovers from a subscription error by running subscribe() again. If resubscribing
        /// throws, the loss is reported once through doReconnect.
        /// </summary>
        private void OnError(object sender,SubscriptionErrorEventArgs args)
        {
            Exception ex = args.Exception;
            m_service.TraceListener.Trace("OnError initial Info", ex.ToString());

            try
            {
                subscribe();   
            }
            catch (Exception ex2)
            {
                m_service.TraceListener.Trace("OnError exception Info", ex2.ToString());
                doReconnect(ex2);
            }
        }

        /// <summary>
        /// Returns null only when the lock times out. Bind exceptions propagate to the caller after
        /// the finally block releases the lock.
        /// </summary>
        EmailMessage getMailMessage(ItemId itemId)
        {
            EmailMessage mail;
            if (m_manager.setLock() == true)
            {
                try
                {
                    mail = EmailMessage.Bind(m_service, itemId);
                }
                finally
                {
                    m_manager.setUnlock();
                }
            }
            else
            {
                m_service.TraceListener.Trace("Error", "getMailMessage(): Unable to set mutex due to timeout");
                return null;
            }
            return mail;

        }

        /// <summary>
        /// Same as the overload above, but fetches only the properties in props.
        /// </summary>
        EmailMessage getMailMessage(ItemId itemId, PropertySet props)
        {
            EmailMessage mail;
            if (m_manager.setLock() == true)
            {
                try
                {
                    mail = EmailMessage.Bind(m_service, itemId, props);
                }
                finally
                {
                    m_manager.setUnlock();
                }
            }
            else
            {
                m_service.TraceListener.Trace("Error", "getMailMessage(props): Unable to set mutex due to timeout");
                return null;
            }
            return mail;
        }

        /// <summary>
        /// Asks for the three extended property definitions and reads results by position 0, 1 and
        /// 2, in the order they were added. Fewer than three returned properties yields false, as
        /// does any empty value. The ref outputs are already overwritten when the empty-value check
        /// returns false.
        /// </summary>
        Boolean getExtProps(ItemId itemId,ref string vmId,ref string mxSysId,ref string userId)
        {
            PropertySet propSet = new PropertySet();
            propSet.Add(EwsManager.getVmIdDef());
            propSet.Add(EwsManager.getMxSysIdDef());
            propSet.Add(EwsManager.getUserIdDef());
            EmailMessage mail = getMailMessage(itemId, propSet);
            if (mail == null || mail.ExtendedProperties.Count < 3)
                return false;
            vmId = mail.ExtendedProperties[0].Value as string;
            mxSysId = mail.ExtendedProperties[1].Value as string;
            userId = mail.ExtendedProperties[2].Value as string;
            if (vmId.Length == 0 || mxSysId.Length == 0 || userId.Length == 0)
            {
                m_service.TraceListener.Trace("Logic", "Added mail with id:"+itemId.ToString()+",no extended properties found");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Events are handled in batch order on the caller's thread. Only ItemEvent entries are
        /// acted on, and other notification types are skipped.
        /// </summary>
        void OnEvent(object sender, NotificationEventArgs args)
        {

            StreamingSubscription subscription = args.Subscription;
            foreach (NotificationEvent notification in args.Events)
            {
                // Each notification is handled on its own, so one that fails does not skip the
                // rest of the batch.
                try
                {
                    if (notification is ItemEvent)
                    {
                        m_service.TraceListener.Trace("Logic", "OnEvent received: "+notification.ToString());
                        ItemEvent itemEvent = (ItemEvent)notification;
                        string vmId = "";
                        string mxSysId = "";
                        string userId = "";
                        switch (notification.EventType)
                        {
                            // New mail is forwarded only if the message carries all three
                            // non-empty extended properties; other new mail is ignored.
                            case EventType.NewMail:
                                if (getExtProps(itemEvent.ItemId, ref vmId, ref mxSysId, ref userId))
                                {
                                    m_service.TraceListener.Trace("Logic", "Mail added with id:" + itemEvent.ItemId.ToString() + " mxSysId:" + mxSysId + ", vmId=" + vmId + ", userId=" + userId);
                                    m_ntfHandler.callNewEvDlg(mxSysId, vmId, userId, m_username, itemEvent.ItemId.UniqueId);
                                }
                                break;
                            // Deleted and Moved report OldItemId, the id the item had before the
                            // event, since ItemId no longer names the item at its old place.
                            case EventType.Deleted:
                            case EventType.Moved:
                                m_service.TraceListener.Trace("Logic", "Mail deleted/moved with id:" + itemEvent.OldItemId.ToString());
                                m_ntfHandler.callDeleteEvDlg(m_username, itemEvent.OldItemId.UniqueId);
                                break;
                            // The item is bound twice: once for the extended properties and once
                            // to read IsRead. If the second bind returns null on lock timeout,
                            // IsRead is reported as false.
                            case EventType.Modified:
                                try
                                {
                                    if (getExtProps(itemEvent.ItemId, ref vmId, ref mxSysId, ref userId))
                                    {
                                        m_service.TraceListener.Trace("Logic", "Mail modified with id:" + itemEvent.ItemId.ToString());
                                        EmailMessage mail = getMailMessage(itemEvent.ItemId);
                                        m_ntfHandler.callModifiedEvDlg(m_username, itemEvent.ItemId.UniqueId, (mail == null ? false : mail.IsRead));
                                    }
                                }
                                catch (Microsoft.Exchange.WebServices.Data.ServiceResponseException)
                                {
                                    // A service error response while binding the modified item is
                                    // reported to the handler as a delete of that id.
                                    m_service.TraceListener.Trace("Logic", "Mail deleted/modified with id:" + itemEvent.ItemId.ToString());
                                    m_ntfHandler.callDeleteEvDlg(m_username, itemEvent.ItemId.UniqueId);
                                }
                                break;
                        }
                    }
                }

                catch (Microsoft.Exchange.WebServices.Data.ServiceRequestException ex)
                {
                    // Request and other exceptions are traced per notification and the loop moves
                    // on to the next event.
                    m_service.TraceListener.Trace("OnEvent service request exception Info=", ex.ToString());
                    m_service.TraceListener.Trace("Error", ex.Message);
                }
                catch (Exception ex)
                {
                    m_service.TraceListener.Trace("OnEvent exception Info=", ex.ToString());
                    m_service.TraceListener.Trace("Error", ex.Message);
                }
            }

        }
    }

    
}
