/*
 * Tests GraphManager against the server that Cloud starts. The constructor touches Cloud.Start so
 * the server is up before any manager is built, and Dispose stops the Graph managers the Recorder
 * made. Subscribed builds a manager, subscribes one user and waits for that user's valid line,
 * which the tests treat as the moment polling starts. Tests change mail directly with
 * Cloud.Deliver and Cloud.Call, then wait for the callback lines the poller or the call produced.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using NorreFen;
using Xunit;

namespace Tests
{
    /// <summary>GraphManager on the cloud stand-in. One at a time: the stand-in's request limit
    /// is shared, and a poll round takes 15 s.</summary>
    [Collection("cloud")]
    public class GraphManagerTests : IDisposable
    {
        /// <summary>
        /// One 15 s poll round plus margin; tests that check a line never comes wait this long.
        /// </summary>
        private const int PollMs = 25000;
        private readonly Recorder m_events = new Recorder();

        /// <summary>
        /// Only forces Cloud's static constructor to run.
        /// </summary>
        public GraphManagerTests() { Cloud.Start(); }

        public void Dispose() { m_events.StopGraphs(); }

        private GraphManager Subscribed(string user, int logLevel = 0)
        {
            GraphManager manager = m_events.Graph(logLevel);
            // subscribeUser is expected to return false for a reachable user, and the valid line
            // comes after it, so the wait is needed before a baseline time is read.
            Assert.False(manager.subscribeUser(user, Recorder.Domain, GraphManager.eAuthType.DirectAuth));
            Assert.NotNull(m_events.WaitFor("valid|" + user));
            return manager;
        }

        private static bool IsRead(string user, string id)
        {
            // Reads the flag straight from the server, bypassing the manager.
            return (bool)Cloud.Call("GET", user + "@contoso.com/messages/" + id)["isRead"];
        }

        [Fact]
        public void ConstructAcquiresATokenAndRefusesWhatTheCodeRefuses()
        {
            m_events.Graph();
            // A wrong secret surfaces as a GraphRequestException wrapping MSAL's invalid_client
            // error; isOnline false and an empty appId are refused with messages that name the
            // setting.
            var refused = Assert.Throws<GraphRequestException>(() => m_events.Graph(secret: "wrong"));
            Assert.Equal("invalid_client", ((Microsoft.Identity.Client.MsalServiceException)refused.InnerException).ErrorCode);
            Assert.Contains("isOnline=true", Assert.Throws<GraphRequestException>(() => m_events.Graph(isOnline: false)).Message);
            Assert.Contains("appId", Assert.Throws<GraphRequestException>(() => m_events.Graph(appId: "")).Message);
        }

        [Fact]
        public void SubscribePrimesTheBaselineAcrossPagesAndValidates()
        {
            // Twelve messages with vmIds make priming span pages, shown by a $skiptoken in the
            // traced requests; the Inbox length read afterwards is the count the baseline trace
            // must report.
            for (int i = 0; i < 12; i++) Cloud.Deliver("g7", "vm-prime-" + i);
            int known = Cloud.Inbox("g7").Length;
            Subscribed("g7", 1);
            Assert.NotNull(m_events.WaitFor("trace|Logic|Primed baseline user=g7 knownCount=" + known));
            Assert.Contains(m_events.Lines, l => l.Contains("$skiptoken="));
        }

        [Fact]
        public void DeltaPollReportsNewChangedAndRemovedMailEveryFifteenSeconds()
        {
            string existing = Cloud.Deliver("g1", "vm-old");
            string toRead = Cloud.Deliver("g1", "vm-read");
            string toDelete = Cloud.Deliver("g1", "vm-delete");
            GraphManager manager = Subscribed("g1");
            // Two users that cannot be polled, one missing and one denied, are each excluded
            // without stopping the valid user.
            manager.subscribeUser("nobody", Recorder.Domain, GraphManager.eAuthType.DirectAuth);
            manager.subscribeUser("denied", Recorder.Domain, GraphManager.eAuthType.DirectAuth);
            Assert.NotNull(m_events.WaitFor("excl|nobody|"));
            Assert.NotNull(m_events.WaitFor("excl|denied|"));
            // Timing starts at the valid line; the first new line must come 13 to 20 s later,
            // about one 15 s round.
            DateTime primed = m_events.When("valid|g1");
            // Of the two deliveries, only the one with a vmId may produce a new line, as the
            // Single check below requires.
            string added = Cloud.Deliver("g1", "vm-new");
            Cloud.Deliver("g1");
            Cloud.Call("PATCH", "g1@contoso.com/messages/" + toRead, new Newtonsoft.Json.Linq.JObject { ["isRead"] = true });
            Cloud.Call("DELETE", "g1@contoso.com/messages/" + toDelete);

            Assert.Equal("new|mx-vm-new|vm-new|uid-vm-new|g1|" + added, m_events.WaitFor("new|", PollMs));
            double waited = (m_events.When("new|") - primed).TotalSeconds;
            Assert.InRange(waited, 13, 20);
            Assert.NotNull(m_events.WaitFor("mod|g1|" + toRead + "|True"));
            Assert.NotNull(m_events.WaitFor("del|g1|" + toDelete));
            Assert.Single(m_events.Lines, l => l.StartsWith("new|"));
            // Messages present before subscribing belong to the baseline and must appear in no
            // line.
            Assert.DoesNotContain(m_events.Lines, l => l.Contains(existing));
            // Exactly two excl lines: one per bad user, none repeated.
            Assert.Equal(2, m_events.Lines.Count(l => l.StartsWith("excl|")));
        }

        [Fact]
        public void AddItemDeliversVoicemailAndFaxAndReportsEachOnce()
        {
            GraphManager manager = Subscribed("g2");
            string file = Recorder.TempFile("vm.wav", "RIFF");
            manager.addItem("mx1", "vm-g2", "u1", "g2", Recorder.Domain, "5551234", file, 1);
            manager.addItem("mx2", "fax-g2", "u2", "g2", Recorder.Domain, "5559876", Recorder.TempFile("fax.tif", "II*"), 2);
            string voicemail = m_events.WaitFor("new|mx1|vm-g2|u1|g2|").Split('|')[5];
            Assert.NotNull(m_events.WaitFor("new|mx2|fax-g2|u2|g2|"));
            var inbox = Cloud.Inbox("g2");
            Assert.Equal("Voicemail from 5551234", (string)inbox.Single(m => (string)m["id"] == voicemail)["subject"]);
            Assert.Contains(inbox, m => (string)m["subject"] == "Fax from 5559876" && (bool)m["hasAttachments"]);
            // After both new lines, a full poll round must not report the added items again.
            m_events.Clear();
            Assert.Null(m_events.WaitFor("new|", PollMs));
        }

        [Fact]
        public void UpdateItemByGraphIdOrLegacyIdIgnoresUnknownAndExcludesMissingMailbox()
        {
            GraphManager manager = Subscribed("g3");
            string byGraphId = Cloud.Deliver("g3", "vm-u1");
            string byLegacyId = Cloud.Deliver("g3", "vm-u2");
            // With an empty third argument the id is used as given; the AAMkA-style id is resolved
            // through its vmId, so both messages end up read.
            manager.updateItem("g3", byGraphId, "", true);
            manager.updateItem("g3", "AAMkA/legacy+id", "vm-u2", true);
            Assert.True(IsRead("g3", byGraphId));
            Assert.True(IsRead("g3", byLegacyId));
            // An unknown id without a vmId is ignored; a missing mailbox gives an excl line
            // carrying the id.
            manager.updateItem("g3", "AAMkunknown", "", true);
            manager.updateItem("nobody", byGraphId, "", true);
            Assert.Equal(new[] { "excl|nobody|" + byGraphId }, m_events.Lines.Where(l => l.StartsWith("excl|")));
        }

        [Fact]
        public void DeleteItemByGraphIdOrLegacyIdRemovesTheMessage()
        {
            GraphManager manager = Subscribed("g4");
            string byGraphId = Cloud.Deliver("g4", "vm-d1");
            string byLegacyId = Cloud.Deliver("g4", "vm-d2");
            manager.deleteItem("g4", byGraphId, "");
            manager.deleteItem("g4", "AAMkA/old+delete", "vm-d2");
            Assert.DoesNotContain(Cloud.Inbox("g4"), m => (string)m["id"] == byGraphId || (string)m["id"] == byLegacyId);
            // Deleting an unknown id returns without throwing.
            manager.deleteItem("g4", "AAMkunknown", "");
        }

        [Fact]
        public void CheckItemExistsThrowsWithIdAndReadFlag()
        {
            GraphManager manager = Subscribed("g5");
            string id = Cloud.Deliver("g5", "vm-c1");
            Cloud.Call("PATCH", "g5@contoso.com/messages/" + id, new Newtonsoft.Json.Linq.JObject { ["isRead"] = true });
            var error = Assert.Throws<ItemExistsException>(() => manager.checkItemExists("g5", "vm-c1"));
            Assert.Equal(id, error.exchangeId);
            Assert.True(error.isRead);
            manager.checkItemExists("g5", "vm-none");
        }

        [Fact]
        public void ProcessChangesReportsModifiedAndDeletedAndStopsOnAMissingMailbox()
        {
            GraphManager manager = Subscribed("g6");
            string read = Cloud.Deliver("g6", "vm-p1");
            string same = Cloud.Deliver("g6", "vm-p2");
            string gone = Cloud.Deliver("g6", "vm-p3");
            Cloud.Call("PATCH", "g6@contoso.com/messages/" + read, new Newtonsoft.Json.Linq.JObject { ["isRead"] = true });
            Cloud.Call("DELETE", "g6@contoso.com/messages/" + gone);
            Cloud.Call("DELETE", "g6@contoso.com/messages/" + gone);
            // Expected: the read item reported True, the unchanged one silent, the deleted one a
            // del line, the empty id skipped. For the missing mailbox only the first id is
            // excluded.
            manager.processChanges("g6", new ArrayList
            {
                new ExchangeInformation(read, false), new ExchangeInformation(same, false),
                new ExchangeInformation(gone, false), new ExchangeInformation("", false)
            });
            manager.processChanges("nobody", new ArrayList { new ExchangeInformation("AAMkx", false), new ExchangeInformation("AAMky", false) });
            // valid lines are dropped too, since Subscribed leaves one behind.
            Assert.Equal(new[] { "mod|g6|" + read + "|True", "del|g6|" + gone, "excl|nobody|AAMkx" }, m_events.Lines.Where(l => !l.StartsWith("trace|") && !l.StartsWith("valid|")));
        }

        [Fact]
        public void UnsubscribedUsersGetNoMoreEventsAndThePollerStops()
        {
            GraphManager manager = Subscribed("g1", 1);
            manager.subscribeUser("g2", Recorder.Domain, GraphManager.eAuthType.DirectAuth);
            Assert.NotNull(m_events.WaitFor("valid|g2"));
            // Unsubscribing one of two users leaves the poller running. It stops with the last
            // one, and the zero timeout shows the stop trace is already there when
            // unsubscribeAllUsers returns.
            manager.unsubscribeUser("g1");
            Assert.DoesNotContain(m_events.Lines, l => l.Contains("poller stopped"));
            manager.unsubscribeAllUsers();
            Assert.NotNull(m_events.WaitFor("trace|Logic|Graph delta poller stopped", 0));
            Cloud.Deliver("g1", "vm-after-1");
            Cloud.Deliver("g2", "vm-after-2");
            // Mail delivered afterwards must give no new line over a full round.
            Assert.Null(m_events.WaitFor("new|", PollMs));
        }

        [Fact]
        public void LogLevelChangesWhatIsTraced()
        {
            GraphManager manager = m_events.Graph();
            // With a 4000-byte attachment, the traced POST body is cut and marked truncated at
            // level 1, and carries the file's full Base64 at level 2.
            string big = Recorder.TempFile("big.wav", new string('A', 4000));
            // At level 0 a request leaves no request trace.
            manager.checkItemExists("g5", "vm-quiet");
            Assert.DoesNotContain(m_events.Lines, l => l.StartsWith("trace|EwsRequestResponse|"));
            manager.updateLogLevel(1);
            manager.addItem("mx", "vm-log1", "u", "g5", Recorder.Domain, "1", big, 1);
            Assert.Contains(m_events.Lines, l => l.StartsWith("trace|EwsRequestResponse|Graph request: POST") && l.Contains("...[truncated"));
            m_events.Clear();
            manager.updateLogLevel(2);
            manager.addItem("mx", "vm-log2", "u", "g5", Recorder.Domain, "1", big, 1);
            Assert.Contains(m_events.Lines, l => l.StartsWith("trace|EwsRequestResponse|Graph request: POST") && l.Contains(Convert.ToBase64String(File.ReadAllBytes(big))));
            Assert.DoesNotContain(m_events.Lines, l => l.Contains("...[truncated"));
        }

        [Fact]
        public void AThrottledCallWaitsForRetryAfterAndSucceeds()
        {
            GraphManager manager = m_events.Graph();
            // 90 calls (3 × 30) from eight parallel threads exceed the server's rate, so at least
            // one gets 429. The trace must show the first retry waiting 1000 ms, and ForAll would
            // rethrow if any call failed.
            Enumerable.Range(0, 3 * Cloud.RatePerSecond).AsParallel().WithDegreeOfParallelism(8).ForAll(i => manager.checkItemExists("g5", "vm-none"));
            Assert.Contains(m_events.Lines, l => l.StartsWith("trace|Error|Graph transient status=429 attempt=1 backoffMs=1000"));
        }

        [Fact]
        public void EwsManagerOnlineConnectsWithATokenFromTheStandIn()
        {
            // In online mode EwsManager gets its token from the same server with the app
            // credentials; a wrong secret makes the constructor throw an AggregateException.
            var manager = new EwsManager(m_events.Trace(), m_events.New, m_events.Deleted, m_events.Modified, m_events.Excluded, m_events.Lost,
                true, Recorder.Domain, "", "", Cloud.AppId, Cloud.Tenant, Cloud.Secret, "", 0);
            manager.subscribeUser("alice", Recorder.Domain, EwsManager.eAuthType.DirectAuth);
            manager.getMailsCount("alice");
            Assert.Throws<AggregateException>(() => new EwsManager(m_events.Trace(), null, null, null, null, null,
                true, Recorder.Domain, "", "", Cloud.AppId, Cloud.Tenant, "wrong", "", 0));
        }

        [Fact]
        public void ErrorClassesDecideWhatEachCallDoes()
        {
            GraphManager manager = Subscribed("g3");
            string id = Cloud.Deliver("g3", "vm-e1");
            // Permission denied is no missing item: update and reconcile report the connection.
            Assert.Throws<GraphRequestException>(() => manager.updateItem("denied", id, "", true));
            Assert.Throws<GraphRequestException>(() => manager.processChanges("denied", new ArrayList { new ExchangeInformation(id, false) }));
            // For the denied user, delete neither throws nor reports anything.
            manager.deleteItem("denied", id, "");
            // A missing mailbox excludes, on delete as on update.
            manager.deleteItem("nobody", id, "");
            Assert.Equal(new[] { "excl|nobody|" + id }, m_events.Lines.Where(l => l.StartsWith("excl|") || l.StartsWith("del|")));
            // The denied update left the message unread.
            Assert.False(IsRead("g3", id));
        }

        [Fact]
        public void LegacyIdsAreResolvedOnceAndAFailedLookupIsKept()
        {
            GraphManager manager = Subscribed("g6", 1);
            string id = Cloud.Deliver("g6", "vm-l1");
            // Two updates with the same id and vmId trace only one $top=1 Inbox lookup, so the
            // second reuses the resolved id and leaves the message unread.
            manager.updateItem("g6", "AAMkA/cached+1", "vm-l1", true);
            manager.updateItem("g6", "AAMkA/cached+1", "vm-l1", false);
            Assert.Single(m_events.Lines, l => l.StartsWith("trace|EwsRequestResponse|Graph request: GET") && l.Contains("/mailFolders/Inbox/messages?$top=1"));
            Assert.False(IsRead("g6", id));
            // Looked up before the message exists, the failed lookup is kept: after delivery the
            // same id is not resolved again and the message stays unread.
            manager.updateItem("g6", "AAMkA/late+2", "vm-l2", true);
            string late = Cloud.Deliver("g6", "vm-l2");
            manager.updateItem("g6", "AAMkA/late+2", "vm-l2", true);
            Assert.False(IsRead("g6", late));
        }

        [Fact]
        public void MoreThanAHundredUsersArePolledEveryThirtySeconds()
        {
            GraphManager manager = m_events.Graph(1);
            // 101 users, one more than a hundred: the gap from t1's baseline to its first delta
            // request must be 28 to 40 s, about 30 s rather than the 15 s round.
            for (int i = 1; i <= 101; i++) manager.subscribeUser("t" + i, Recorder.Domain, GraphManager.eAuthType.DirectAuth);
            Assert.NotNull(m_events.WaitFor("trace|Logic|Primed baseline user=t1 ", PollMs));
            string poll = "trace|EwsRequestResponse|Graph request: GET https://graph.microsoft.com/v1.0/users/t1%40contoso.com/mailFolders/Inbox/messages/delta?$select=id%2CisRead&$deltatoken=";
            Assert.NotNull(m_events.WaitFor(poll, 45000));
            Assert.InRange((m_events.When(poll) - m_events.When("trace|Logic|Primed baseline user=t1 ")).TotalSeconds, 28, 40);
        }
    }
}
