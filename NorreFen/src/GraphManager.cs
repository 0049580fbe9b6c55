/*
 * Delivers voicemail and fax items into Exchange Online mailboxes through Microsoft Graph, and
 * watches each subscribed user's Inbox by polling a messages/delta cursor. subscribeUser registers
 * a per-user state, and one background scheduler loop polls the users that are due, with bounded
 * concurrency. The first poll of a user primes a baseline of known ids; later polls compare delta
 * items against that baseline and raise the new, modified, delete or exclude callbacks.
 * Caller-driven operations block on the same SendAsync path as the poller, which adds a cached
 * client-credentials token, an optional global request-rate gate, a tenant-wide throttle backoff
 * and retries. Each user's Gate semaphore serializes the work that touches that user's KnownIds
 * and DeltaLink.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace NorreFen
{
    /// <summary>
    /// Microsoft Graph (REST/OData) backend for Exchange Online mailboxes.
    ///
    /// Notifications are poll-based: a per-user Inbox "messages/delta" cursor reports
    /// added / changed / removed items through the delegates:
    ///   new item               -> callNewEvDlg
    ///   changed                -> callModifiedEvDlg
    ///   removed                -> callDeleteEvDlg
    ///   mailbox gone / denied  -> callExcludeEvDlg
    ///
    /// Ids: requests ask for immutable ids. Legacy EWS ids are resolved through the VmId
    /// extended property.
    /// </summary>
    public class GraphManager
    {
        // ------------------------------------------------------------------ constants
        private const string GraphBase = "https://graph.microsoft.com/v1.0";
        /// <summary>
        /// The ".default" scope asks for whatever application permissions the app registration has
        /// been granted, which the client-credentials flow in AcquireTokenAsync requires.
        /// </summary>
        private const string GraphScope = "https://graph.microsoft.com/.default";
        // Optional machine overrides (read once at construction): GraphPollIntervalMs,
        // GraphPollParallelism, GraphMaxRequestsPerSec and GraphEagerPrime. The clamps
        // below only guard against nonsense registry values.
        private const int MinPollIntervalMs = 5000;       // floor for GraphPollIntervalMs
        private const int MaxPollIntervalMs = 3600000;    // cap for GraphPollIntervalMs
        private const int DefaultMaxParallelism = 24;     // concurrent per-user polls
        /// <summary>
        /// SendAsync retries while attempt &lt;= MaxHttpRetries, so one call makes at most five
        /// HTTP attempts before it throws GraphRequestException.
        /// </summary>
        private const int MaxHttpRetries = 4;             // attempts 1..4 are retried
        /// <summary>
        /// CaptureDeliveredItem makes six lookups with a one-second sleep between them, so the
        /// delivered copy is searched for over about five seconds after send.
        /// </summary>
        private const int DeliveryLookupAttempts = 6;     // retry the indexed find after addItem
        private const int DeliveryLookupDelayMs = 1000;
        /// <summary>
        /// Used only when addItem waits for a user's Gate to record the delivered id. On timeout
        /// the capture is skipped and the delta poll reports the item instead.
        /// </summary>
        private const int GateAcquireTimeoutMs = 30000;   // do not block caller threads forever
        /// <summary>
        /// After clamping to MinRequestsPerSec..MaxRequestsPerSec, a value of 0 means no RateGate
        /// is created and requests are not rate-capped.
        /// </summary>
        private const int DefaultMaxRequestsPerSec = 200;
        private const int MinRequestsPerSec = 0;
        private const int MaxRequestsPerSec = 5000;
        /// <summary>
        /// The scheduler's sleep between passes is clamped to this range when it is idle. 200 ms is
        /// also the pause after a completed batch.
        /// </summary>
        private const int MinSchedulerTickMs = 200;
        private const int MaxSchedulerTickMs = 2000;
        private const int MaxThrottleBackoffMs = 120000;  // cap for Retry-After based backoff

        // ------------------------------------------------------------------ delegates/state
        private readonly TraceListener m_trace;
        /// <summary>
        /// Host callbacks. Each one except m_validatedEv is invoked through a callXxxEvDlg wrapper
        /// under m_cbLock. PollUserSafeAsync calls m_validatedEv directly.
        /// </summary>
        private readonly NewEventDelegate m_newEv;
        private readonly DeleteEventDelegate m_deleteEv;
        private readonly ModifiedEventDelegate m_modifiedEv;
        private readonly ExcludeEventDelegate m_excludeEv;
        private readonly LostEventDelegate m_lostEv;
        private readonly UserValidatedDelegate m_validatedEv;
        /// <summary>
        /// Default domain that buildEmail appends to bare usernames when the caller passes none. A
        /// null becomes empty, and an empty domain leaves usernames unchanged.
        /// </summary>
        private readonly string m_domain;
        /// <summary>
        /// Not readonly, because updateLogLevel changes it at runtime. Log, LogHttp and TraceBody
        /// read it on every call.
        /// </summary>
        private int m_logLevel;
        private readonly int m_pollIntervalOverride;      // 0 = adaptive tiers
        private readonly int m_maxParallelism;            // concurrent polls
        private readonly int m_maxRequestsPerSec;         // global req/s cap (0 = off)
        private readonly bool m_eagerPrime;               // prime new subs immediately
        private readonly RateGate m_rateGate;             // null when capping disabled
        private readonly int m_maxDuePerPass;             // bounded fair batch size
        /// <summary>
        /// The token cache is read without the lock through Volatile/Interlocked in
        /// AcquireTokenAsync. The expiry is held as UTC ticks set five minutes before the real
        /// expiry.
        /// </summary>
        private string m_cachedToken;
        private long m_tokenExpiresUtcTicks;
        /// <summary>
        /// UTC ticks before which no new Graph request is sent. Only PublishThrottleBackoff moves
        /// it, and only later; the poll loop and WaitForThrottleBackoffAsync read it.
        /// </summary>
        private long m_throttleUntilTicks;

        private readonly IConfidentialClientApplication m_app;
        /// <summary>
        /// One HttpClient shared by every request. Its 10-minute timeout surfaces as
        /// TaskCanceledException, which SendAsync treats as retryable.
        /// </summary>
        private readonly HttpClient m_http;
        /// <summary>
        /// Single permit, so only one token refresh talks to MSAL at a time. Other callers wait on
        /// it and then reuse the fresh token.
        /// </summary>
        private readonly SemaphoreSlim m_tokenLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The loop task, its cancellation source and the wake semaphore are swapped under
        /// m_pollerLock by EnsurePollerStarted and StopPoller. m_pollGate is replaced on each
        /// start.
        /// </summary>
        private Task m_pollLoopTask;
        private CancellationTokenSource m_pollCts;
        private SemaphoreSlim m_pollGate;                 // bounded concurrency (rebuilt per start)
        private SemaphoreSlim m_pollWake;                 // early scheduler wakeup (rebuilt per start)

        private readonly object m_usersLock = new object();
        /// <summary>
        /// Keyed by the username exactly as the caller passes it. The default string comparer
        /// applies, so "User" and "user" are separate entries.
        /// </summary>
        private readonly Dictionary<string, GraphUserState> m_users = new Dictionary<string, GraphUserState>();

        /// <summary>
        /// Serializes every callback that goes through a callXxxEvDlg wrapper. A host callback that
        /// blocks therefore delays notifications from all concurrent poll tasks.
        /// </summary>
        private readonly object m_cbLock = new object();
        private readonly object m_idMapLock = new object();
        /// <summary>
        /// Cache of legacy EWS id to Graph id used by ResolveStoredId. A null value records a
        /// lookup that found nothing, and entries stay for the life of the manager.
        /// </summary>
        private readonly Dictionary<string, string> m_ewsToGraphId = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Guards m_pollLoopTask, m_pollCts and m_pollWake, so a concurrent start and stop cannot
        /// interleave.
        /// </summary>
        private readonly object m_pollerLock = new object();

        // ------------------------------------------------------------------ constructor
        public GraphManager(TraceListener trace, NewEventDelegate newEv, DeleteEventDelegate deleteEv,
            ModifiedEventDelegate modifiedEv, ExcludeEventDelegate excludeEv, LostEventDelegate lostEv,
            UserValidatedDelegate validatedEv, bool isOnline, string domain, string serviceAccount,
            string servicePassword, string serviceAppId, string serviceTntId, string serviceClientSc,
            string discoverUrl, int logLevel)
        {
            // serviceAccount, servicePassword and discoverUrl are part of the signature, but only
            // the app id, tenant id and client secret are used to authenticate.
            m_trace = trace;
            m_newEv = newEv;
            m_deleteEv = deleteEv;
            m_modifiedEv = modifiedEv;
            m_excludeEv = excludeEv;
            m_lostEv = lostEv;
            m_validatedEv = validatedEv;
            m_domain = domain ?? "";
            m_logLevel = logLevel;

            // These are process-wide ServicePointManager settings. The TLS flags are ORed in, and
            // the connection limit is raised so many concurrent polls are not queued behind a few
            // connections per host.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = 5000;

            // Both checks throw before any client or token work starts, so a misconfigured
            // instance never reaches the poller.
            if (!isOnline)
            {
                throw new GraphRequestException(
                    "Microsoft Graph migration requires Exchange Online (isOnline=true). On-premises Exchange is not supported by Graph.");
            }
            if (string.IsNullOrEmpty(serviceAppId) || string.IsNullOrEmpty(serviceTntId) || string.IsNullOrEmpty(serviceClientSc))
            {
                throw new GraphRequestException("Graph app-only authentication requires appId, tenantId and client secret.");
            }

            try
            {
                // MSAL builder errors, such as a malformed tenant id, are wrapped in
                // GraphRequestException with the original as the inner exception.
                m_app = ConfidentialClientApplicationBuilder.Create(serviceAppId)
                    .WithClientSecret(serviceClientSc)
                    .WithTenantId(serviceTntId)
                    .Build();
            }
            catch (Exception ex)
            {
                throw new GraphRequestException("Failed to build Graph confidential client: " + ex.Message, ex);
            }

            m_http = new HttpClient();
            m_http.Timeout = TimeSpan.FromMinutes(10);

            // Registry overrides are read once here. Changing the registry values later has no
            // effect until a new GraphManager is built.
            m_pollIntervalOverride = ResolvePollIntervalOverrideMs();
            m_maxParallelism = ResolveMaxParallelism();
            m_maxRequestsPerSec = ResolveMaxRequestsPerSec();
            m_eagerPrime = ResolveEagerPrime();
            // The second RateGate argument is max(rate, parallelism). For example, 200 req/s with
            // 24 parallel polls gives 200, and 10 req/s with 24 gives 24.
            if (m_maxRequestsPerSec > 0)
            {
                int burstCapacity = Math.Max(m_maxRequestsPerSec, m_maxParallelism);
                m_rateGate = new RateGate(m_maxRequestsPerSec, burstCapacity);
            }
            // Batch cap per scheduler pass: 24 parallel gives max(192, 256) = 256, and 100
            // parallel gives 800.
            m_maxDuePerPass = Math.Max(m_maxParallelism * 8, 256);

            try
            {
                // A token is fetched eagerly so that bad credentials or tenant settings fail the
                // constructor instead of the first poll.
                AcquireTokenAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                throw new GraphRequestException("Failed to acquire Graph token: " + ex.Message, ex);
            }

            Log("Logic", "GraphManager initialized for tenant=" + serviceTntId +
                (m_pollIntervalOverride > 0
                    ? " pollIntervalMs=" + m_pollIntervalOverride + "ms (fixed override)"
                    : " pollIntervalMs=adaptive (15s/30s/60s/90s/120s by user count)") +
                " maxParallelism=" + m_maxParallelism +
                " maxReqPerSec=" + m_maxRequestsPerSec +
                " eagerPrime=" + m_eagerPrime);
        }

        // ------------------------------------------------------------------ scale configuration
        /// <summary>
        /// Poll cadence override from the product registry value GraphPollIntervalMs.
        /// 0/absent = adaptive tiers by user count. Other values are clamped to 5s..1h.
        /// </summary>
        private static int ResolvePollIntervalOverrideMs()
        {
            int v;
            // Only positive values count. For example, 1000 becomes 5000, 7200000 becomes 3600000,
            // and 0, a negative number or an absent value returns 0 to select the adaptive tiers.
            if (TryReadProductRegistryInt("GraphPollIntervalMs", out v) && v > 0)
            {
                if (v < MinPollIntervalMs) v = MinPollIntervalMs;
                if (v > MaxPollIntervalMs) v = MaxPollIntervalMs;
                return v;
            }
            return 0;
        }

        /// <summary>
        /// Effective per-user poll cadence: the fixed override when set, otherwise the tier
        /// for the number of subscribed users.
        /// </summary>
        private int EffectivePollIntervalMs
        {
            get
            {
                // The user count is read under m_usersLock on every call. The adaptive interval
                // therefore follows subscribe and unsubscribe without any stored state.
                if (m_pollIntervalOverride > 0) return m_pollIntervalOverride;
                int count;
                lock (m_usersLock)
                {
                    count = m_users.Count;
                }
                return GetTieredIntervalMs(count);
            }
        }

        // ------------------------------------------------------------------
        // Tier lookup (threshold = max users, interval = poll ms):
        //   100  -> 15s      (<=100 subscribed users)
        //   500  -> 30s      (<=500)
        //   2000 -> 60s      (<=2000)
        //   5000 -> 90s      (<=5000)
        //   >5000-> 120s     (>5000 users)
        // ------------------------------------------------------------------
        private static readonly int[,] PollTiers = new int[,]
        {
            {   100, 15000 },    // <=100 users  : 15s
            {   500, 30000 },    // <=500 users  : 30s
            {  2000, 60000 },    // <=2000 users : 60s
            {  5000, 90000 },    // <=5000 users : 90s
            {  int.MaxValue, 120000 }, // >5000     : 120s
        };

        private static int GetTieredIntervalMs(int userCount)
        {
            // Returns the interval of the first tier whose threshold is at least the count. For
            // example, 0 or 100 users gives 15000, 101 gives 30000 and 5001 gives 120000.
            for (int i = 0; i < PollTiers.GetLength(0); i++)
            {
                if (userCount <= PollTiers[i, 0])
                {
                    return PollTiers[i, 1];
                }
            }
            return MaxThrottleBackoffMs;
        }

        /// <summary>Max concurrent per-user polls. GraphPollParallelism overrides (default 24),
        /// clamped to 1..100.</summary>
        private static int ResolveMaxParallelism()
        {
            int v = DefaultMaxParallelism;
            int fromReg;
            // A registry value of 0 or below becomes 1, and 500 becomes 100. An unreadable value
            // keeps the default of 24.
            if (TryReadProductRegistryInt("GraphPollParallelism", out fromReg)) v = fromReg;
            if (v < 1) v = 1;
            if (v > 100) v = 100;
            return v;
        }

        /// <summary>Global Graph request budget across paging, retries and throttle backoff. GraphMaxRequestsPerSec overrides
        /// (default 200), clamped to 0..5000. 0 = disabled.</summary>
        private static int ResolveMaxRequestsPerSec()
        {
            int v = DefaultMaxRequestsPerSec;
            int fromReg;
            // -5 clamps to 0, which disables rate capping, and 10000 clamps to 5000.
            if (TryReadProductRegistryInt("GraphMaxRequestsPerSec", out fromReg)) v = fromReg;
            if (v < MinRequestsPerSec) v = MinRequestsPerSec;
            if (v > MaxRequestsPerSec) v = MaxRequestsPerSec;
            return v;
        }

        /// <summary>GraphEagerPrime != 0 primes new subscriptions inline in subscribeUser.
        /// Default 0 = defer prime to the poller.</summary>
        private static bool ResolveEagerPrime()
        {
            int fromReg;
            // Any nonzero integer, negative ones included, turns eager priming on. A missing or
            // unparsable value leaves it off.
            return TryReadProductRegistryInt("GraphEagerPrime", out fromReg) && fromReg != 0;
        }

        /// <summary>
        /// With a null module handle, GetModuleFileNameW returns the full path of the current
        /// process's executable.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetModuleFileNameW(IntPtr hModule, StringBuilder lpFilename, uint nSize);

        /// <summary>
        /// Reads an integer from HKLM\SOFTWARE\&lt;CompanyName&gt;\&lt;ProductName&gt;, both taken from the
        /// version info of the process executable. Absent value -> caller default.
        /// </summary>
        private static bool TryReadProductRegistryInt(string valueName, out int result)
        {
            // result is 0 whenever the method returns false, so callers must check the return
            // value rather than the out value.
            result = 0;
            try
            {
                string company = null;
                string product = null;
                try
                {
                    // A 32767-character buffer covers the longest extended-length path Windows
                    // allows.
                    StringBuilder path = new StringBuilder(32767);
                    uint len = GetModuleFileNameW(IntPtr.Zero, path, (uint)path.Capacity);
                    if (len > 0)
                    {
                        FileVersionInfo vi = FileVersionInfo.GetVersionInfo(path.ToString());
                        company = vi.CompanyName;
                        product = vi.ProductName;
                    }
                }
                catch { /* intentionally ignore */ }
                // Without both version-info names no key path can be formed, so the caller's
                // default applies.
                if (string.IsNullOrEmpty(company) || string.IsNullOrEmpty(product)) return false;

                string productKeyPath = "SOFTWARE\\" + company + "\\" + product;
                // Opened read-only through Registry.LocalMachine, so a 32-bit process reads the
                // redirected 32-bit view of the key.
                using (RegistryKey productKey = Registry.LocalMachine.OpenSubKey(productKeyPath))
                {
                    if (productKey == null) return false;
                    object v = productKey.GetValue(valueName);
                    if (v == null) return false;
                    int parsed;
                    // The value is converted to text with the invariant culture, then trimmed and
                    // parsed. A DWORD or a string such as " 30000 " both work, while "abc" returns
                    // false.
                    if (int.TryParse(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture).Trim(),
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out parsed))
                    {
                        result = parsed;
                        return true;
                    }
                }
            }
            catch { /* intentionally ignore */ }
            return false;
        }

        // ------------------------------------------------------------------ public API
        public bool subscribeUser(string username, string domain, eAuthType auth)
        {
            // An explicit domain argument wins over m_domain. buildEmail leaves usernames that
            // already contain '@' unchanged.
            string email = buildEmail(username, string.IsNullOrEmpty(domain) ? m_domain : domain);
            GraphUserState state;
            lock (m_usersLock)
            {
                // A new user and a resubscription both end up due now. Resubscribing also drops
                // the delta cursor and known ids, so the next poll primes a fresh baseline without
                // raising events for existing Inbox items.
                if (!m_users.TryGetValue(username, out state))
                {
                    state = new GraphUserState { Username = username, Email = email };
                    m_users[username] = state;
                }
                else
                {
                    state.Email = email;
                    state.Primed = false;
                    state.DeltaLink = null;
                    state.KnownIds.Clear();
                }
                // Due at once so the poller primes the baseline promptly.
                state.NextDueUtc = DateTime.UtcNow;
            }
            // Gate.Wait has no timeout here, so this call waits for any poll of the same user
            // already in progress. On failure the user is removed and the exception is raised to
            // the caller. GraphRequestException keeps its type, while other errors become a plain
            // Exception with the message only.
            if (m_eagerPrime)
            {
                // Operator-opted: prime just this user before returning so
                // subscribeUser's bool result reflects subscription + baseline
                // establishment. Default is deferred priming via the poller.
                state.Gate.Wait();
                try
                {
                    PrimeUserAsync(state).GetAwaiter().GetResult();
                    // After a successful inline prime, the next poll is pushed a full interval
                    // out, so the poller does not immediately re-query the same cursor.
                    int prioritizedIntervalMs = EffectivePollIntervalMs;
                    lock (m_usersLock)
                    {
                        state.NextDueUtc = DateTime.UtcNow.AddMilliseconds(prioritizedIntervalMs);
                    }
                }
                catch (GraphRequestException)
                {
                    lock (m_usersLock) { m_users.Remove(username); }
                    throw;
                }
                catch (GraphApiException gex)
                {
                    lock (m_usersLock) { m_users.Remove(username); }
                    throw new Exception("subscribeUser failed for " + username + ": " + gex.Message);
                }
                catch (Exception ex)
                {
                    lock (m_usersLock) { m_users.Remove(username); }
                    throw new Exception("subscribeUser failed for " + username + ": " + ex.Message);
                }
                finally
                {
                    state.Gate.Release();
                }
            }
            // The poller is started in both modes. The wake lets a deferred-prime user be primed
            // on the next pass instead of waiting for the scheduler tick.
            EnsurePollerStarted();
            WakePoller();
            Log("Logic", "subscribeUser registered (Graph delta) username=" + username + " email=" + email +
                (m_eagerPrime ? " (eager prime)" : " (deferred prime)"));
            // With deferred priming, false does not mean failure: m_validatedEv fires later, when
            // the poller primes the user.
            return m_eagerPrime; // true only when eager priming confirmed mailbox access
        }

        public void unsubscribeUser(string username)
        {
            // Removing an unknown username is a no-op. StopPoller runs while m_usersLock is held.
            // A poll already in flight for the removed user finishes but is not rescheduled,
            // because PollUserSafeAsync checks membership again.
            lock (m_usersLock)
            {
                m_users.Remove(username);
                if (m_users.Count == 0)
                {
                    StopPoller();
                }
            }
            Log("Logic", "unsubscribeUser " + username);
        }

        public void unsubscribeAllUsers()
        {
            // Clears every user and cancels the loop in one step under m_usersLock. A later
            // subscribeUser restarts the poller through EnsurePollerStarted.
            lock (m_usersLock)
            {
                m_users.Clear();
                StopPoller();
            }
            Log("Logic", "unsubscribeAllUsers");
        }

        public void updateLogLevel(int logLevel)
        {
            // 0 none, 1 info, 2 body
            m_logLevel = logLevel;
        }

        /// <summary>
        /// Drops anything in front of an embedded drive-letter path (for example a "\\?\"
        /// prefix), so the file is read from the plain path and named after it.
        /// </summary>
        private static string NormalizeAttachmentPath(string path)
        {
            // The loop starts at index 1 and stops two characters before the end, so path[i + 2]
            // is always in range. For example, "\\?\C:\vm\a.wav" matches 'C' at index 4 and
            // becomes "C:\vm\a.wav".
            if (string.IsNullOrEmpty(path)) return path;
            for (int i = 1; i < path.Length - 2; i++)
            {
                char c = path[i];
                if (((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')) && path[i + 1] == ':')
                {
                    char next = path[i + 2];
                    if (next == '\\' || next == '/') return path.Substring(i);
                }
            }
            return path;
        }

        // ------------------------------------------------------------------ addItem (voicemail / fax delivery)
        public void addItem(string mxSysId, string vmId, string userId, string username, string domain,
            string from, string fileName, int itemType)
        {
            // Uses the subscribed user's stored email when there is one, otherwise username plus
            // the given domain or m_domain.
            string email = ResolveEmail(username, domain);
            // itemType is compared with eItemType.Fax, which is 2. Every other value, including 0
            // and 1, gives the "Voicemail" subject.
            string subjectPrefix = itemType == (int)eItemType.Fax ? "Fax" : "Voicemail";

            // The message is addressed from and to the same mailbox. The three extended properties
            // are what FindByVmId and GetExtPropsAsync later use to recognize it as this
            // connector's item.
            JObject draft = new JObject();
            draft["subject"] = subjectPrefix + " from " + from;
            draft["from"] = new JObject(new JProperty("emailAddress", new JObject(new JProperty("address", email))));
            draft["toRecipients"] = new JArray(new JObject(new JProperty("emailAddress",
                new JObject(new JProperty("address", email)))));
            draft["singleValueExtendedProperties"] = new JArray(
                ExtProp(vmIdPropId, "VmId", vmId),
                ExtProp(mxSysIdPropId, "mxSysId", mxSysId),
                ExtProp(userIdPropId, "userId", userId));

            // A POST to the messages collection creates the draft. Its id is needed for the
            // attachment and send calls that follow.
            string createUrl = GraphBase + "/users/" + Esc(email) + "/messages";
            GraphResponse created = SendAsync(HttpMethod.Post, createUrl, draft).GetAwaiter().GetResult();
            EnsureSuccess(created, "addItem(create draft) user=" + username);
            string draftId = (string)created.Json["id"];
            if (string.IsNullOrEmpty(draftId))
            {
                throw new Exception("addItem: Graph did not return a message id for user=" + username);
            }

            // The file is read only after the draft exists. A read failure throws with the
            // normalized path in the message.
            string resolvedPath = NormalizeAttachmentPath(fileName);
            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(resolvedPath);
            }
            catch (Exception ex)
            {
                throw new Exception("addItem: cannot read attachment '" + resolvedPath + "': " + ex.Message);
            }

            // The whole file is sent inline as base64 contentBytes in a single request body.
            JObject attachment = new JObject();
            attachment["@odata.type"] = "#microsoft.graph.fileAttachment";
            attachment["name"] = Path.GetFileName(resolvedPath);
            attachment["contentType"] = "application/octet-stream";
            attachment["contentBytes"] = Convert.ToBase64String(bytes);
            string attachUrl = GraphBase + "/users/" + Esc(email) + "/messages/" + Esc(draftId) + "/attachments";
            GraphResponse attReq = SendAsync(HttpMethod.Post, attachUrl, attachment).GetAwaiter().GetResult();
            EnsureSuccess(attReq, "addItem(attachment) user=" + username);

            // Sending with no body delivers the draft to its only recipient, the same mailbox, so
            // a copy arrives in that user's Inbox.
            string sendUrl = GraphBase + "/users/" + Esc(email) + "/messages/" + Esc(draftId) + "/send";
            GraphResponse sendResp = SendAsync(HttpMethod.Post, sendUrl, null).GetAwaiter().GetResult();
            EnsureSuccess(sendResp, "addItem(send) user=" + username);

            Log("Logic", "addItem sent message draftId=" + draftId + " vmId=" + vmId + " user=" + username);

            // Record the delivered copy (found by its VmId) in the baseline and report it,
            // so the next delta poll does not report it again.
            CaptureDeliveredItem(email, username, mxSysId, vmId, userId);
        }

        /// <summary>
        /// Finds the delivered copy of a just-sent voicemail/fax in the destination inbox
        /// (matched by its VmId extended property), adds its Graph id to the KnownIds
        /// baseline and raises the new-item notification. When the copy is not visible in
        /// time or the mailbox is busy, the delta poll reports it instead.
        /// </summary>
        private void CaptureDeliveredItem(string email, string username, string mxSysId, string vmId, string userId)
        {
            // Each lookup searches the Inbox by VmId. Any exception ends the capture at once
            // (logged), leaving the item for the delta poll. With no match after six tries, the
            // capture is also left to the poll.
            string deliveredId = null;
            for (int attempt = 0; attempt < DeliveryLookupAttempts; attempt++)
            {
                try
                {
                    bool isRead;
                    string found = FindByVmId(email, vmId, out isRead);
                    if (!string.IsNullOrEmpty(found))
                    {
                        deliveredId = found;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Log("Error", "addItem: delivered-copy lookup failed vmId=" + vmId + " user=" + username + " err=" + ex.Message);
                    return;
                }
                if (attempt + 1 < DeliveryLookupAttempts) Thread.Sleep(DeliveryLookupDelayMs);
            }
            if (string.IsNullOrEmpty(deliveredId))
            {
                // Not visible yet. The delta poll will surface it as an addition.
                Log("Logic", "addItem: delivered copy not yet visible, deferring id capture to poll vmId=" + vmId + " user=" + username);
                return;
            }
            GraphUserState state;
            // If the user is not subscribed, no id is recorded and no new-item event is raised
            // here.
            lock (m_usersLock) { m_users.TryGetValue(username, out state); }
            if (state == null) return;
            bool added = false;
            // The Gate wait is bounded at 30 s so addItem's caller thread is not held while a long
            // poll runs for this user.
            if (!state.Gate.Wait(GateAcquireTimeoutMs))
            {
                Log("Logic", "addItem: mailbox busy, deferring id capture to poll vmId=" + vmId + " user=" + username);
                return;
            }
            try
            {
                // If the delta poll already added this id, added stays false and no second
                // new-item event is raised. The callback itself runs after the Gate is released.
                if (!state.KnownIds.Contains(deliveredId))
                {
                    state.KnownIds.Add(deliveredId);
                    added = true;
                }
            }
            finally { state.Gate.Release(); }
            if (added)
            {
                Log("Logic", "addItem delivered copy resolved vmId=" + vmId + " id=" + deliveredId + " user=" + username);
                callNewEvDlg(mxSysId, vmId, userId, username, deliveredId);
            }
        }

        // ------------------------------------------------------------------ updateItem (mark read / unread)
        public void updateItem(string username, string recordId, string vmId, bool readProp)
        {
            // A null domain makes ResolveEmail fall back to m_domain when the user is not
            // subscribed.
            string email = ResolveEmail(username, null);
            try
            {
                // ResolveStoredId can call FindByVmId, so a GraphApiException from that lookup is
                // handled by the same catch as the PATCH.
                string graphId = ResolveStoredId(email, recordId, vmId);
                if (string.IsNullOrEmpty(graphId))
                {
                    Log("Logic", "updateItem: cannot resolve recordId=" + recordId + " user=" + username);
                    return;
                }
                JObject patch = new JObject();
                patch["isRead"] = readProp;
                string url = GraphBase + "/users/" + Esc(email) + "/messages/" + Esc(graphId);
                GraphResponse resp = SendAsync(new HttpMethod("PATCH"), url, patch).GetAwaiter().GetResult();
                EnsureSuccess(resp, "updateItem user=" + username);
            }
            catch (GraphApiException gex)
            {
                Log("Logic", "updateItem GraphApiException code=" + gex.GraphErrorCode + " msg=" + gex.Message);
                if (IsNonExistentMailbox(gex))
                {
                    callExcludeEvDlg(username, recordId);
                }
                else if (!IsItemNotFound(gex))
                {
                    throw new GraphRequestException("Connection to Exchange is not available");
                }
                // ItemNotFound on mark-read is ignored: no action taken.
            }
        }

        // ------------------------------------------------------------------ deleteItem
        public void deleteItem(string username, string recordId, string vmId)
        {
            // Same resolution path as updateItem. An unresolvable legacy id is logged and nothing
            // is deleted.
            string email = ResolveEmail(username, null);
            try
            {
                string graphId = ResolveStoredId(email, recordId, vmId);
                if (string.IsNullOrEmpty(graphId))
                {
                    Log("Logic", "deleteItem: cannot resolve recordId=" + recordId + " user=" + username);
                    return;
                }
                string url = GraphBase + "/users/" + Esc(email) + "/messages/" + Esc(graphId);
                GraphResponse resp = SendAsync(HttpMethod.Delete, url, null).GetAwaiter().GetResult();
                EnsureSuccess(resp, "deleteItem user=" + username);
            }
            catch (GraphApiException gex)
            {
                Log("Logic", "deleteItem GraphApiException code=" + gex.GraphErrorCode + " msg=" + gex.Message);
                if (IsNonExistentMailbox(gex))
                {
                    callExcludeEvDlg(username, recordId);
                }
                // Any other API error on delete is ignored.
            }
        }

        // ------------------------------------------------------------------ duplicate detection
        public void checkItemExists(string username, string vmId)
        {
            // Returns normally when nothing matches. A match throws ItemExistsException carrying
            // the Graph id and read state. Only the Inbox is searched, and lookup errors propagate
            // to the caller.
            string email = ResolveEmail(username, null);
            bool isRead;
            string found = FindByVmId(email, vmId, out isRead);
            if (!string.IsNullOrEmpty(found))
            {
                Log("Logic", "checkItemExists: item already exists vmId=" + vmId + " exchangeId=" + found);
                throw new ItemExistsException("Item already exists", found, isRead);
            }
        }

        // ------------------------------------------------------------------ processChanges (overflow reconciliation)
        public void processChanges(string username, ArrayList items)
        {
            // Each entry is checked on its own. An unresolvable id or a 404 raises delete, and a
            // read-state difference raises modified with the mailbox's value. A matching read
            // state raises nothing.
            string email = ResolveEmail(username, null);
            foreach (object obj in items)
            {
                // Entries that are not ExchangeInformation, or that have no exchangeId, are
                // skipped without any callback.
                ExchangeInformation info = obj as ExchangeInformation;
                if (info == null) continue;
                if (string.IsNullOrEmpty(info.exchangeId))
                {
                    Log("Logic", "processChanges: empty exchangeId, skip");
                    continue;
                }
                try
                {
                    string graphId = ResolveStoredId(email, info.exchangeId, info.mailId);
                    if (string.IsNullOrEmpty(graphId))
                    {
                        // This item no longer exists in the mailbox
                        Log("Logic", "processChanges: cannot resolve item exchangeId=" + info.exchangeId + " user=" + username);
                        callDeleteEvDlg(username, info.exchangeId);
                        continue;
                    }
                    bool isRead;
                    bool changed = TryGetIsReadByGraphId(email, graphId, out isRead);
                    if (!changed)
                    {
                        Log("Logic", "processChanges: item deleted exchangeId=" + info.exchangeId + " user=" + username);
                        callDeleteEvDlg(username, info.exchangeId);
                    }
                    else if (isRead != info.read)
                    {
                        Log("Logic", "processChanges: item changed exchangeId=" + info.exchangeId + " user=" + username);
                        callModifiedEvDlg(username, info.exchangeId, isRead);
                    }
                }
                catch (GraphApiException gex)
                {
                    Log("Logic", "processChanges GraphApiException code=" + gex.GraphErrorCode + " msg=" + gex.Message);
                    if (IsNonExistentMailbox(gex))
                    {
                        callExcludeEvDlg(username, info.exchangeId);
                        return;
                    }
                    if (IsItemNotFound(gex))
                    {
                        callDeleteEvDlg(username, info.exchangeId);
                    }
                    else
                    {
                        throw new GraphRequestException(gex.Message);
                    }
                }
            }
        }

        // ================================================================== delta poller
        private void EnsurePollerStarted()
        {
            lock (m_pollerLock)
            {
                // A new gate and wake semaphore are built on each start. The token is captured
                // before Task.Run, so the loop keeps its own token after StopPoller nulls
                // m_pollCts.
                if (m_pollLoopTask == null)
                {
                    m_pollCts = new CancellationTokenSource();
                    m_pollGate = new SemaphoreSlim(m_maxParallelism, m_maxParallelism);
                    m_pollWake = new SemaphoreSlim(0, 1);
                    var token = m_pollCts.Token;
                    m_pollLoopTask = Task.Run(() => PollLoopAsync(token));
                    Log("Logic", "Graph delta poller started, interval=" +
                        (m_pollIntervalOverride > 0 ? m_pollIntervalOverride + "ms (fixed)" : "adaptive (15s..120s by user count)") +
                        " maxParallelism=" + m_maxParallelism + " maxReqPerSec=" + m_maxRequestsPerSec);
                }
            }
        }

        private void StopPoller()
        {
            CancellationTokenSource cts;
            lock (m_pollerLock)
            {
                // Cancel runs outside m_pollerLock. The loop exits when its pending wait observes
                // the token, and in-flight polls keep the gate reference they already read.
                if (m_pollLoopTask == null) return;
                cts = m_pollCts;
                m_pollCts = null;
                m_pollLoopTask = null;
                m_pollWake = null;
            }
            try { if (cts != null) cts.Cancel(); } catch { /* shutdown teardown by design */ }
            Log("Logic", "Graph delta poller stopped");
        }

        /// <summary>Wake the scheduler early after a subscription change. Semaphore(0,1) gives
        /// at-most-one permit: repeated wakes while the scheduler is already running a pass
        /// coalesce into a single pending pass.</summary>
        private void WakePoller()
        {
            SemaphoreSlim wake;
            lock (m_pollerLock) { wake = m_pollWake; }
            // Checking CurrentCount first avoids the exception in the usual case. The catch covers
            // a race where another wake released between the check and Release.
            if (wake != null && wake.CurrentCount == 0)
            {
                try { wake.Release(); } catch (SemaphoreFullException) { /* pass already pending */ }
            }
        }

        private async Task PollLoopAsync(CancellationToken token)
        {
            // Scheduler pass: poll every user whose NextDue has passed, with bounded
            // concurrency (m_pollGate) and a global request-rate cap (m_rateGate).
            while (!token.IsCancellationRequested)
            {
                // Default sleep if the pass throws before choosing one. Each branch below
                // overwrites it.
                int sweepMs = EffectivePollIntervalMs;
                SemaphoreSlim wakeGate;
                try
                {
                    DateTime loopNow = DateTime.UtcNow;
                    long throttleUntil = Interlocked.Read(ref m_throttleUntilTicks);
                    // While a tenant-wide backoff is active, no users are polled. The loop sleeps
                    // for the remaining time, clamped to 200..120000 ms; for example, 3.5 s left
                    // gives a 3500 ms sleep.
                    if (throttleUntil > loopNow.Ticks)
                    {
                        // Tenant-wide throttle backoff already engaged: do not start more work;
                        // sleep until the backoff clears.
                        int remainMs = (int)Math.Min(int.MaxValue, (throttleUntil - loopNow.Ticks) / TimeSpan.TicksPerMillisecond);
                        sweepMs = Math.Max(200, Math.Min(remainMs, MaxThrottleBackoffMs));
                    }
                    else
                    {
                        // Due users are snapshotted under the lock, and polling happens outside
                        // it. nextTickUtc ends as the earliest future due time, capped at one
                        // interval from now.
                        List<GraphUserState> due = new List<GraphUserState>();
                        DateTime nextTickUtc = loopNow.AddMilliseconds(EffectivePollIntervalMs);
                        bool moreDue = false;
                        lock (m_usersLock)
                        {
                            foreach (GraphUserState state in m_users.Values)
                            {
                                if (state.NextDueUtc <= loopNow)
                                {
                                    // Users beyond the cap stay due. Polled users are rescheduled
                                    // forward, so the next pass reaches the ones left out.
                                    if (due.Count < m_maxDuePerPass) due.Add(state);
                                    else { moreDue = true; break; } // over cap: bounded fair batch, resume next pass
                                }
                                else if (state.NextDueUtc < nextTickUtc)
                                {
                                    nextTickUtc = state.NextDueUtc;
                                }
                            }
                        }
                        if (due.Count > 0)
                        {
                            var batch = new Task[due.Count];
                            for (int i = 0; i < due.Count; i++)
                            {
                                // All tasks start at once, but m_pollGate limits how many poll
                                // concurrently. WhenAll waits for the slowest user before the next
                                // pass.
                                batch[i] = PollUserGatedAsync(due[i], token);
                            }
                            await Task.WhenAll(batch).ConfigureAwait(false);
                            // A short tick after a batch picks up users that were skipped as busy,
                            // because PollUserSafeAsync leaves their NextDueUtc unchanged. The 1
                            // ms value drains a backlog beyond the cap.
                            sweepMs = MinSchedulerTickMs;
                            if (moreDue)
                            {
                                // More due than the cap: run the next batch after a minimal wait
                                // so large due queues drain in bounded passes.
                                sweepMs = 1;
                            }
                        }
                        else
                        {
                            // When idle, the loop sleeps until the next due user, clamped to
                            // 200..2000 ms. For example, 12 s away gives 2000, and 50 ms gives
                            // 200. The loop therefore re-checks at least every two seconds.
                            int untilNextDue = (int)Math.Min((double)int.MaxValue,
                                Math.Max(0.0, (nextTickUtc - DateTime.UtcNow).TotalMilliseconds));
                            sweepMs = Math.Max(MinSchedulerTickMs, Math.Min(untilNextDue, MaxSchedulerTickMs));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A pass-level failure must never kill the poller; log and continue
                    // at the poll interval.
                    Log("Error", "PollLoop cycle exception=" + ex.Message);
                    // Recovery waits a full poll interval, so a repeating failure does not spin
                    // the loop.
                    sweepMs = EffectivePollIntervalMs;
                }
                // The wake semaphore is null after StopPoller. The Task.Delay path still ends
                // promptly through the cancelled token.
                lock (m_pollerLock) { wakeGate = m_pollWake; }
                try
                {
                    // Wake early when subscribeUser adds a due user during this wait;
                    // otherwise the semaphore times out at the scheduler tick.
                    if (wakeGate != null)
                    {
                        await wakeGate.WaitAsync(sweepMs, token).ConfigureAwait(false);
                        continue; // woken or timed out: run the next pass
                    }
                    await Task.Delay(sweepMs, token).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    break; // StopPoller
                }
            }
        }

        private async Task PollUserGatedAsync(GraphUserState state, CancellationToken token)
        {
            // The field is read once, so acquire and release use the same semaphore even if
            // EnsurePollerStarted replaces m_pollGate meanwhile.
            SemaphoreSlim gate = m_pollGate;
            if (gate == null) return; // StopPoller race; next start rebuilds the gate
            await gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                await PollUserSafeAsync(state).ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
            }
        }

        private async Task PollUserSafeAsync(GraphUserState state)
        {
            // Skip if unsubscribed between the pass's snapshot and this task running.
            lock (m_usersLock)
            {
                if (!m_users.ContainsKey(state.Username)) return;
            }
            // A zero-timeout try: if addItem's capture or an eager prime holds this user's Gate,
            // the user is skipped. NextDueUtc is left unchanged, so the next pass retries it.
            if (!await state.Gate.WaitAsync(0).ConfigureAwait(false))
            {
                Log("Logic", "PollUser skip (busy) user=" + state.Username);
                return;
            }
            try
            {
                // The first successful prime reports the user as active through m_validatedEv,
                // outside m_cbLock. A failed prime leaves Primed false, so the next due poll
                // primes again.
                if (!state.Primed)
                {
                    await PrimeUserAsync(state).ConfigureAwait(false);
                    var validated = m_validatedEv;
                    if (validated != null) validated(state.Username); // became active
                }
                else
                {
                    await PollUserAsync(state).ConfigureAwait(false);
                }
            }
            catch (GraphRequestException gex)
            {
                Log("Error", "PollUser connection issue user=" + state.Username + " err=" + gex.Message);
            }
            catch (GraphApiException gex)
            {
                // A missing mailbox or denied access excludes and removes the user. The return
                // skips rescheduling, and the finally still releases the Gate first.
                if (IsNonExistentMailbox(gex) || IsPermissionDenied(gex))
                {
                    string why = IsPermissionDenied(gex) ? "permission denied" : "mailbox missing";
                    Log("Error", "PollUser " + why + ", excluding user=" + state.Username + " err=" + gex.Message);
                    callExcludeEvDlg(state.Username, "");
                    lock (m_usersLock) { m_users.Remove(state.Username); }
                    return;
                }
                Log("Error", "PollUser api error user=" + state.Username + " code=" + gex.GraphErrorCode);
            }
            catch (Exception ex)
            {
                Log("Error", "PollUser unexpected user=" + state.Username + " err=" + ex.Message);
            }
            finally
            {
                state.Gate.Release();
            }

            // The next due time counts from completion, not from the start of the pass. A user
            // removed meanwhile is not rescheduled.
            int pollIntervalMs = EffectivePollIntervalMs;
            lock (m_usersLock)
            {
                if (!m_users.ContainsKey(state.Username)) return;
                state.NextDueUtc = DateTime.UtcNow.AddMilliseconds(pollIntervalMs);
            }
        }

        private async Task PrimeUserAsync(GraphUserState state)
        {
            // A delta request without a cursor enumerates the whole Inbox. Pages are followed
            // through @odata.nextLink until the last page returns @odata.deltaLink. Only id and
            // isRead are requested, and no events are raised while priming.
            string nextUrl = GraphBase + "/users/" + Esc(state.Email) + "/mailFolders/Inbox/messages/delta?$select=id,isRead";
            string deltaLink = null;
            while (!string.IsNullOrEmpty(nextUrl))
            {
                // If a page fails, the exception leaves DeltaLink and Primed unchanged, so the
                // next attempt restarts from scratch. Ids already collected stay in KnownIds.
                GraphResponse resp = await SendAsync(HttpMethod.Get, nextUrl, null, immutableId: true).ConfigureAwait(false);
                EnsureSuccess(resp, "prime user=" + state.Username);
                JArray items = resp.Json["value"] as JArray;
                if (items != null)
                {
                    foreach (JObject it in items.OfType<JObject>())
                    {
                        string id = (string)it["id"];
                        if (!string.IsNullOrEmpty(id) && it["@removed"] == null)
                        {
                            state.KnownIds.Add(id);
                        }
                    }
                }
                nextUrl = (string)resp.Json["@odata.nextLink"];
                string dl = (string)resp.Json["@odata.deltaLink"];
                if (!string.IsNullOrEmpty(dl)) deltaLink = dl;
            }
            // If no deltaLink arrived, DeltaLink stays null, and PollUserAsync primes again on the
            // next poll.
            state.DeltaLink = deltaLink;
            state.Primed = true;
            Log("Logic", "Primed baseline user=" + state.Username + " knownCount=" + state.KnownIds.Count);
        }

        private async Task PollUserAsync(GraphUserState state)
        {
            if (string.IsNullOrEmpty(state.DeltaLink))
            {
                await PrimeUserAsync(state).ConfigureAwait(false);
                return;
            }
            // The stored cursor is replaced only after every page succeeds. A failure mid-round
            // makes the next poll replay the same round from the old cursor.
            string nextUrl = state.DeltaLink;
            string newDelta = null;
            while (!string.IsNullOrEmpty(nextUrl))
            {
                GraphResponse resp = await SendAsync(HttpMethod.Get, nextUrl, null, immutableId: true).ConfigureAwait(false);
                EnsureSuccess(resp, "poll user=" + state.Username);
                JArray items = resp.Json["value"] as JArray;
                if (items != null)
                {
                    foreach (JObject it in items.OfType<JObject>())
                    {
                        string id = (string)it["id"];
                        if (string.IsNullOrEmpty(id)) continue;
                        // Only ids in the baseline raise delete. Removals of items that were never
                        // recorded are silent.
                        if (it["@removed"] != null)
                        {
                            // Removed from the Inbox (deleted, moved or purged).
                            if (state.KnownIds.Remove(id))
                            {
                                Log("Logic", "Delta deleted id=" + id + " user=" + state.Username);
                                callDeleteEvDlg(state.Username, id);
                            }
                            continue;
                        }
                        // An id already in KnownIds is reported as modified, and an unknown one as
                        // new. Adding the id once its message is handled means a later page of the
                        // same round reports a repeat as modified rather than new again, while a
                        // failed lookup leaves it unknown, so the retried round reports it as new.
                        bool isNew = !state.KnownIds.Contains(id);
                        await HandleChangedMessageAsync(state, id, isNew, it).ConfigureAwait(false);
                        state.KnownIds.Add(id);
                    }
                }
                nextUrl = (string)resp.Json["@odata.nextLink"];
                string dl = (string)resp.Json["@odata.deltaLink"];
                if (!string.IsNullOrEmpty(dl)) newDelta = dl;
            }
            // If the round produced no new deltaLink, the previous cursor is kept.
            if (!string.IsNullOrEmpty(newDelta))
            {
                state.DeltaLink = newDelta;
            }
        }

        private async Task HandleChangedMessageAsync(GraphUserState state, string id, bool isNew, JObject deltaItem)
        {
            // One extra GET per changed item fetches the three extended properties and the current
            // read state.
            ExtPropResult ext = await GetExtPropsAsync(state.Email, id).ConfigureAwait(false);
            if (ext == null) return; // 404: the message is already gone
            // All three properties must be present. Other messages raise nothing, but the caller
            // still adds their ids to KnownIds, so later changes to them are also ignored.
            if (string.IsNullOrEmpty(ext.VmId) || string.IsNullOrEmpty(ext.MxSysId) || string.IsNullOrEmpty(ext.UserId))
            {
                // Not a message created by this connector; ignore it.
                return;
            }
            // The modified event carries isRead from the fresh GET, not from the delta entry.
            if (isNew)
            {
                Log("Logic", "Delta new mail id=" + id + " mxSysId=" + ext.MxSysId + " vmId=" + ext.VmId + " user=" + state.Username);
                callNewEvDlg(ext.MxSysId, ext.VmId, ext.UserId, state.Username, id);
            }
            else
            {
                Log("Logic", "Delta modified id=" + id + " user=" + state.Username);
                callModifiedEvDlg(state.Username, id, ext.IsRead);
            }
        }

        // ------------------------------------------------------------------ graph lookups
        private string FindByVmId(string email, string vmId, out bool isRead)
        {
            // Returns "" rather than null when nothing matches, with isRead false. Only the Inbox
            // is searched, and only the first match is returned.
            isRead = false;
            string filter = BuildFindByVmIdUrl(email, vmId);
            GraphResponse resp = SendAsync(HttpMethod.Get, filter, null, immutableId: true).GetAwaiter().GetResult();
            EnsureSuccess(resp, "find vmId=" + vmId);
            return ParseFindByVmId(resp, out isRead);
        }

        private static string BuildFindByVmIdUrl(string email, string vmId)
        {
            // Single quotes in vmId are doubled as OData string literals require; for example, a'b
            // becomes 'a''b'. The whole filter and expand are then percent-encoded as query
            // values.
            string vmIdPropName = ExtPropId(vmIdPropId, "VmId");
            string vmIdFilter = "singleValueExtendedProperties/any(ep:ep/id eq '" + vmIdPropName + "' and ep/value eq '" +
                                vmId.Replace("'", "''") + "')";
            string expand = "singleValueExtendedProperties($filter=id eq '" + vmIdPropName + "')";
            return GraphBase + "/users/" + Esc(email) + "/mailFolders/Inbox/messages?$top=1&$select=id,isRead" +
                   "&$filter=" + Esc(vmIdFilter) + "&$expand=" + Esc(expand);
        }

        private static string ParseFindByVmId(GraphResponse resp, out bool isRead)
        {
            isRead = false;
            JArray arr = resp.Json["value"] as JArray;
            if (arr != null && arr.Count > 0)
            {
                JObject msg = (JObject)arr[0];
                // A missing isRead is read as false. Only the first element of the value array is
                // used.
                isRead = msg["isRead"] != null && (bool)msg["isRead"];
                return (string)msg["id"];
            }
            return "";
        }

        /// <summary>
        /// Returns false only on a 404 for the message. Any other failure, a missing mailbox
        /// included, throws.
        /// </summary>
        private bool TryGetIsReadByGraphId(string email, string graphId, out bool isRead)
        {
            isRead = false;
            string url = GraphBase + "/users/" + Esc(email) + "/messages/" + Esc(graphId) + "?$select=id,isRead";
            GraphResponse resp = SendAsync(HttpMethod.Get, url, null, immutableId: true).GetAwaiter().GetResult();
            // A 404 is checked before EnsureSuccess so a missing message counts as deleted and
            // does not throw an exception; a missing mailbox goes on to EnsureSuccess.
            if (resp.StatusCode == 404 && !IsNonExistentMailbox(new GraphApiException(404, (string)resp.Json.SelectToken("error.code"), ""))) return false;
            EnsureSuccess(resp, "getIsRead id=" + graphId);
            isRead = resp.Json["isRead"] != null && (bool)resp.Json["isRead"];
            return true;
        }

        private async Task<ExtPropResult> GetExtPropsAsync(string email, string messageId)
        {
            // The expand filter limits the returned extended properties to the three this
            // connector writes.
            string expand = "singleValueExtendedProperties($filter=id eq '" + ExtPropId(vmIdPropId, "VmId") +
                            "' or id eq '" + ExtPropId(mxSysIdPropId, "mxSysId") +
                            "' or id eq '" + ExtPropId(userIdPropId, "userId") + "')";
            string url = GraphBase + "/users/" + Esc(email) + "/messages/" + Esc(messageId) + "?$select=id,isRead&$expand=" + Esc(expand);
            GraphResponse resp = await SendAsync(HttpMethod.Get, url, null, immutableId: true).ConfigureAwait(false);
            // A 404 returns null, so a message removed between the delta and this GET produces no
            // event.
            if (resp.StatusCode == 404) return null;
            EnsureSuccess(resp, "getExtProps id=" + messageId);
            ExtPropResult result = new ExtPropResult();
            result.IsRead = resp.Json["isRead"] != null && (bool)resp.Json["isRead"];
            JArray eps = resp.Json["singleValueExtendedProperties"] as JArray;
            if (eps != null)
            {
                foreach (JObject ep in eps.OfType<JObject>())
                {
                    string name = (string)ep["id"];
                    string value = (string)ep["value"];
                    if (string.IsNullOrEmpty(name)) continue;
                    // Matching on the name part alone, ignoring case, works however the response
                    // formats the GUID part of the property id.
                    if (name.IndexOf("Name VmId", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        result.VmId = value;
                    }
                    else if (name.IndexOf("Name mxSysId", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        result.MxSysId = value;
                    }
                    else if (name.IndexOf("Name userId", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        result.UserId = value;
                    }
                }
            }
            return result;
        }

        private static string ExtPropId(Guid setId, string name)
        {
            // Builds the named string property id, "String {GUID} Name <name>", with the GUID
            // braced and upper-cased. FindByVmId compares against this exact text.
            return "String " + setId.ToString("B").ToUpperInvariant() + " Name " + name;
        }

        /// <summary>
        /// Fixed property-set ids written on every delivered item. Changing one would stop existing
        /// messages from being recognized by FindByVmId and GetExtPropsAsync.
        /// </summary>
        private static readonly Guid vmIdPropId = new Guid("{69B65129-8C53-4836-A787-D31E014C4D40}");
        private static readonly Guid mxSysIdPropId = new Guid("{10167C8F-5779-4284-995D-74C98CF8D8CD}");
        private static readonly Guid userIdPropId = new Guid("{1D74BBCE-4A0C-425F-AA9B-B9CB20A98E2E}");

        private static JObject ExtProp(Guid setId, string name, string value)
        {
            // A null value is stored as an empty string, which GetExtPropsAsync then treats as
            // missing.
            return new JObject { ["id"] = ExtPropId(setId, name), ["value"] = value ?? "" };
        }

        // ------------------------------------------------------------------ id handling (EWS compat)
        // Ids containing '/' or '+' are treated as legacy EWS ids.
        private static bool LooksLikeEwsId(string id)
        {
            // Null or empty ids do not count as EWS ids, so ResolveStoredId returns them
            // unchanged.
            return !string.IsNullOrEmpty(id) && (id.IndexOf('/') >= 0 || id.IndexOf('+') >= 0);
        }

        private string ResolveStoredId(string email, string storedId, string vmId)
        {
            if (!LooksLikeEwsId(storedId))
            {
                return storedId; // already a Graph id
            }
            string mapped;
            lock (m_idMapLock)
            {
                // A cached entry is returned as is, even a null one, so a failed resolution is not
                // retried for the same stored id.
                if (m_ewsToGraphId.TryGetValue(storedId, out mapped)) return mapped;
            }
            string resolved = null;
            // Only a VmId search can map a legacy id. Exceptions from FindByVmId propagate before
            // anything is cached.
            if (!string.IsNullOrEmpty(vmId))
            {
                bool _;
                string found = FindByVmId(email, vmId, out _);
                if (!string.IsNullOrEmpty(found)) resolved = found;
            }
            else
            {
                Log("Error", "ResolveStoredId: legacy EWS id with no vmId to resolve by, user=" + email);
            }
            lock (m_idMapLock)
            {
                // Both found ids and null results are cached. Concurrent callers resolving the
                // same id may both search, and the last write wins.
                m_ewsToGraphId[storedId] = resolved;
            }
            return resolved;
        }

        private string ResolveEmail(string username, string domain)
        {
            lock (m_usersLock)
            {
                GraphUserState state;
                // A subscribed user's stored email wins over the domain argument.
                if (m_users.TryGetValue(username, out state) && !string.IsNullOrEmpty(state.Email))
                {
                    return state.Email;
                }
            }
            return buildEmail(username, string.IsNullOrEmpty(domain) ? m_domain : domain);
        }

        private string buildEmail(string username, string domain)
        {
            // The result is username + "@" + domain. A username that already has '@', or an empty
            // domain, is returned as is.
            if (username.IndexOf("@") == -1 && !string.IsNullOrEmpty(domain))
            {
                return username + "@" + domain;
            }
            return username;
        }

        // ------------------------------------------------------------------ auth (MSAL client credentials)
        private async Task<string> AcquireTokenAsync()
        {
            long nowTicks = DateTime.UtcNow.Ticks;
            string token = Volatile.Read(ref m_cachedToken);
            // Fast path without the lock. The check is repeated after the lock is taken, so
            // callers queued behind a refresh reuse its token instead of fetching again.
            if (token != null && nowTicks < Interlocked.Read(ref m_tokenExpiresUtcTicks))
            {
                return token;
            }
            await m_tokenLock.WaitAsync().ConfigureAwait(false);
            try
            {
                nowTicks = DateTime.UtcNow.Ticks;
                token = Volatile.Read(ref m_cachedToken);
                if (token != null && nowTicks < Interlocked.Read(ref m_tokenExpiresUtcTicks))
                {
                    return token;
                }
                AuthenticationResult result = await m_app.AcquireTokenForClient(new[] { GraphScope })
                    .ExecuteAsync().ConfigureAwait(false);
                // The token is cached until five minutes before its real expiry; a token valid for
                // 60 minutes is reused for 55. If that time has already passed, it is cached for
                // one minute instead, so it is not refetched on every call.
                DateTime exp = result.ExpiresOn.UtcDateTime.AddMinutes(-5);
                if (exp.Ticks <= nowTicks) exp = DateTime.UtcNow.AddMinutes(1);
                Interlocked.Exchange(ref m_tokenExpiresUtcTicks, exp.Ticks);
                Volatile.Write(ref m_cachedToken, result.AccessToken);
                return result.AccessToken;
            }
            finally
            {
                m_tokenLock.Release();
            }
        }

        // ------------------------------------------------------------------ http
        private async Task<GraphResponse> SendAsync(HttpMethod method, string url, JObject body)
        {
            // Requests without immutableId omit the Prefer header, so Graph returns ids in its
            // default format.
            return await SendAsync(method, url, body, false).ConfigureAwait(false);
        }

        private async Task<GraphResponse> SendAsync(HttpMethod method, string url, JObject body, bool immutableId)
        {
            int attempt = 0;
            for (;;)
            {
                attempt++;
                // The throttle wait and the rate gate run before every attempt, retries included,
                // so retries count against the same request budget.
                await WaitForThrottleBackoffAsync().ConfigureAwait(false);
                if (m_rateGate != null) await m_rateGate.WaitAsync().ConfigureAwait(false);
                // A new HttpRequestMessage is built for each attempt, because a sent request
                // message cannot be sent again.
                using (HttpRequestMessage req = new HttpRequestMessage(method, url))
                {
                    try
                    {
                        // The token is fetched on each attempt, so a retry after a long backoff
                        // uses a refreshed token.
                        string token = await AcquireTokenAsync().ConfigureAwait(false);
                        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                        if (immutableId)
                        {
                            req.Headers.TryAddWithoutValidation("Prefer", "IdType=\"ImmutableId\"");
                        }
                        if (body != null)
                        {
                            req.Content = new StringContent(body.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
                        }
                        if (HttpTraceEnabled)
                        {
                            string reqDetail = method.Method + " " + url + " attempt=" + attempt + (immutableId ? " [Prefer: IdType=ImmutableId]" : "");
                            if (body != null) reqDetail += Environment.NewLine + "Body: " + TraceBody(body.ToString(Newtonsoft.Json.Formatting.None));
                            LogHttp("request", reqDetail);
                        }
                        using (HttpResponseMessage http = await m_http.SendAsync(req).ConfigureAwait(false))
                        {
                            int status = (int)http.StatusCode;
                            // The whole body is read into memory for tracing, JSON parsing and
                            // error messages.
                            string raw = "";
                            if (http.Content != null)
                            {
                                raw = await http.Content.ReadAsStringAsync().ConfigureAwait(false);
                            }
                            if (HttpTraceEnabled)
                            {
                                string reqId = TryGetHeader(http, "request-id");
                                string respDetail = "status=" + status + " " + method.Method + " " + url +
                                    (string.IsNullOrEmpty(reqId) ? "" : " request-id=" + reqId);
                                if (!string.IsNullOrEmpty(raw)) respDetail += Environment.NewLine + "Body: " + TraceBody(raw);
                                LogHttp("response", respDetail);
                            }

                            // 429 and 503 also publish a tenant-wide backoff that pauses every
                            // caller and the poll loop. 500 and 504 only delay this call. Without
                            // Retry-After, attempts 1 to 4 wait 1000, 2000, 4000 and 8000 ms, and
                            // attempt 5 throws.
                            bool transientThrottle = (status == 429 || status == 503);
                            if (transientThrottle || status == 504 || status == 500)
                            {
                                int backoffMs = RetryDelayMs(http, attempt);
                                if (transientThrottle) PublishThrottleBackoff(backoffMs);
                                if (attempt <= MaxHttpRetries)
                                {
                                    Log("Error", "Graph transient status=" + status + " attempt=" + attempt + " backoffMs=" + backoffMs + " url=" + url);
                                    await Task.Delay(backoffMs).ConfigureAwait(false);
                                    continue;
                                }
                                throw new GraphRequestException("Graph transient error status=" + status + " after " + attempt + " attempts");
                            }

                            GraphResponse resp = new GraphResponse();
                            resp.StatusCode = status;
                            resp.Raw = raw;
                            if (!string.IsNullOrEmpty(raw))
                            {
                                // Only bodies starting with '{' or '[' are parsed. An array or
                                // invalid JSON fails JObject.Parse and leaves an empty object, so
                                // callers can index Json without null checks.
                                if (raw[0] == '{' || raw[0] == '[')
                                {
                                    try { resp.Json = JObject.Parse(raw); } catch { resp.Json = null; }
                                }
                            }
                            if (resp.Json == null) resp.Json = new JObject();
                            return resp;
                        }
                    }
                    catch (GraphRequestException) { throw; }
                    catch (HttpRequestException hex)
                    {
                        // Network errors get the same exponential delays as transient statuses,
                        // without a tenant-wide backoff.
                        if (attempt <= MaxHttpRetries)
                        {
                            int backoffMs = RetryDelayMs(null, attempt);
                            Log("Error", "Graph network error attempt=" + attempt + " backoffMs=" + backoffMs + " err=" + hex.Message);
                            await Task.Delay(backoffMs).ConfigureAwait(false);
                            continue;
                        }
                        throw new GraphRequestException("Graph network failure: " + hex.Message, hex);
                    }
                    catch (TaskCanceledException tex)
                    {
                        // The HttpClient timeout surfaces as TaskCanceledException and is retried
                        // quietly up to the same limit.
                        if (attempt <= MaxHttpRetries)
                        {
                            await Task.Delay(RetryDelayMs(null, attempt)).ConfigureAwait(false);
                            continue;
                        }
                        throw new GraphRequestException("Graph request timeout: " + tex.Message, tex);
                    }
                }
            }
        }

        private static int RetryDelayMs(HttpResponseMessage http, int attempt)
        {
            // Only the delta form of Retry-After is honoured. A date form, or no header at all,
            // falls back to 2^(attempt-1) seconds.
            if (http != null && http.Headers != null && http.Headers.RetryAfter != null)
            {
                if (http.Headers.RetryAfter.Delta.HasValue)
                {
                    return (int)http.Headers.RetryAfter.Delta.Value.TotalMilliseconds;
                }
            }
            return (int)(Math.Pow(2, attempt - 1) * 1000.0);
        }

        /// <summary>Record tenant-wide throttle backoff; all users respect it (loop + per-call).</summary>
        private void PublishThrottleBackoff(int delayMs)
        {
            // The delay is capped at 120 s. The CAS loop only moves the deadline later, so a
            // shorter Retry-After arriving after a longer one cannot shorten the pause.
            if (delayMs <= 0) return;
            if (delayMs > MaxThrottleBackoffMs) delayMs = MaxThrottleBackoffMs;
            long untilTicks = DateTime.UtcNow.AddMilliseconds(delayMs).Ticks;
            for (;;) // CAS-extend only (later/longer Retry-After wins; never shorten)
            {
                long current = Interlocked.Read(ref m_throttleUntilTicks);
                if (untilTicks <= current) break;
                if (Interlocked.CompareExchange(ref m_throttleUntilTicks, untilTicks, current) == current)
                {
                    Log("Error", "Graph throttle backoff engaged for " + delayMs + "ms (tenant-wide)");
                    break;
                }
            }
        }

        private async Task WaitForThrottleBackoffAsync()
        {
            // The deadline is re-read after each sleep, because another request may have extended
            // it. Sleeps are at most 120 s plus 1 ms, and the extra millisecond ensures the
            // deadline has passed on wake.
            for (;;)
            {
                long until = Interlocked.Read(ref m_throttleUntilTicks);
                long now = DateTime.UtcNow.Ticks;
                if (until <= now) return;
                await Task.Delay((int)Math.Min(120000, (until - now) / TimeSpan.TicksPerMillisecond) + 1)
                    .ConfigureAwait(false);
            }
        }

        private void EnsureSuccess(GraphResponse resp, string context)
        {
            // Any 2xx passes, 204 with an empty body included.
            if (resp.StatusCode >= 200 && resp.StatusCode < 300) return;

            string graphCode = "";
            string graphMessage = "";
            if (resp.Json != null && resp.Json["error"] is JObject)
            {
                JObject err = (JObject)resp.Json["error"];
                graphCode = (string)err["code"] ?? "";
                graphMessage = (string)err["message"] ?? "";
            }
            // Without a structured Graph error, the raw body becomes the message.
            if (string.IsNullOrEmpty(graphMessage)) graphMessage = resp.Raw;

            // A 401 becomes GraphRequestException, so the callers' GraphApiException handlers do
            // not mistake it for a missing item or mailbox, and the poller only logs it.
            if (resp.StatusCode == 401)
            {
                // Token invalid/expired: surface as a connection problem.
                throw new GraphRequestException("Graph auth/permission error (" + resp.StatusCode + ") " + context + ": " + graphMessage);
            }
            // Every other non-2xx response carries both the HTTP status and the Graph error code,
            // which the Is* helpers below inspect.
            throw new GraphApiException(resp.StatusCode, graphCode, "Graph auth/permission error (" + resp.StatusCode + ") " + context + ": " + graphMessage);
        }

        private static bool IsItemNotFound(GraphApiException ex)
        {
            // A malformed id is treated like a missing item, so callers raise delete or ignore it
            // instead of failing.
            string code = ex.GraphErrorCode ?? "";
            return code.Equals("ErrorItemNotFound", StringComparison.OrdinalIgnoreCase) ||
                   code.Equals("ErrorInvalidIdMalformed", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsNonExistentMailbox(GraphApiException ex)
        {
            // These codes cover both a mailbox that does not exist and one unusable through the
            // REST API. Callers treat all of them as grounds to exclude the user.
            string code = ex.GraphErrorCode ?? "";
            return code.Equals("ErrorNonExistentMailbox", StringComparison.OrdinalIgnoreCase) ||
                   code.Equals("MailboxNotEnabledForRESTAPI", StringComparison.OrdinalIgnoreCase) ||
                   code.Equals("ResourceNotFound", StringComparison.OrdinalIgnoreCase) ||
                   code.Equals("Request_ResourceNotFound", StringComparison.OrdinalIgnoreCase) ||
                   code.Equals("ErrorInvalidUser", StringComparison.OrdinalIgnoreCase);
        }

        // PermissionDenied: HTTP 403 or one of Graph's access-denied error codes.
        private static bool IsPermissionDenied(GraphApiException ex)
        {
            // Any 403 counts, whatever its error code.
            string code = ex.GraphErrorCode ?? "";
            return ex.StatusCode == 403 ||
                   code.Equals("ErrorAccessDenied", StringComparison.OrdinalIgnoreCase) ||
                   code.Equals("AccessDenied", StringComparison.OrdinalIgnoreCase) ||
                   code.Equals("Authorization_RequestDenied", StringComparison.OrdinalIgnoreCase);
        }

        private static string Esc(string s)
        {
            // Null becomes "". EscapeDataString also encodes '/' and '+', so an id containing them
            // stays a single path segment.
            return Uri.EscapeDataString(s ?? "");
        }

        private static string TryGetHeader(HttpResponseMessage http, string name)
        {
            // Returns the first value of the header, or "" when it is absent or cannot be read.
            try
            {
                IEnumerable<string> values;
                if (http != null && http.Headers != null && http.Headers.TryGetValues(name, out values))
                {
                    foreach (string v in values) return v;
                }
            }
            catch { /* intentionally ignored */ }
            return "";
        }

        // ------------------------------------------------------------------ event dispatch
        private void callNewEvDlg(string mxSysId, string vmId, string userId, string username, string exchangeId)
        {
            // Runs on the caller's thread for addItem and on a thread-pool thread for poll tasks.
            lock (m_cbLock)
            {
                if (m_newEv != null) m_newEv(mxSysId, vmId, userId, username, exchangeId);
            }
        }

        private void callDeleteEvDlg(string username, string exchangeId)
        {
            lock (m_cbLock)
            {
                if (m_deleteEv != null) m_deleteEv(username, exchangeId);
            }
        }

        private void callExcludeEvDlg(string username, string exchangeId)
        {
            lock (m_cbLock)
            {
                if (m_excludeEv != null) m_excludeEv(username, exchangeId);
            }
        }

        private void callModifiedEvDlg(string username, string exchangeId, bool readProperty)
        {
            lock (m_cbLock)
            {
                if (m_modifiedEv != null) m_modifiedEv(username, exchangeId, readProperty);
            }
        }

        private void callLostEvDlg(string msg)
        {
            lock (m_cbLock)
            {
                if (m_lostEv != null) m_lostEv(msg);
            }
        }

        private void Log(string type, string message)
        {
            // At level 0 only "Error" entries are traced. Exceptions from the listener are
            // swallowed, so logging can never break a poll or an API call.
            try
            {
                if (m_trace != null && m_logLevel != 0)
                {
                    m_trace.Trace(type, message);
                }
                else if (m_trace != null && type == "Error")
                {
                    // Always keep error diagnostics even at log level 0.
                    m_trace.Trace(type, message);
                }
            }
            catch { /* intentionally ignored */ }
        }

        /// <summary>HTTP request/response trace lines, written under the "EwsRequestResponse"
        /// category when the log level is 1 or higher.</summary>
        private void LogHttp(string phase, string detail)
        {
            // Trace output uses the "EwsRequestResponse" category, so HTTP traffic appears under
            // that name in the listener.
            if (m_trace == null || m_logLevel < 1) return;
            try { m_trace.Trace("EwsRequestResponse", "Graph " + phase + ": " + detail); }
            catch { /* intentionally ignored */ }
        }

        /// <summary>
        /// Checked before building trace strings, so serialization and concatenation are skipped
        /// when tracing is off.
        /// </summary>
        private bool HttpTraceEnabled { get { return m_trace != null && m_logLevel >= 1; } }

        /// <summary>HTTP trace bodies are verbatim at level 2; level 1 keeps a truncated window.</summary>
        private string TraceBody(string raw)
        {
            // At level 1 a 5000-character body is traced as its first 2048 characters followed by
            // "...[truncated 2952 chars]".
            if (string.IsNullOrEmpty(raw)) return "";
            if (m_logLevel >= 2) return raw;
            const int cap = 2048;
            return raw.Length <= cap ? raw : raw.Substring(0, cap) + "...[truncated " + (raw.Length - cap) + " chars]";
        }

        // ------------------------------------------------------------------ types
        public enum eAuthType { DirectAuth, DomainAuth }
        /// <summary>
        /// Fax has the value 2, which addItem compares against its integer itemType argument.
        /// </summary>
        private enum eItemType { UndefRec, VoiceMail, Fax }

        /// <summary>
        /// After SendAsync, Json is never null: it is an empty object when the body was empty or
        /// not a JSON object.
        /// </summary>
        private class GraphResponse
        {
            public int StatusCode;
            public JObject Json;
            public string Raw;
        }

        /// <summary>
        /// Properties absent from the response stay null, and HandleChangedMessageAsync ignores any
        /// message missing one of them.
        /// </summary>
        private class ExtPropResult
        {
            public string VmId;
            public string MxSysId;
            public string UserId;
            public bool IsRead;
        }
    }
}
