// Stand-in for the EWS Managed API's Autodiscover client: it answers from ExchangeStandIn's
// mailbox list, for the mailboxes it holds. Not the real library.
using System;
using System.Collections.Generic;
using Microsoft.Exchange.WebServices.Data;

namespace Microsoft.Exchange.WebServices.Autodiscover
{
    public enum UserSettingName { ExternalEwsUrl }
    public enum AutodiscoverErrorCode { NoError, RedirectAddress, RedirectUrl, InvalidUser }

    public sealed class GetUserSettingsResponse
    {
        public AutodiscoverErrorCode ErrorCode { get; internal set; }
        public string ErrorMessage { get; internal set; }
        public string RedirectTarget { get; internal set; }
        public IDictionary<UserSettingName, object> Settings { get; } = new Dictionary<UserSettingName, object>();
    }

    public sealed class AutodiscoverService
    {
        public AutodiscoverService(string domain) { }

        public ExchangeCredentials Credentials { get; set; }
        public Uri Url { get; set; }
        public bool EnableScpLookup { get; set; }
        public AutodiscoverRedirectionUrlValidationCallback RedirectionUrlValidationCallback { get; set; }
        public bool PreAuthenticate { get; set; }
        public TraceFlags TraceFlags { get; set; }
        public bool TraceEnabled { get; set; }

        /// <summary>Answers for the mailboxes the server holds, when found from the domain (no Url)
        /// or asked at the server's own endpoint, https://autodiscover.DOMAIN/...; another
        /// endpoint, such as Exchange Online's, holds none of them.</summary>
        public GetUserSettingsResponse GetUserSettings(string userSmtpAddress, params UserSettingName[] userSettingNames)
        {
            var response = new GetUserSettingsResponse();
            string ownHost = "autodiscover." + userSmtpAddress.Substring(userSmtpAddress.IndexOf('@') + 1);
            if (!ExchangeStandIn.Holds(userSmtpAddress) || (Url != null && !Url.Host.Equals(ownHost, StringComparison.OrdinalIgnoreCase)))
            {
                response.ErrorCode = AutodiscoverErrorCode.InvalidUser;
                response.ErrorMessage = "Invalid user: '" + userSmtpAddress + "'";
                return response;
            }
            response.Settings[UserSettingName.ExternalEwsUrl] = ExchangeStandIn.EwsUrl(userSmtpAddress);
            return response;
        }
    }
}
