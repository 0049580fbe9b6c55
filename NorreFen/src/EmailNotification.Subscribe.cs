namespace NorreFen
{
    using Microsoft.Exchange.WebServices.Data;
    internal partial class EmailNotification
    {
        /// <summary>
        /// Subscribes the user's Inbox to streaming notifications and opens a connection that
        /// reports them to OnEvent, OnError and OnDisconnect; unsubscribe() undoes it.
        /// </summary>
        public void subscribe()
        {
            m_streamingsubscription = m_service.SubscribeToStreamingNotifications(
                new FolderId[] { WellKnownFolderName.Inbox },
                EventType.NewMail, EventType.Deleted, EventType.Moved, EventType.Modified);
            // 30 minutes is the longest lifetime EWS allows; OnDisconnect reopens it.
            m_connection = new StreamingSubscriptionConnection(m_service, 30);
            m_connection.AddSubscription(m_streamingsubscription);
            m_connection.OnNotificationEvent +=
                new StreamingSubscriptionConnection.NotificationEventDelegate(OnEvent);
            m_connection.OnSubscriptionError +=
                new StreamingSubscriptionConnection.SubscriptionErrorDelegate(OnError);
            m_connection.OnDisconnect +=
                new StreamingSubscriptionConnection.SubscriptionErrorDelegate(OnDisconnect);
            m_connection.Open();
        }
    }
}
