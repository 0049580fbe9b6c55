/*
 * Tests EwsManager on the Exchange server that Recorder and ExchangeStandIn provide. Each test
 * builds a manager with m_events.Ews, subscribes users and drives the manager's calls. It then
 * checks the callback lines the Recorder collected and, through Recorder.Owner with the EWS
 * managed API, the mailbox itself. Adding an item and waiting for its new line is how most tests
 * get an item id, so AddVoicemail comes before the calls that need one.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Exchange.WebServices.Data;
using NorreFen;
using Xunit;

namespace Tests
{
    public class EwsManagerTests
    {
        /// <summary>
        /// xUnit creates a class instance per test, so each test starts with an empty Recorder.
        /// </summary>
        private readonly Recorder m_events = new Recorder();

        /// <summary>Adds a voicemail for the user and returns its Exchange id from the new-item
        /// callback.</summary>
        private string AddVoicemail(EwsManager manager, string user, string vmId)
        {
            // The uid- prefix ties each item's userId to its vmId. For vmId vm1 the awaited line
            // is new|mx-vm1|vm1|uid-vm1| followed by the user and the id.
            manager.addItem("mx-" + vmId, vmId, "uid-" + vmId, user, Recorder.Domain, "5551234", Recorder.TempFile("vm.wav", "RIFF"), 1);
            string line = m_events.WaitFor("new|mx-" + vmId + "|");
            Assert.NotNull(line);
            // Index 5, the last field of the line, is the Exchange id.
            return line.Split('|')[5];
        }

        [Fact]
        public void ConnectsWithADiscoverUrlAndThroughAutodiscover()
        {
            // The manager from Ews() connects with the given URL; Ews("") gets an empty URL and
            // has to find the endpoint itself.
            m_events.Ews().subscribeUser("alice", Recorder.Domain, EwsManager.eAuthType.DirectAuth);
            // Exchange Online's endpoint does not know the server's mailboxes, so the root service
            // falls back to the server's own autodiscover, which needs the service's credentials.
            EwsManager discovered = m_events.Ews("");
            discovered.subscribeUser("bob", Recorder.Domain, EwsManager.eAuthType.DirectAuth);
            // A count of zero for a fresh mailbox shows the discovered endpoint answers for the
            // server's mailboxes.
            Assert.Equal(0, discovered.getMailsCount("bob"));
            // Autodiscover answers only for mailboxes the server holds.
            Assert.Throws<AutodiscoverLocalException>(() => m_events.Ews("", "CONTOSO\\nobody"));
            Assert.Throws<AutodiscoverLocalException>(() => discovered.subscribeUser("nobody", Recorder.Domain, EwsManager.eAuthType.DirectAuth));
        }

        [Fact]
        public void SubscribeStopsRetryingAtOnceForAMissingMailbox()
        {
            EwsManager manager = m_events.Ews();
            manager.subscribeUser("carol", Recorder.Domain, EwsManager.eAuthType.DomainAuth);
            // Bounds the failing subscribe to 2.5 s, so any retry pause for the missing mailbox
            // would fail the test.
            var watch = Stopwatch.StartNew();
            var error = Assert.Throws<ServiceResponseException>(() => manager.subscribeUser("nobody", Recorder.Domain, EwsManager.eAuthType.DirectAuth));
            Assert.Equal(ServiceError.ErrorNonExistentMailbox, error.ErrorCode);
            Assert.True(watch.ElapsedMilliseconds < 2500, "no retry pause for a missing mailbox");
        }

        [Fact]
        public void SubscribeAddsTheUserUnderTheLockThatTheOtherCallsHold()
        {
            EwsManager manager = m_events.Ews();
            var held = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            // A background thread takes the lock with setLock, keeps it until release is set, and
            // calls setUnlock on that same thread; held tells the test the lock is taken.
            new Thread(() => { manager.setLock(); held.Set(); release.Wait(); manager.setUnlock(); }) { IsBackground = true }.Start();
            held.Wait();
            Task subscribing = Task.Run(() => manager.subscribeUser("ivy", Recorder.Domain, EwsManager.eAuthType.DirectAuth));
            // subscribeUser must still be blocked after one second and finish once the lock is
            // released. getMailsCount then succeeds, where it throws for an unknown user as the
            // last count test shows, so the user was added.
            Assert.False(subscribing.Wait(1000), "subscribeUser waits while another call holds the lock");
            release.Set();
            subscribing.Wait();
            manager.getMailsCount("ivy");
        }

        [Fact]
        public void AddItemDeliversVoicemailAndFaxWithAttachmentAndProperties()
        {
            EwsManager manager = m_events.Ews();
            manager.subscribeUser("dave", Recorder.Domain, EwsManager.eAuthType.DirectAuth);
            string voicemailId = AddVoicemail(manager, "dave", "vm1");
            Assert.Equal("new|mx-vm1|vm1|uid-vm1|dave|" + voicemailId, m_events.WaitFor("new|"));
            // The last argument 2 with fax.tif is the fax case, which the checks below expect to
            // get the Fax from subject prefix.
            manager.addItem("mx2", "fax2", "u2", "dave", Recorder.Domain, "5559876", Recorder.TempFile("fax.tif", "II*"), 2);
            string faxId = m_events.WaitFor("new|mx2|fax2|u2|dave|").Split('|')[5];

            // Extended properties come back only when asked for, so their definitions go into the
            // property set; the values are expected in the order vmId, mxSysId, userId.
            var props = new PropertySet { EwsManager.getVmIdDef(), EwsManager.getMxSysIdDef(), EwsManager.getUserIdDef() };
            EmailMessage voicemail = EmailMessage.Bind(Recorder.Owner("dave"), voicemailId, props);
            Assert.Equal("Voicemail from 5551234", voicemail.Subject);
            Assert.Equal(new object[] { "vm1", "mx-vm1", "uid-vm1" }, voicemail.ExtendedProperties.Select(p => p.Value));
            Assert.Equal("vm.wav", voicemail.Attachments.Single().Name);
            // The attachment bytes must equal the text TempFile was given, read back as ASCII.
            Assert.Equal("RIFF", Encoding.ASCII.GetString(voicemail.Attachments.Single().Content));
            EmailMessage fax = EmailMessage.Bind(Recorder.Owner("dave"), faxId);
            Assert.Equal("Fax from 5559876", fax.Subject);
            Assert.Equal("fax.tif", fax.Attachments.Single().Name);
        }

        [Fact]
        public void CheckItemExistsThrowsWithIdAndReadFlagOnlyWhenPresent()
        {
            EwsManager manager = m_events.Ews();
            manager.subscribeUser("erin", Recorder.Domain, EwsManager.eAuthType.DirectAuth);
            string id = AddVoicemail(manager, "erin", "vm-exists");
            // The item is marked read first, so the error's isRead must come back true.
            manager.updateItem("erin", id, true);
            var error = Assert.Throws<ItemExistsException>(() => manager.checkItemExists("erin", "vm-exists"));
            Assert.Equal(id, error.exchangeId);
            Assert.True(error.isRead);
            // A vmId with no item returns normally.
            manager.checkItemExists("erin", "vm-other");
        }

        [Fact]
        public void UpdateItemMarksReadAndUnreadAndIgnoresAnUnknownId()
        {
            EwsManager manager = m_events.Ews();
            manager.subscribeUser("frank", Recorder.Domain, EwsManager.eAuthType.DirectAuth);
            string id = AddVoicemail(manager, "frank", "vm-read");
            manager.updateItem("frank", id, true);
            Assert.NotNull(m_events.WaitFor("mod|frank|" + id + "|True"));
            // The flag is checked on the server too, not only in the callback.
            Assert.True(EmailMessage.Bind(Recorder.Owner("frank"), id).IsRead);
            manager.updateItem("frank", id, false);
            Assert.NotNull(m_events.WaitFor("mod|frank|" + id + "|False"));
            // An id that matches no item must not throw.
            manager.updateItem("frank", "AAMkAunknown", true);
        }

        [Fact]
        public void DeleteItemMovesToDeletedItemsAndReportsTheOldId()
        {
            EwsManager manager = m_events.Ews();
            manager.subscribeUser("gina", Recorder.Domain, EwsManager.eAuthType.DirectAuth);
            string id = AddVoicemail(manager, "gina", "vm-del");
            manager.deleteItem("gina", id);
            Assert.NotNull(m_events.WaitFor("del|gina|" + id));
            // Deleted Items then holds exactly this one item, and getMailsCount drops to zero.
            Assert.Equal(1, Folder.Bind(Recorder.Owner("gina"), WellKnownFolderName.DeletedItems).TotalCount);
            Assert.Equal(0, manager.getMailsCount("gina"));
        }

        [Fact]
        public void ANotificationThatFailsDoesNotSkipTheRestOfItsBatch()
        {
            EwsManager manager = m_events.Ews();
            manager.subscribeUser("hal", Recorder.Domain, EwsManager.eAuthType.DirectAuth);
            // While the test holds the lock, the first event waits in OnEvent, and the next ones
            // gather into one batch: a new mail, and its move before it could be read.
            Assert.True(manager.setLock());
            manager.addItem("mx-a", "vm-batch-a", "u", "hal", Recorder.Domain, "5551234", Recorder.TempFile("vm.wav", "RIFF"), 1);
            Assert.NotNull(m_events.WaitFor("trace|Logic|OnEvent received: NewMail"));
            manager.addItem("mx-b", "vm-batch-b", "u", "hal", Recorder.Domain, "5551234", Recorder.TempFile("vm.wav", "RIFF"), 1);
            // The thrown error is the only way to learn the second item's id here, since its new
            // line cannot come while the lock is held.
            string moved = Assert.Throws<ItemExistsException>(() => manager.checkItemExists("hal", "vm-batch-b")).exchangeId;
            // Deleting it now means the item has moved before the batch is handled, so handling
            // its new mail can fail; the del line must still arrive.
            manager.deleteItem("hal", moved);
            // Releasing the lock lets the waiting event and the gathered batch run.
            manager.setUnlock();
            Assert.NotNull(m_events.WaitFor("del|hal|" + moved));
        }

        [Fact]
        public void ProcessChangesReportsChangedAndMissingItemsAndSkipsEmptyIds()
        {
            EwsManager manager = m_events.Ews();
            manager.subscribeUser("hal", Recorder.Domain, EwsManager.eAuthType.DirectAuth);
            string read = AddVoicemail(manager, "hal", "vm-a");
            string same = AddVoicemail(manager, "hal", "vm-b");
            // The item is marked read on the server itself; waiting for its mod line makes sure
            // that event is out before Clear.
            EmailMessage message = EmailMessage.Bind(Recorder.Owner("hal"), read);
            message.IsRead = true;
            message.Update(ConflictResolutionMode.AutoResolve);
            Assert.NotNull(m_events.WaitFor("mod|hal|" + read));
            m_events.Clear();
            // Each entry holds the flag the caller believes. The read item listed as unread must
            // be reported True, the unchanged one gives nothing, the unknown id is reported
            // deleted, and the empty id is skipped without a line.
            manager.processChanges("hal", new ArrayList
            {
                new ExchangeInformation(read, false), new ExchangeInformation(same, false),
                new ExchangeInformation("AAMkAmissing", true), new ExchangeInformation("", true)
            });
            // Trace lines are dropped, and the order of the two remaining lines is part of the
            // check.
            Assert.Equal(new[] { "mod|hal|" + read + "|True", "del|hal|AAMkAmissing" }, m_events.Lines.Where(l => !l.StartsWith("trace|")));
        }

        [Fact]
        public void UnsubscribedUsersGetNoMoreEvents()
        {
            EwsManager manager = m_events.Ews();
            manager.subscribeUser("ivy", Recorder.Domain, EwsManager.eAuthType.DirectAuth);
            manager.subscribeUser("bob", Recorder.Domain, EwsManager.eAuthType.DirectAuth);
            // The first user gets a delivery after its own unsubscribe and the second after
            // unsubscribeAllUsers; neither may give a new line within a second.
            manager.unsubscribeUser("ivy");
            Recorder.Deliver("ivy");
            manager.unsubscribeAllUsers();
            Recorder.Deliver("bob");
            Assert.Null(m_events.WaitFor("new|", 1000));
        }

        [Fact]
        public void UpdateLogLevelSwitchesRequestTracing()
        {
            EwsManager manager = m_events.Ews();
            manager.subscribeUser("alice", Recorder.Domain, EwsManager.eAuthType.DirectAuth);
            manager.getMailsCount("alice");
            // At level 0 there are no Ews traces. Level 1 adds request and response bodies but no
            // response headers, level 2 adds headers such as X-AnchorMailbox, and back at 0 a call
            // leaves no line at all.
            Assert.DoesNotContain(m_events.Lines, l => l.StartsWith("trace|Ews"));
            manager.updateLogLevel(1);
            manager.getMailsCount("alice");
            Assert.Contains(m_events.Lines, l => l.StartsWith("trace|EwsRequest|"));
            Assert.Contains(m_events.Lines, l => l.StartsWith("trace|EwsResponse|"));
            Assert.DoesNotContain(m_events.Lines, l => l.StartsWith("trace|EwsResponseHttpHeaders|"));
            manager.updateLogLevel(2);
            manager.getMailsCount("alice");
            Assert.Contains(m_events.Lines, l => l.StartsWith("trace|EwsResponseHttpHeaders|X-AnchorMailbox: alice@contoso.com"));
            manager.updateLogLevel(0);
            m_events.Clear();
            manager.getMailsCount("alice");
            // Empty means no trace of any kind, not only the Ews ones.
            Assert.Empty(m_events.Lines);
        }

        [Fact]
        public void MailsCountLatestMailAndDeleteMails()
        {
            EwsManager manager = m_events.Ews();
            manager.subscribeUser("carol", Recorder.Domain, EwsManager.eAuthType.DirectAuth);
            // Emptying the mailbox first makes the count below exact; getLatestMail gives null
            // when there is nothing.
            manager.deleteMails("carol");
            Assert.Null(manager.getLatestMail("carol"));
            AddVoicemail(manager, "carol", "vm-first");
            // The latest of more than a page of 1000 items.
            for (int i = 0; i < 999; i++) Recorder.Deliver("carol");
            string latest = AddVoicemail(manager, "carol", "vm-latest");
            // 1 + 999 + 1 = 1001 items, more than one page of 1000; the latest must be the last
            // added item, not one from the first page.
            Assert.Equal(1001, manager.getMailsCount("carol"));
            Assert.Equal(latest, manager.getLatestMail("carol").Id.UniqueId);
            manager.deleteMails("carol");
            Assert.Equal(0, manager.getMailsCount("carol"));
            // An unknown user throws; Assert.Throws matches the exact type Exception, not a
            // subtype.
            Assert.Throws<Exception>(() => manager.getMailsCount("nobody"));
        }

        [Fact]
        public void ADroppedConnectionCallsLostOnceWithTheMessageCut()
        {
            EwsManager manager = m_events.Ews();
            manager.subscribeUser("bob", Recorder.Domain, EwsManager.eAuthType.DirectAuth);
            manager.subscribeUser("alice", Recorder.Domain, EwsManager.eAuthType.DirectAuth);
            // A 600-character reason must come back cut to its first 512 characters.
            ExchangeStandIn.DropConnections("bob@contoso.com", new string('x', 600));
            Assert.Equal("lost|" + new string('x', 512), m_events.WaitFor("lost|"));
            // A second dropped connection, on another user, must give no further lost line within
            // half a second, leaving exactly one.
            ExchangeStandIn.DropConnections("alice@contoso.com", "again");
            Assert.Null(m_events.WaitFor("lost|again", 500));
            Assert.Single(m_events.Lines, l => l.StartsWith("lost|"));
        }

        [Fact]
        public void AMailboxThatDisappearsFailsUpdateAndDeleteAndExcludesProcessChanges()
        {
            // Removing the address from EWS_MAILBOXES is how the test makes the mailbox disappear
            // after an item exists; finally restores the old value for later tests.
            string listed = Environment.GetEnvironmentVariable("EWS_MAILBOXES");
            EwsManager manager = m_events.Ews();
            manager.subscribeUser("gone", Recorder.Domain, EwsManager.eAuthType.DirectAuth);
            string id = AddVoicemail(manager, "gone", "vm-gone");
            Environment.SetEnvironmentVariable("EWS_MAILBOXES", listed.Replace("gone@contoso.com", ""));
            try
            {
                Assert.Throws<ServiceRequestException>(() => manager.updateItem("gone", id, true));
                Assert.Throws<ServiceRequestException>(() => manager.deleteItem("gone", id));
                // Only the first id gets an excl line; the second gives neither excl nor del, so
                // processing ends with the exclusion.
                manager.processChanges("gone", new ArrayList { new ExchangeInformation(id, false), new ExchangeInformation("AAMkAother", false) });
                Assert.Equal(new[] { "excl|gone|" + id }, m_events.Lines.Where(l => l.StartsWith("excl|") || l.StartsWith("del|")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("EWS_MAILBOXES", listed);
            }
        }
    }
}
