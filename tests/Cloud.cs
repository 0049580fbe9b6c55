/*
 * Runs one shared CloudStandIn process for the whole test run and talks to it as a mailbox user.
 * All the work happens in the static constructor the first time any member is touched, which is
 * why Start has an empty body: calling it only forces that constructor. The constructor picks a
 * free loopback port and sets https_proxy to it. It then starts the process, waits for its
 * listening line, fetches a client-credentials token and adds it to the shared HttpClient. Call,
 * Deliver and Inbox then send plain HTTP requests to that port under /v1.0/users/.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Tests
{
    /// <summary>Starts the cloud stand-in once for the test run, points this process at it as
    /// its HTTPS proxy, and acts as a mailbox user with plain requests to its port.</summary>
    public static class Cloud
    {
        /// <summary>
        /// These values go to the process on its command line and are reused by the token request
        /// and by tests that build managers, so both sides must agree.
        /// </summary>
        public const string AppId = "app-1";
        public const string Tenant = "tenant-1";
        public const string Secret = "secret-1";
        /// <summary>
        /// Passed as --rate; the throttling test sends three times this many calls so that a 429 is
        /// sure to occur.
        /// </summary>
        public const int RatePerSecond = 30;
        /// <summary>
        /// Set once in the static constructor; every URL and the proxy setting use it.
        /// </summary>
        public static readonly int Port;
        private static readonly HttpClient s_http;
        private static readonly Process s_process;

        /// <summary>Starts the stand-in, once.</summary>
        public static void Start() { }

        static Cloud()
        {
            // Binding port 0 lets the OS pick a free port; the listener is stopped at once so the
            // process can bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Before any HttpClient of the process is made: the proxy setting is read once.
            Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:" + Port);
            s_http = new HttpClient();
            // Walks up from the test binaries' directory until it finds one containing
            // stubs/CloudStandIn/certs.
            string certs = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(certs, "stubs/CloudStandIn/certs"))) certs = Path.GetDirectoryName(certs);
            // Mailboxes t1 to t101 serve the over-a-hundred polling test, and g1 to g7 the other
            // GraphManager tests; all are joined into one comma-separated argument.
            string mailboxes = string.Join(",", Enumerable.Range(1, 101).Select(i => "t" + i + "@contoso.com")) +
                ",g1@contoso.com,g2@contoso.com,g3@contoso.com,g4@contoso.com,g5@contoso.com,g6@contoso.com,g7@contoso.com";
            // Output is redirected so it can be watched for the ready line, and the error stream
            // is read and dropped so that neither pipe is left unread.
            s_process = Process.Start(new ProcessStartInfo("mono",
                "CloudStandIn.exe --port " + Port + " --app-id " + AppId + " --secret " + Secret + " --rate " + RatePerSecond +
                " --mailboxes " + mailboxes + " --denied denied@contoso.com --certs " + Path.Combine(certs, "stubs/CloudStandIn/certs"))
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            });
            // Kills the server when the test process exits.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => s_process.Kill();
            var ready = new ManualResetEventSlim();
            // The first output line starting with listening sets ready; the constructor blocks on
            // it for up to 30 s and throws if it never comes.
            s_process.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.StartsWith("listening")) ready.Set(); };
            s_process.ErrorDataReceived += (s, e) => { };
            s_process.BeginOutputReadLine();
            s_process.BeginErrorReadLine();
            if (!ready.Wait(30000)) throw new InvalidOperationException("the cloud stand-in did not start");
            // The token request goes to the tenant's oauth2/v2.0/token path on the local port. The
            // access_token field of the JSON answer becomes a Bearer header on every later request
            // through s_http.
            string token = (string)JObject.Parse(s_http.PostAsync(Url("/" + Tenant + "/oauth2/v2.0/token"), new StringContent(
                "grant_type=client_credentials&client_id=" + AppId + "&client_secret=" + Secret + "&scope=https%3A%2F%2Fgraph.microsoft.com%2F.default",
                Encoding.ASCII, "application/x-www-form-urlencoded")).Result.Content.ReadAsStringAsync().Result)["access_token"];
            s_http.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
        }

        /// <summary>
        /// Plain http to the loopback port, unlike the https calls of the code under test, which
        /// reach the same port through the proxy setting.
        /// </summary>
        private static string Url(string path) { return "http://127.0.0.1:" + Port + path; }

        /// <summary>A Graph request sent plainly, as the mailbox user; the JSON answer or null.</summary>
        public static JObject Call(string method, string path, JObject body = null)
        {
            // The path is appended after /v1.0/users/, so callers pass the user address followed
            // by the rest.
            var request = new HttpRequestMessage(new HttpMethod(method), Url("/v1.0/users/" + path));
            if (body != null) request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            HttpResponseMessage response = s_http.SendAsync(request).Result;
            // On 429 the call waits one second and tries again, with no limit on attempts.
            // Recursing builds a new HttpRequestMessage, since a sent one cannot be sent again.
            if (response.StatusCode == (HttpStatusCode)429)
            {
                Thread.Sleep(1000);
                return Call(method, path, body);
            }
            string text = response.Content.ReadAsStringAsync().Result;
            // Any other failure throws with the status code and body text; a successful empty body
            // gives null.
            if (!response.IsSuccessStatusCode) throw new HttpRequestException((int)response.StatusCode + " " + text);
            return text.Length == 0 ? null : JObject.Parse(text);
        }

        /// <summary>Delivers a message to the user's Inbox, with the three extended properties when
        /// a vmId is given, and returns its id there.</summary>
        public static string Deliver(string user, string vmId = null)
        {
            // The draft is addressed to the same user it is created for, so sending it puts the
            // message in that user's own Inbox.
            var draft = new JObject
            {
                ["subject"] = "hello",
                ["toRecipients"] = new JArray(new JObject { ["emailAddress"] = new JObject { ["address"] = user + "@contoso.com" } })
            };
            if (vmId != null)
            {
                // The three named string properties carry vmId, mx- plus vmId and uid- plus vmId.
                // The GraphManager tests expect new lines built from them, such as
                // new|mx-vm-new|vm-new|uid-vm-new|g1| followed by the id.
                draft["singleValueExtendedProperties"] = new JArray(
                    Property("{69B65129-8C53-4836-A787-D31E014C4D40}", "VmId", vmId),
                    Property("{10167C8F-5779-4284-995D-74C98CF8D8CD}", "mxSysId", "mx-" + vmId),
                    Property("{1D74BBCE-4A0C-425F-AA9B-B9CB20A98E2E}", "userId", "uid-" + vmId));
            }
            // The new message's id is found by comparing Inbox ids before and after the send.
            // Single throws unless exactly one new id appeared, so two deliveries racing on one
            // user would fail here.
            var before = Inbox(user).Select(m => (string)m["id"]).ToList();
            string id = (string)Call("POST", user + "@contoso.com/messages", draft)["id"];
            Call("POST", user + "@contoso.com/messages/" + id + "/send");
            return Inbox(user).Select(m => (string)m["id"]).Except(before).Single();
        }

        private static JObject Property(string set, string name, string value)
        {
            // Graph's id form for a named string property: String, the property set, Name, then
            // the name.
            return new JObject { ["id"] = "String " + set + " Name " + name, ["value"] = value };
        }

        /// <summary>The user's Inbox, newest first, with the extended properties.</summary>
        public static JObject[] Inbox(string user)
        {
            // $expand returns the extended properties with each message; only the value array of
            // the answer is returned, in the server's order.
            return Call("GET", user + "@contoso.com/mailFolders/Inbox/messages?$expand=singleValueExtendedProperties")["value"].Cast<JObject>().ToArray();
        }
    }
}
