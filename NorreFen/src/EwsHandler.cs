/*
 * Connects to Exchange Web Services for one mailbox and relays mail changes to an NtfHandler. It
 * authenticates either on-premises with a service account and password, or in Exchange Online with
 * an app-only OAuth token. The fuller constructor builds the ExchangeService and takes its
 * endpoint from a given URL or from autodiscover. It then impersonates the target mailbox and
 * subscribes through EmailNotification, retrying when the server is busy. ProcessChanges later
 * rebinds each reported message under the EwsManager lock and reports read-state changes,
 * deletions or a missing mailbox to the NtfHandler. Only the fuller constructor sets m_manager,
 * m_ntfHandler, m_username and m_notification; the shorter one sets up only the service that
 * getService returns.
 */
using Microsoft.Exchange.WebServices.Autodiscover;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections;
using System.Net;
using System.Security.Cryptography.X509Certificates;
namespace NorreFen
{
    /// <summary>
    /// Wraps one ExchangeService plus its notification subscription; every method traces through
    /// m_service.TraceListener, so m_service must exist before any of them runs.
    /// </summary>
    class EwsHandler
    {
        /// <summary>
        /// Supplies the setLock/setUnlock pair that getMailMessage wraps around each EWS bind; set
        /// only by the fuller constructor.
        /// </summary>
        private EwsManager m_manager;
        /// <summary>
        /// Mailbox user name set by subscribeNotifications and used in traces and in every
        /// NtfHandler callback.
        /// </summary>
        private string m_username;
        /// <summary>
        /// The single EWS connection used for binding, autodiscover, subscription and all tracing.
        /// </summary>
        private ExchangeService m_service;
        /// <summary>
        /// Subscription object created in subscribeNotifications; unsubscribeNotifications and
        /// clearSubscribe assume it exists.
        /// </summary>
        private EmailNotification m_notification;
        /// <summary>
        /// Receives the modified, deleted and exclude callbacks raised by ProcessChanges and
        /// deleteItem.
        /// </summary>
        private NtfHandler m_ntfHandler;
        void extractUsername(string domainUser, out string domain, out string user)
        {
            domain = "";
            user = "";
            int pos = domainUser.LastIndexOf('\\');
            if (pos != -1)
            {
                domain = domainUser.Substring(0, pos);
                user = domainUser.Substring(pos + 1);
            }
            else
            {
                // Without a backslash both outputs stay empty and the caller goes on with empty
                // credentials; the trace needs m_service already created.
                m_service.TraceListener.Trace("Error", "Unable to parse domain\\username, domainUser=" + domainUser);
            }
        }
        /// <summary>
        /// Builds only the EWS service, without impersonation or subscription; with an empty
        /// discoverUrl it finds the endpoint through setupEndPoint on-premises, or uses the fixed
        /// Office 365 EWS URL online.
        /// </summary>
        public EwsHandler(TraceListener trace, string domain, bool isOnline, string serviceAccount,
            string servicePassword, string appId, string tntId, string clientSc, string discoverUrl, TraceFlags level)
        {
            // The callback is process-wide, so every ServicePointManager connection in the process
            // goes through it, not just this service's.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = CertificateValidationCallBack;
            m_service = new ExchangeService(ExchangeVersion.Exchange2010_SP1);
            // A fresh GUID gives this service its own HTTP connection group, so its connections
            // are not pooled with those of other instances.
            m_service.ConnectionGroupName = Guid.NewGuid().ToString();
            // The timeout is in milliseconds: 600 * 1000 = 600000, which is ten minutes per
            // request.
            m_service.Timeout = 600 * 1000;
            m_service.TraceListener = trace;
            m_service.TraceFlags = level;
            // Tracing stays off only when the level is TraceFlags.None; any other flag turns it
            // on.
            m_service.TraceEnabled = (level != TraceFlags.None);
            if (isOnline == false)
            {
                string username;
                string domain1;
                extractUsername(serviceAccount, out domain1, out username);
                // On-premises credentials use the user@domain form; they are set first, since the
                // fallback autodiscover in setupEndPoint authenticates with them.
                m_service.Credentials = new WebCredentials(username + "@" + domain1, servicePassword);
                // A non-empty discoverUrl is used as the EWS URL directly and autodiscover is
                // skipped.
                if (discoverUrl.Length > 0)
                {
                    m_service.Url = new Uri(discoverUrl);
                }
                else
                {
                    // The service user and domain are the ones parsed from serviceAccount, while
                    // the mailbox domain is the constructor's domain argument.
                    setupEndPoint(username, domain1, servicePassword, username, domain, level);
                }
            }
            else
            {
                // context, appId,tntId,client SC
                var cca = Microsoft.Identity.Client.ConfidentialClientApplicationBuilder.Create(appId)
                    .WithClientSecret(clientSc).WithTenantId(tntId)
                    .Build();
                // The ".default" scope asks for the application permissions already granted to the
                // app for Exchange Online.
                var scopes = new[] { "https://outlook.office365.com/.default" };
                // Result blocks the constructor until the token request completes, and a failure
                // there surfaces from the constructor as an AggregateException.
                var authResult = cca.AcquireTokenForClient(scopes).ExecuteAsync().Result;
                if (discoverUrl.Length > 0)
                {
                    m_service.Url = new Uri(discoverUrl);
                }
                else
                {
                    // With no URL given, the online path goes straight to the fixed Office 365 EWS
                    // endpoint without autodiscover.
                    m_service.Url = new System.Uri("https://outlook.office365.com/EWS/Exchange.asmx");
                }
                m_service.Credentials = new OAuthCredentials(authResult.AccessToken);
            }
        }
        /// <summary>
        /// Builds the service, picks the endpoint, impersonates username@domain and subscribes; it
        /// throws if every subscription attempt fails.
        /// </summary>
        public EwsHandler(EwsManager manager, TraceListener trace, string domain, bool isOnline, string serviceAccount,
            string servicePassword, string appId, string tntId, string clientSc, string discoverUrl,
            string username, NtfHandler ntfHandler, TraceFlags level, EwsManager.eAuthType auth)
        {
            m_manager = manager;
            m_ntfHandler = ntfHandler;
            // Sets the same process-wide certificate callback as the other constructor.
            ServicePointManager.ServerCertificateValidationCallback = CertificateValidationCallBack;
            m_service = new ExchangeService(ExchangeVersion.Exchange2010_SP1);
            m_service.ConnectionGroupName = Guid.NewGuid().ToString();
            m_service.Timeout = 600 * 1000;
            m_service.TraceListener = trace;
            m_service.TraceFlags = level;
            m_service.TraceEnabled = (level != TraceFlags.None);
            if (!isOnline)
            {
                string serviceUser, serviceDomain;
                extractUsername(serviceAccount, out serviceDomain, out serviceUser);
                // DirectAuth takes the user@domain form; every other type passes user and domain
                // separately.
                if (auth == EwsManager.eAuthType.DirectAuth)
                {
                    m_service.Credentials = new WebCredentials(serviceUser + "@" + serviceDomain, servicePassword);
                }
                else
                {
                    m_service.Credentials = new WebCredentials(serviceUser, servicePassword, serviceDomain);
                }
            }
            else
            {
                // context, appId,tntId,client SC
                var cca = Microsoft.Identity.Client.ConfidentialClientApplicationBuilder.Create(appId)
                    .WithClientSecret(clientSc).WithTenantId(tntId)
                    .Build();
                var scopes = new[] { "https://outlook.office365.com/.default" };
                var authResult = cca.AcquireTokenForClient(scopes).ExecuteAsync().Result;
                m_service.Credentials = new OAuthCredentials(authResult.AccessToken);
            }
            // The URL is chosen after the credentials are set, since AutodiscoverUrl authenticates
            // with them.
            if (discoverUrl.Length > 0)
            {
                m_service.Url = new Uri(discoverUrl);
            }
            else
            {
                // Autodiscover runs against the mailbox address, not the service account, and
                // accepts only HTTPS redirects.
                m_service.AutodiscoverUrl(username + "@" + domain, RedirectionUrlValidationCallback);
            }
            // Impersonation makes every request act as the target mailbox, so the service account
            // needs impersonation rights on it.
            m_service.ImpersonatedUserId = new ImpersonatedUserId(Microsoft.Exchange.WebServices.Data.ConnectingIdType.SmtpAddress, username + "@" + domain);
            // These headers ask Exchange to route the requests, including the subscription, to the
            // server that holds this mailbox.
            m_service.HttpHeaders.Add("X-AnchorMailbox", username + "@" + domain);
            m_service.HttpHeaders.Add("X-PreferServerAffinity", "true");
            // Subscribing comes last because it needs m_manager, m_ntfHandler and the final URL
            // and headers already in place.
            subscribeNotifications(username);
        }
        /// <summary>
        /// Returns the shared service object itself, so a caller's changes to it affect this
        /// handler too.
        /// </summary>
        public ExchangeService getService()
        {
            return m_service;
        }

        /// <summary>
        /// Asks autodiscover for the mailbox's ExternalEwsUrl, starting at the Exchange Online
        /// endpoint and following at most three redirects before it gives up.
        /// </summary>
        private GetUserSettingsResponse setupEndPointManualOnline(string serviceUsername, string serviceDomain, string servicePassword,
                    string username, string domain, TraceFlags logLevel)
        {
            // Create an Autodiscover service object.
            AutodiscoverService service = new AutodiscoverService(domain);
            // Use the Exchange Online Autodiscover endpoint.
            service.Credentials = new NetworkCredential(serviceUsername + "@" + serviceDomain, servicePassword);
            // This fixed URL is only the first endpoint tried; a URL redirect replaces it on the
            // next pass.
            service.Url = new Uri("https://autodiscover-s.outlook.com/autodiscover/autodiscover.svc");
            // SCP lookup is turned off here but set again on each pass of the loop.
            service.EnableScpLookup = false;
            service.RedirectionUrlValidationCallback = RedirectionUrlValidationCallback;
            service.PreAuthenticate = true;
            service.TraceFlags = logLevel;
            service.TraceEnabled = (logLevel != TraceFlags.None);

            Uri redirectUri = service.Url;
            string emailAddress = username + "@" + domain;
            // Do the autodiscover.
            // This will cycle through Autodiscover endpoints until a valid response is returned.
            GetUserSettingsResponse userSettings = null;
            // Three passes allow two redirects plus one final query; SCP lookup is enabled on
            // passes 0 and 1 and disabled on pass 2.
            int nMaxLoop = 3;
            for (int nLoop = 0; nLoop < nMaxLoop; nLoop++)
            {
                // The first pass uses the Exchange Online endpoint set above; later passes follow
                // the last URL redirect.
                service.Url = redirectUri;
                service.EnableScpLookup = (nLoop < 2) ? true : false;
                userSettings =
                    service.GetUserSettings(
                        emailAddress,
                        UserSettingName.ExternalEwsUrl
                    );
                // If the response contains a redirection response, repeat the loop using the  
                // address or URL specified in the redirect.
                if (userSettings.ErrorCode == Microsoft.Exchange.WebServices.Autodiscover.AutodiscoverErrorCode.RedirectAddress)
                {
                    // An address redirect names another address to look up at the same endpoint;
                    // a URL redirect names the next endpoint to query.
                    emailAddress = userSettings.RedirectTarget;
                }
                else if (userSettings.ErrorCode == Microsoft.Exchange.WebServices.Autodiscover.AutodiscoverErrorCode.RedirectUrl)
                {
                    redirectUri = new Uri(userSettings.RedirectTarget);
                }
                else
                {
                    // Any response that is not a redirect, an error included, is returned as is;
                    // the caller then reads ExternalEwsUrl from it.
                    return userSettings;
                }
            }
            // Reached only when all three passes ended in a redirect.
            throw new Exception("No suitable Autodiscover endpoint was found.");
        }

        /// <summary>
        /// Tries the manual Exchange Online lookup first, and on any failure falls back to the
        /// library's AutodiscoverUrl for username@domain.
        /// </summary>
        private void setupEndPoint(string serivceUsername, string serivceDomain, string servicePassword, string username, string domain, TraceFlags logLevel)
        {
            try
            {
                {
                    // Any exception in this block, including one from reading the setting, sends
                    // control to the automatic fallback below.
                    GetUserSettingsResponse userSettings = setupEndPointManualOnline(serivceUsername, serivceDomain, servicePassword, username, domain, logLevel);
                    // The value is cast to string and turned into a Uri, so a missing or malformed
                    // value also ends up in the catch.
                    string endPoint = (string)userSettings.Settings[UserSettingName.ExternalEwsUrl];
                    m_service.Url = new Uri(endPoint);
                }
            }
            catch (Exception e)
            {
                m_service.TraceListener.Trace("Error", "setupEndPoint exception info=" + e.ToString());
                m_service.TraceListener.Trace("Error", "Unable to setup manual autodiscover for Exchange Online, default, so try to do automatic, Username=" + username +
                                                ",exception=" + e.Message);
                // The fallback uses m_service's own credentials, which the constructor set before
                // calling here.
                try
                {
                    m_service.AutodiscoverUrl(username + "@" + domain, RedirectionUrlValidationCallback);
                }
                catch (Exception e1)
                {
                    m_service.TraceListener.Trace("Error", "setupEndPoint autodiscover exception info=" + e1.ToString());
                    m_service.TraceListener.Trace("Error", "Unable to setup automatic autodiscover, Username=" + username +
                                                    ",exception=" + e1.Message);
                    // Rethrowing sends the failure out of the constructor, so no handler comes
                    // back without an endpoint.
                    throw e1;
                }
            }
        }

        // This is the call back used by autodiscover redirection url validation
        // used with ScpLookup=false
        private static bool RedirectionUrlValidationCallback(String redirectionUrl)
        {
            // Return true if the URL is an HTTPS URL.
            bool result = false;
            var redirectionUri = new Uri(redirectionUrl);
            if (redirectionUri.Scheme == "https")
            {
                result = true;
            }
            return result;
        }

        // This call back routine can be used to validate certificates.
        private static bool CertificateValidationCallBack(
            object sender,
            X509Certificate certificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Accept the certificate only if it passed the standard validation.
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Reports the deletion for the current user; called when the bind shows that the item no
        /// longer exists.
        /// </summary>
        private void deleteItem(string exchangeId)
        {
            m_service.TraceListener.Trace("Logic", "Item deleted itemChange.ItemId.UniqueId=" + exchangeId + " Username=" + m_username);
            m_ntfHandler.callDeleteEvDlg(m_username, exchangeId);
        }

        /// <summary>
        /// Binds the message while holding the manager's lock, and returns null when setLock fails,
        /// which the trace treats as a timeout.
        /// </summary>
        private EmailMessage getMailMessage(ItemId itemId)
        {
            EmailMessage message;
            if (m_manager.setLock())
            {
                try
                {
                    message = EmailMessage.Bind(m_service, itemId);
                }
                finally
                {
                    // The unlock is in finally, so a failing Bind still releases the lock before
                    // its exception reaches ProcessChanges.
                    m_manager.setUnlock();
                }
            }
            else
            {
                m_service.TraceListener.Trace("Error", "getMailMessage(): Unable to set mutex due to timeout");
                return null;
            }
            return message;
        }

        /// <summary>
        /// Checks each ExchangeInformation record against the server and reports a changed read
        /// flag; bind errors decide between delete, exclude and abort.
        /// </summary>
        public void ProcessChanges(ArrayList items)
        {
            foreach (Object item in items)
            {
                // A non-ExchangeInformation entry makes itChange null, and the access to
                // exchangeId below then throws outside the catch clauses shown.
                ExchangeInformation itemChange = item as ExchangeInformation;
                try
                {
                    // Empty ids are traced and skipped without a server call.
                    if (itemChange.exchangeId.Length == 0)
                    {
                        m_service.TraceListener.Trace("Logic", "Item exchangeId empty=" + itemChange.exchangeId);
                        continue;
                    }
                    m_service.TraceListener.Trace("Logic", "Item to check UniqueId=" + itemChange.exchangeId + " Username=" + m_username);

                    // The string id goes through ItemId's implicit conversion from string.
                    EmailMessage message = getMailMessage(itemChange.exchangeId);
                    // A callback fires only when the stored read flag differs from the server's
                    // IsRead; getMailMessage also returns null when the lock is not obtained.
                    if (message != null && message.IsRead != itemChange.read)
                    {
                        m_service.TraceListener.Trace("Logic", "Item changed itemChange.ItemId.UniqueId=" + itemChange.exchangeId + " Username=" + m_username);
                        m_ntfHandler.callModifiedEvDlg(m_username, itemChange.exchangeId, message.IsRead);
                    }
                    else if (message == null)
                    {
                        m_service.TraceListener.Trace("Logic", "ProcessChanges, Item is null since deleted exchangeId=" + itemChange.exchangeId + " Username=" + m_username);
                    }
                    else
                    {
                        m_service.TraceListener.Trace("Logic", "ProcessChanges, Item is not changed exchangeId=" + itemChange.exchangeId + " Username=" + m_username);
                    }
                }
                catch (ServiceResponseException err)
                {
                    m_service.TraceListener.Trace("Logic", "ProcessChanges ServiceResponseException err.ErrorCode=" + err.ErrorCode + " err.Msg=" + err.Message);
                    // A missing mailbox excludes the user and returns, so the rest of the batch is
                    // not processed.
                    if (err.ErrorCode == ServiceError.ErrorNonExistentMailbox)
                    {
                        m_ntfHandler.callExcludeEvDlg(m_username, itemChange.exchangeId);
                        return;
                    }
                    // Item not found and a recurrence with no occurrence are both reported as
                    // deletions, and the loop continues.
                    if ((err.ErrorCode == ServiceError.ErrorItemNotFound) ||
                        (err.ErrorCode == ServiceError.ErrorRecurrenceHasNoOccurrence))
                    {
                        deleteItem(itemChange.exchangeId);
                    }
                    else
                    {
                        // Any other response error is rethrown as a ServiceRequestException, which
                        // ends the batch.
                        throw new ServiceRequestException(err.Message);
                    }
                }
                catch (ServiceXmlDeserializationException)
                {
                    // Item gets deleted after we get notified, hence exception raised, so do message delete.
                    deleteItem(itemChange.exchangeId);
                }
            }
        }

        /// <summary>
        /// Unsubscribes and only traces a request failure, so it can run inside
        /// subscribeNotifications' retry handlers.
        /// </summary>
        private void clearSubscribe()
        {
            try
            {
                m_notification.unsubscribe();
            }
            catch (ServiceRequestException err)
            {
                m_service.TraceListener.Trace("Error", "unsubscribeUser, request exception info=" + err.ToString());
                m_service.TraceListener.Trace("Error", "unsubscribeUser, error=" + err.Message);
            }
        }
        /// <summary>
        /// Makes up to five subscribe attempts, 2500 ms apart, retrying only on busy or response
        /// errors; request and other errors stop at once.
        /// </summary>
        private void subscribeNotifications(string username)
        {
            m_username = username;
            m_notification = new EmailNotification(m_manager,m_service, username, m_ntfHandler);

            // Busy or response errors on all five attempts mean five sleeps, about 12.5 seconds,
            // before the last error is thrown.
            int subscribeNum = 5;
            int subscribeRetryInterval = 2500;
            bool bSuccess = false;
            Exception helpEx = null;
            // ServerBusyException is caught before ServiceResponseException because C# requires a
            // derived exception's catch to precede its base's.
            for (int i = 0; i < subscribeNum; i++)
            {
                try
                {
                    m_notification.subscribe();
                    bSuccess = true;
                    break;
                }
                catch (ServerBusyException err)
                {
                    m_service.TraceListener.Trace("Error", "subscribeNotifications busy info =" + err.ToString());
                    m_service.TraceListener.Trace("Error", "subscribeNotifications busy exception=" + err.Message + " Username=" + username);
                    helpEx = err;
                    // Unsubscribe to free the EWS resource, otherwise server will crash
                    clearSubscribe();
                    System.Threading.Thread.Sleep(subscribeRetryInterval);
                    continue;
                }
                catch (ServiceResponseException err)
                {
                    m_service.TraceListener.Trace("Error", "subscribeNotifications response exception=" + err.Message + " Username=" + username + " ErrorCode="
                        + err.ErrorCode);
                    // The failed subscription is cleared before it is retried or abandoned.
                    clearSubscribe();
                    helpEx = err;
                    // A missing mailbox cannot succeed on retry, so the loop stops and the error
                    // is thrown.
                    if (err.ErrorCode == ServiceError.ErrorNonExistentMailbox)
                    {
                        m_service.TraceListener.Trace("Error", "subscribeNotifications response ErrorNonExistentMailbox exception=" + err.ToString());
                        break;
                    }
                    System.Threading.Thread.Sleep(subscribeRetryInterval);
                    continue;
                }
                catch (ServiceRequestException err)
                {
                    helpEx = err;
                    m_service.TraceListener.Trace("Error", "subscribeNotifications request exception=" + err.Message + " Username=" + username);
                    // Request errors are not retried; the loop ends and the exception is thrown
                    // below.
                    break;
                }
                catch (System.Exception err)
                {
                    helpEx = err;
                    m_service.TraceListener.Trace("Error", "subscribeNotifications exception info=" + err.ToString());
                    break;
                }
            }
            // helpEx holds the last caught exception, which is never null when bSuccess is false.
            if (!bSuccess)
            {
                throw helpEx;
            }
        }
        
        /// <summary>
        /// Exceptions from unsubscribe pass to the caller here, unlike in clearSubscribe.
        /// </summary>
        public void unsubscribeNotifications()
        {
            m_notification.unsubscribe();
        }
    }
}
