/*
 * Drives the bridge through Module1 the way a C++ host would. The constructor allocates an
 * EwsBridge block and six boost function objects in unmanaged memory, and points those functions
 * at Recorder methods. It passes them to Module1.hu along with std::string arguments built by S,
 * then destroys its own copies. Each test calls further Module1 entry points on the same block and
 * reads what the callbacks wrote into the Recorder, mostly by waiting for a line with a known
 * prefix. xUnit makes a new instance for each test, so every test gets a fresh block and Recorder.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Exchange.WebServices.Data;
using NorreFen;
using Xunit;

namespace Tests
{
    /// <summary>Calls the bridge as the native host does: a bridge block of its own, std::string
    /// arguments and boost callbacks that record what they receive.</summary>
    public unsafe class BridgeTests : IDisposable
    {
        /// <summary>
        /// Receives every callback as a line of text; tests read it back through WaitFor, Lines,
        /// When and Clear.
        /// </summary>
        private readonly Recorder m_events = new Recorder();
        /// <summary>
        /// AllocHGlobal does not zero memory, so m_proxy holds nothing meaningful until Module1.hu
        /// has run on this block; Dispose reads it afterwards.
        /// </summary>
        private readonly EwsBridge* m_bridge = (EwsBridge*)Marshal.AllocHGlobal(sizeof(EwsBridge));

        public BridgeTests()
        {
            // Each callback object gets its own unmanaged block sized for its boost type, and the
            // type's arity matches the number of arguments its lambda takes.
            var log = (boost.function1*)Marshal.AllocHGlobal(sizeof(boost.function1));
            var lost = (boost.function1*)Marshal.AllocHGlobal(sizeof(boost.function1));
            var created = (boost.function5*)Marshal.AllocHGlobal(sizeof(boost.function5));
            var modified = (boost.function3*)Marshal.AllocHGlobal(sizeof(boost.function3));
            var deleted = (boost.function2*)Marshal.AllocHGlobal(sizeof(boost.function2));
            var excluded = (boost.function2*)Marshal.AllocHGlobal(sizeof(boost.function2));
            // Every std::string argument is turned back into a managed string before the Recorder
            // sees it. Log text gets a log| prefix so tests can filter it out, as the reconcile
            // test does.
            boost.function1.create(log, a => m_events.Add("log|" + Module1.marshal_as_String(a)));
            boost.function1.create(lost, a => m_events.Lost(Module1.marshal_as_String(a)));
            boost.function5.create(created, (a, b, c, d, e) => m_events.New(Module1.marshal_as_String(a), Module1.marshal_as_String(b), Module1.marshal_as_String(c), Module1.marshal_as_String(d), Module1.marshal_as_String(e)));
            // The third argument is passed on as a bool, which is why the tests match mod lines
            // ending in True or False.
            boost.function3.create(modified, (a, b, read) => m_events.Modified(Module1.marshal_as_String(a), Module1.marshal_as_String(b), read));
            boost.function2.create(deleted, (a, b) => m_events.Deleted(Module1.marshal_as_String(a), Module1.marshal_as_String(b)));
            boost.function2.create(excluded, (a, b) => m_events.Excluded(Module1.marshal_as_String(a), Module1.marshal_as_String(b)));
            // Order matters: the six function objects must be created before this call, and the
            // destructor calls below run only after it returns.
            Module1.hu(m_bridge, false, S(Recorder.Domain), S("CONTOSO\\svc"), S("secret"), S(""), S(""), S(""), S(Recorder.EwsUrl),
                log, created, modified, deleted, excluded, lost, 0);
            // The proxy keeps copies: the host may destroy its own callbacks at once.
            Module1.function_dtor(log);
            Module1.function_dtor(lost);
            Module1.function_dtor(created);
            Module1.function_dtor(modified);
            Module1.function_dtor(deleted);
            Module1.function_dtor(excluded);
        }

        public void Dispose()
        {
            // The check on m_proxy lets a test that already called hv and cleared the field, as
            // the first test does, skip a second call on the same block.
            if (m_bridge->m_proxy != null) Module1.hv(m_bridge);
        }

        /// <summary>
        /// Allocates an unmanaged std::string block, fills it from value with
        /// marshal_as_basic_string, and returns what that call returns; nothing here destroys the
        /// block.
        /// </summary>
        private static std.basic_string* S(string value)
        {
            return Module1.marshal_as_basic_string((std.basic_string*)Marshal.AllocHGlobal(sizeof(std.basic_string)), value);
        }

        /// <summary>
        /// Waits for the new line whose first field after new| is mx- plus vmId and returns its
        /// sixth field. For example, new|mx-vm-read|vm-read|uid|max|X splits into six parts and X,
        /// at index 5, is the id the later calls take.
        /// </summary>
        private string AddVoicemail(string user, string vmId)
        {
            Module1.hz(m_bridge, S("mx-" + vmId), S(vmId), S("uid"), S(user), S(Recorder.Domain), S("5551234"), S(Recorder.TempFile("vm.wav", "RIFF")), 1);
            // WaitFor gives null when no matching line comes in time, hence the NotNull check
            // before the split.
            string line = m_events.WaitFor("new|mx-" + vmId + "|");
            Assert.NotNull(line);
            return line.Split('|')[5];
        }

        [Fact]
        public void HuCreatesTheBridgeAndHvDestroysIt()
        {
            // m_proxy is cast to a gcroot of EwsManager, and the test checks that it holds a
            // managed object.
            Assert.NotNull(Module1.gcroot_get((gcroot<NorreFen.EwsManager>*)m_bridge->m_proxy));
            Module1.hw(m_bridge, S("kim"), S(Recorder.Domain));
            Module1.hv(m_bridge);
            // Cleared so that Dispose does not call hv a second time on the same block.
            m_bridge->m_proxy = null;
            // A delivery after this point must produce no new line within one second.
            Recorder.Deliver("kim");
            Assert.Null(m_events.WaitFor("new|", 1000));
        }

        [Fact]
        public void SubscribeAndAddReachTheNewItemCallback()
        {
            Module1.hw(m_bridge, S("leo"), S(Recorder.Domain));
            string id = AddVoicemail("leo", "vm-bridge");
            // The expected line repeats AddVoicemail's arguments in order (mx-prefixed id, vmId,
            // the uid string, user), followed by the returned id.
            Assert.Equal("new|mx-vm-bridge|vm-bridge|uid|leo|" + id, m_events.WaitFor("new|"));
        }

        [Fact]
        public void ReadAndDeleteReachTheModifiedAndDeleteCallbacks()
        {
            Module1.hw(m_bridge, S("max"), S(Recorder.Domain));
            string id = AddVoicemail("max", "vm-read");
            // The true passed here is what makes the awaited mod line end in True.
            Module1.ia(m_bridge, S("max"), S(id), true);
            Assert.NotNull(m_events.WaitFor("mod|max|" + id + "|True"));
            Module1.ib(m_bridge, S("max"), S(id));
            Assert.NotNull(m_events.WaitFor("del|max|" + id));
        }

        [Fact]
        public void ReconcileReportsOnlyTheItemWhoseFlagDiffers()
        {
            Module1.hw(m_bridge, S("ned"), S(Recorder.Domain));
            string unread = AddVoicemail("ned", "vm-1");
            string read = AddVoicemail("ned", "vm-2");
            Module1.ia(m_bridge, S("ned"), S(read), true);
            Assert.NotNull(m_events.WaitFor("mod|ned|" + read));
            // Clear drops the mod line from the read above, so only the reconcile's own output is
            // compared.
            m_events.Clear();
            // Two ExchangeInfo structs are built in unmanaged memory and wrapped in a hand-filled
            // std::vector. _Myfirst points at the first; _Mylast and _Myend both point two
            // elements on, giving size and capacity 2.
            var items = (ExchangeInfo*)Marshal.AllocHGlobal(2 * sizeof(ExchangeInfo));
            Module1.marshal_as_basic_string(&items[0].exchangeId, unread);
            // Both entries claim read, but only the first differs from the mailbox. The single
            // expected line therefore names that item with the mailbox's own flag, False.
            items[0].read = true;
            Module1.marshal_as_basic_string(&items[1].exchangeId, read);
            items[1].read = true;
            var vector = new std.vector { _Myfirst = items, _Mylast = items + 2, _Myend = items + 2 };
            Module1.ic(m_bridge, S("ned"), S(Recorder.Domain), &vector);
            // Log lines are filtered out so the comparison covers only item callbacks, and must
            // equal exactly one line.
            Assert.Equal(new[] { "mod|ned|" + unread + "|False" }, m_events.Lines.FindAll(l => !l.StartsWith("log|")));
        }

        [Fact]
        public void CheckThrowsItemExistsForAnExistingVmIdOnly()
        {
            Module1.hw(m_bridge, S("oli"), S(Recorder.Domain));
            string id = AddVoicemail("oli", "vm-here");
            // The item for this vmId was just added and is unread, so the thrown error must carry
            // its id and false.
            var error = Assert.Throws<ItemExistsException>(() => Module1.ie(m_bridge, S("oli"), S(Recorder.Domain), S("vm-here")));
            Assert.Equal(id, error.exchangeId);
            Assert.False(error.isRead);
            // A vmId that was never added must return without throwing; any exception here fails
            // the test.
            Module1.ie(m_bridge, S("oli"), S(Recorder.Domain), S("vm-elsewhere"));
        }

        [Fact]
        public void LogLevelReachesTheLogCallbackAndUnsubscribeStopsEvents()
        {
            Module1.hw(m_bridge, S("pam"), S(Recorder.Domain));
            Module1.hw(m_bridge, S("kim"), S(Recorder.Domain));
            // Once level 1 is passed, the test expects a logic line for the unsubscribe below and
            // EwsRequest traces, both through the log callback.
            Module1.id(m_bridge, 1);
            Module1.hx(m_bridge, S("pam"), S(Recorder.Domain));
            Assert.Contains(m_events.Lines, l => l.StartsWith("log|Logic: unsubscribeUser pam"));
            Recorder.Deliver("kim");
            Assert.Contains(m_events.Lines, l => l.StartsWith("log|EwsRequest: "));
            // The Recorder's own delivery is expected to show up as new|m|v|u| plus the
            // still-subscribed user; the id after the last bar is not checked.
            Assert.NotNull(m_events.WaitFor("new|m|v|u|kim|"));
            // After hy and a Clear, deliveries to both users, including the one unsubscribed
            // earlier, must give no new line within a second.
            Module1.hy(m_bridge);
            m_events.Clear();
            Recorder.Deliver("pam");
            Recorder.Deliver("kim");
            Assert.Null(m_events.WaitFor("new|", 1000));
        }
    }
}
