/*
 * Records the callbacks of EwsManager and GraphManager as pipe-joined lines, each with a UTC
 * timestamp, so tests can wait for and inspect events. The callback methods are handed as
 * delegates to the managers built by Ews and Graph, and each one writes through Add. Add locks the
 * line list, so callbacks arriving on other threads can append without clashing. WaitFor polls
 * copies of Lines until a matching line shows up or time runs out. Graph keeps each manager it
 * builds so StopGraphs can unsubscribe them, and static helpers send mail as an impersonated owner
 * and write temporary files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Exchange.WebServices.Data;
using NorreFen;

namespace Tests
{
    /// <summary>Records what the callbacks receive, one line each ("new|...", "mod|...",
    /// "del|...", "excl|...", "lost|...", "trace|type|message"), and waits for lines.</summary>
    public class Recorder
    {
        public const string Domain = "contoso.com";
        public const string EwsUrl = "https://mail.contoso.com/EWS/Exchange.asmx";
        /// <summary>
        /// Parallel to m_times: entry i of each list belongs to the same event, and both lists are
        /// guarded by a lock on m_lines.
        /// </summary>
        private readonly List<string> m_lines = new List<string>();
        private readonly List<DateTime> m_times = new List<DateTime>();
        /// <summary>
        /// Every manager returned by Graph stays here, because StopGraphs needs to reach it.
        /// </summary>
        private readonly List<GraphManager> m_graphs = new List<GraphManager>();

        /// <summary>
        /// Runs once, before the first Recorder is created or one of its static methods is called,
        /// so the mailbox variable is set before any manager starts.
        /// </summary>
        static Recorder()
        {
            Environment.SetEnvironmentVariable("EWS_MAILBOXES", "svc@contoso.com,alice@contoso.com,bob@contoso.com,carol@contoso.com," +
                "dave@contoso.com,erin@contoso.com,frank@contoso.com,gina@contoso.com,hal@contoso.com,ivy@contoso.com,gone@contoso.com," +
                "kim@contoso.com,leo@contoso.com,max@contoso.com,ned@contoso.com,oli@contoso.com,pam@contoso.com");
        }

        /// <summary>
        /// Both lists change inside one lock, which keeps their indexes aligned for When.
        /// </summary>
        public void Add(string line) { lock (m_lines) { m_lines.Add(line); m_times.Add(DateTime.UtcNow); } }
        public void Clear() { lock (m_lines) { m_lines.Clear(); m_times.Clear(); } }
        /// <summary>When the first line starting with the prefix came.</summary>
        public DateTime When(string prefix) { lock (m_lines) return m_times[m_lines.FindIndex(l => l.StartsWith(prefix, StringComparison.Ordinal))]; }
        /// <summary>
        /// Returns a copy, so callers can enumerate it without holding the lock while callbacks
        /// keep adding.
        /// </summary>
        public List<string> Lines { get { lock (m_lines) return m_lines.ToList(); } }

        public TraceListener Trace() { return new TraceListener((type, message) => Add("trace|" + type + "|" + message)); }
        /// <summary>
        /// For example, the arguments ("m1","v1","u1","name","id1") give the line
        /// "new|m1|v1|u1|name|id1".
        /// </summary>
        public void New(string mxSysId, string vmId, string userId, string username, string id) { Add(string.Join("|", "new", mxSysId, vmId, userId, username, id)); }
        /// <summary>
        /// string.Join writes the bool as "True" or "False", for example "mod|name|id|True".
        /// </summary>
        public void Modified(string username, string id, bool read) { Add(string.Join("|", "mod", username, id, read)); }
        public void Deleted(string username, string id) { Add(string.Join("|", "del", username, id)); }
        public void Excluded(string username, string id) { Add(string.Join("|", "excl", username, id)); }
        public void Lost(string message) { Add("lost|" + message); }
        public void Validated(string username) { Add("valid|" + username); }

        /// <summary>The first line starting with the prefix, waiting up to the timeout.</summary>
        public string WaitFor(string prefix, int timeoutMs = 5000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            // The do-while checks at least once, even when timeoutMs is 0, and it returns null
            // only after the deadline passes with no match.
            do
            {
                string line = Lines.FirstOrDefault(l => l.StartsWith(prefix, StringComparison.Ordinal));
                if (line != null) return line;
                Thread.Sleep(20);
            } while (DateTime.UtcNow < until);
            return null;
        }

        public EwsManager Ews(string discoverUrl = EwsUrl, string account = "CONTOSO\\svc")
        {
            // No validation callback is passed here, unlike Graph.
            return new EwsManager(Trace(), New, Deleted, Modified, Excluded, Lost, false, Domain, account, "secret", "", "", "", discoverUrl, 0);
        }

        /// <summary>A GraphManager on the cloud stand-in.</summary>
        public GraphManager Graph(int logLevel = 0, string secret = Cloud.Secret, bool isOnline = true, string appId = Cloud.AppId)
        {
            var manager = new GraphManager(Trace(), New, Deleted, Modified, Excluded, Lost, Validated, isOnline, Domain, "", "", appId, Cloud.Tenant, secret, "", logLevel);
            lock (m_graphs) m_graphs.Add(manager);
            return manager;
        }

        /// <summary>Stops the pollers of the GraphManagers made here.</summary>
        public void StopGraphs()
        {
            // The list is not cleared, so a second call unsubscribes the same managers again.
            lock (m_graphs) m_graphs.ForEach(g => g.unsubscribeAllUsers());
        }

        /// <summary>A service of the test's own, acting as the mailbox's owner.</summary>
        public static ExchangeService Owner(string user)
        {
            // The mailbox is impersonated by its SMTP address, built from the user name and
            // Domain.
            return new ExchangeService(ExchangeVersion.Exchange2010_SP1)
            {
                Url = new Uri(EwsUrl),
                ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, user + "@" + Domain)
            };
        }

        /// <summary>Sends the user, as the user, a message with the three extended properties.</summary>
        public static void Deliver(string user)
        {
            var mail = new EmailMessage(Owner(user));
            mail.ToRecipients.Add(user + "@" + Domain);
            mail.SetExtendedProperty(EwsManager.getVmIdDef(), "v");
            mail.SetExtendedProperty(EwsManager.getMxSysIdDef(), "m");
            mail.SetExtendedProperty(EwsManager.getUserIdDef(), "u");
            mail.Send();
        }

        public static string TempFile(string name, string text)
        {
            // The Guid in "N" form gives each call its own directory, so files with the same name
            // do not collide, and CreateDirectory is needed because that directory is new.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }
    }
}
