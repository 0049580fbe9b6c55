// Stand-in for the EWS Managed API's ExchangeService, its credentials, tracing and errors:
// requests run in-process against ExchangeStandIn's mailbox store. Not the real library.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2010_SP1 }
    public enum ConnectingIdType { SmtpAddress }
    public enum ServiceError
    {
        NoError, ErrorItemNotFound, ErrorNonExistentMailbox, ErrorMessageDispositionMoved,
        ErrorCannotDeleteObject, ErrorRecurrenceHasNoOccurrence
    }

    [Flags]
    public enum TraceFlags : long { None = 0, EwsRequest = 1, EwsResponse = 2, EwsResponseHttpHeaders = 4, All = long.MaxValue }

    public interface ITraceListener
    {
        void Trace(string traceType, string traceMessage);
    }

    public delegate bool AutodiscoverRedirectionUrlValidationCallback(string redirectionUrl);

    public abstract class ExchangeCredentials
    {
        public static implicit operator ExchangeCredentials(NetworkCredential credentials)
        {
            return new WebCredentials(credentials.UserName, credentials.Password, credentials.Domain);
        }
    }

    public sealed class WebCredentials : ExchangeCredentials
    {
        public WebCredentials(string username, string password) : this(username, password, "") { }
        /// <summary>
        /// Both constructors discard what they are given, and OAuthCredentials does the same with
        /// its token, so any user name, password or token passes; AutodiscoverUrl looks only at
        /// whether Credentials is null.
        /// </summary>
        public WebCredentials(string username, string password, string domain) { }
    }

    public sealed class OAuthCredentials : ExchangeCredentials
    {
        public OAuthCredentials(string token) { }
    }

    public sealed class ImpersonatedUserId
    {
        public ImpersonatedUserId(ConnectingIdType idType, string id) { Id = id; }
        public string Id { get; }
    }

    public class ServiceLocalException : Exception
    {
        public ServiceLocalException(string message) : base(message) { }
    }

    public class AutodiscoverLocalException : ServiceLocalException
    {
        public AutodiscoverLocalException(string message) : base(message) { }
    }

    public class ServiceXmlDeserializationException : ServiceLocalException
    {
        public ServiceXmlDeserializationException(string message) : base(message) { }
    }

    public class ServiceRequestException : Exception
    {
        public ServiceRequestException(string message) : base(message) { }
    }

    public class ServiceResponseException : Exception
    {
        internal ServiceResponseException(ServiceError code, string message) : base(message) { ErrorCode = code; }
        public ServiceError ErrorCode { get; }
    }

    public class ServerBusyException : ServiceResponseException
    {
        /// <summary>
        /// ErrorCode is NoError here; the real ServerBusyException carries ErrorServerBusy, which
        /// this ServiceError enum lacks, and it also gives a back-off time.
        /// </summary>
        internal ServerBusyException(string message) : base(ServiceError.NoError, message) { }
    }

    public class ExchangeService
    {
        public ExchangeService(ExchangeVersion version) { }

        public string ConnectionGroupName { get; set; }
        /// <summary>
        /// Execute never reads Timeout: requests run in-process and never time out.
        /// </summary>
        public int Timeout { get; set; }
        public ITraceListener TraceListener { get; set; }
        public TraceFlags TraceFlags { get; set; }
        public bool TraceEnabled { get; set; }
        public Uri Url { get; set; }
        public ExchangeCredentials Credentials { get; set; }
        public ImpersonatedUserId ImpersonatedUserId { get; set; }
        public IDictionary<string, string> HttpHeaders { get; } = new Dictionary<string, string>();

        /// <summary>Finds the EWS URL of a mailbox the server holds; like the server, it refuses
        /// a service that has no credentials to authenticate with.</summary>
        public void AutodiscoverUrl(string emailAddress, AutodiscoverRedirectionUrlValidationCallback validateRedirectionUrlCallback)
        {
            if (Credentials == null || !ExchangeStandIn.Holds(emailAddress))
            {
                throw new AutodiscoverLocalException("The Autodiscover service couldn't be located.");
            }
            Url = new Uri(ExchangeStandIn.EwsUrl(emailAddress));
        }

        public FindItemsResults<Item> FindItems(FolderId parentFolderId, SearchFilter searchFilter, ItemView view)
        {
            return Execute("FindItem", box => new FindItemsResults<Item>(this,
                box.Items.Where(i => i.Folder == parentFolderId.Name && searchFilter.Matches(i)), view));
        }

        public StreamingSubscription SubscribeToStreamingNotifications(IEnumerable<FolderId> folderIds, params EventType[] eventTypes)
        {
            return Execute("Subscribe", box =>
            {
                var subscription = new StreamingSubscription(this, box, eventTypes);
                ExchangeStandIn.Subscriptions.Add(subscription);
                return subscription;
            });
        }

        internal void Trace(TraceFlags flag, string traceType, string message)
        {
            if (TraceEnabled && (TraceFlags & flag) != 0 && TraceListener != null)
            {
                TraceListener.Trace(traceType, message);
            }
        }

        /// <summary>Runs one request on the impersonated mailbox under the store lock, traced as
        /// EWS request and response.</summary>
        internal T Execute<T>(string operation, Func<Mailbox, T> request)
        {
            string mailbox = ImpersonatedUserId == null ? "" : ImpersonatedUserId.Id;
            // The trace holds a one-line summary, not the SOAP XML that the real library writes
            // for EwsRequest and EwsResponse.
            Trace(TraceFlags.EwsRequest, "EwsRequest", "<m:" + operation + "> mailbox=" + mailbox + " url=" + Url);
            if (Url == null)
            {
                throw new ServiceLocalException("The Url property on the ExchangeService object must be set.");
            }
            try
            {
                T result;
                lock (ExchangeStandIn.Lock)
                {
                    Mailbox box = ExchangeStandIn.Find(mailbox);
                    if (box == null)
                    {
                        throw new ServiceResponseException(ServiceError.ErrorNonExistentMailbox, "The SMTP address has no mailbox associated with it.");
                    }
                    result = request(box);
                }
                Trace(TraceFlags.EwsResponseHttpHeaders, "EwsResponseHttpHeaders", string.Join(Environment.NewLine, HttpHeaders.Select(h => h.Key + ": " + h.Value)));
                Trace(TraceFlags.EwsResponse, "EwsResponse", "<m:" + operation + "Response> ResponseCode=NoError");
                return result;
            }
            catch (ServiceResponseException e)
            {
                Trace(TraceFlags.EwsResponse, "EwsResponse", "<m:" + operation + "Response> ResponseCode=" + e.ErrorCode);
                throw;
            }
        }
    }
}
