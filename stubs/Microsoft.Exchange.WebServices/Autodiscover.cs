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

        public GetUserSettingsResponse GetUserSettings(string userSmtpAddress, params UserSettingName[] userSettingNames)
        {
            var response = new GetUserSettingsResponse();
            if (!ExchangeStandIn.Holds(userSmtpAddress))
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
