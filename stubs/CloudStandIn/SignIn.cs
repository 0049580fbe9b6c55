// Stand-in for the sign-in service (login.microsoftonline.com): the instance discovery and
// the client-credentials token endpoint that MSAL calls. It knows one app id and secret, from
// the command line, and issues random bearer tokens that Graph.cs then accepts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace CloudStandIn
{
    internal class SignIn
    {
        private const int LifetimeSeconds = 3599;
        private readonly string m_appId;
        private readonly string m_secret;
        private readonly Dictionary<string, Tuple<string, DateTime>> m_tokens = new Dictionary<string, Tuple<string, DateTime>>();

        public SignIn(string appId, string secret)
        {
            m_appId = appId;
            m_secret = secret;
        }

        /// <summary>The resource (such as https://graph.microsoft.com) that a live token was
        /// issued for, or null.</summary>
        public string Audience(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
            lock (m_tokens)
            {
                Tuple<string, DateTime> token;
                return m_tokens.TryGetValue(authorization.Substring(7), out token) && token.Item2 > DateTime.UtcNow ? token.Item1 : null;
            }
        }

        public Response Handle(Request request)
        {
            if (request.Path.EndsWith("/discovery/instance", StringComparison.Ordinal))
            {
                string authorize;
                request.Query.TryGetValue("authorization_endpoint", out authorize);
                string tenant = new Uri(authorize ?? "https://login.microsoftonline.com/common/").Segments.ElementAtOrDefault(1)?.TrimEnd('/') ?? "common";
                return Json(200, new JObject
                {
                    ["tenant_discovery_endpoint"] = "https://login.microsoftonline.com/" + tenant + "/v2.0/.well-known/openid-configuration",
                    ["api-version"] = "1.1",
                    ["metadata"] = new JArray(new JObject
                    {
                        ["preferred_network"] = "login.microsoftonline.com",
                        ["preferred_cache"] = "login.windows.net",
                        ["aliases"] = new JArray("login.microsoftonline.com", "login.windows.net", "login.microsoft.com", "sts.windows.net")
                    })
                });
            }
            // Only the client-credentials grant with a client_secret is taken here; the real token
            // endpoint also takes other grants, and a client_assertion in place of the secret.
            if (request.Method == "POST" && Regex.IsMatch(request.Path, "^/[^/]+/oauth2/v2.0/token$"))
            {
                var form = request.Body.Split('&').Where(p => p.Contains('=')).ToDictionary(
                    p => Uri.UnescapeDataString(p.Substring(0, p.IndexOf('='))),
                    p => Uri.UnescapeDataString(p.Substring(p.IndexOf('=') + 1).Replace('+', ' ')));
                string value;
                if (!form.TryGetValue("grant_type", out value) || value != "client_credentials")
                {
                    return Error(400, "unsupported_grant_type", "AADSTS70003: The app requested an unsupported grant type.");
                }
                if (!form.TryGetValue("client_id", out value) || value != m_appId)
                {
                    return Error(400, "unauthorized_client", "AADSTS700016: Application was not found in the directory.");
                }
                if (!form.TryGetValue("client_secret", out value) || value != m_secret)
                {
                    return Error(401, "invalid_client", "AADSTS7000215: Invalid client secret provided.");
                }
                string scope;
                form.TryGetValue("scope", out scope);
                string resource = (scope ?? "").Split(' ').Where(s => s.EndsWith("/.default", StringComparison.Ordinal))
                    .Select(s => s.Substring(0, s.Length - "/.default".Length)).FirstOrDefault();
                if (resource == null)
                {
                    return Error(400, "invalid_scope", "AADSTS1002012: The provided value for scope is not valid for client credentials.");
                }
                // A token is 64 hex digits from two GUIDs, not the signed JWT the real service
                // issues, so it holds no claims to decode; only Audience in this process can check
                // it.
                string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
                lock (m_tokens) m_tokens[token] = Tuple.Create(resource, DateTime.UtcNow.AddSeconds(LifetimeSeconds));
                return Json(200, new JObject
                {
                    ["token_type"] = "Bearer", ["expires_in"] = LifetimeSeconds, ["ext_expires_in"] = LifetimeSeconds, ["access_token"] = token
                });
            }
            return null;
        }

        private static Response Error(int status, string error, string description)
        {
            // error_codes stays empty here, where the real service lists the numeric codes.
            return Json(status, new JObject { ["error"] = error, ["error_description"] = description, ["error_codes"] = new JArray() });
        }

        internal static Response Json(int status, JToken body)
        {
            return new Response(status, body.ToString(Newtonsoft.Json.Formatting.None));
        }
    }
}
