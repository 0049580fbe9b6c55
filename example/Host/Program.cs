// Example host: does the native voicemail/fax host's part and no more. In mode ews it drives
// the bridge (Module1.hu ... hv) as the host does; in mode graph it drives GraphManager.
// Commands come from stdin, one per line; events and results go to stdout.
using System;
using System.Collections;
using System.Linq;
using System.Runtime.InteropServices;
using NorreFen;

/// <summary>
/// Main sets exactly one of s_bridge and s_graph, depending on the mode; every command tests
/// s_bridge to choose between the native bridge and GraphManager.
/// </summary>
internal static unsafe class Program
{
    private static EwsBridge* s_bridge;
    private static GraphManager s_graph;
    /// <summary>
    /// The domain from the command line, reused on the bridge path by unsubscribe and sync, whose
    /// command lines carry no domain.
    /// </summary>
    private static string s_domain;

    /// <summary>
    /// Returns 2 on a wrong argument count or mode, and 0 after quit or end of input; parse errors
    /// in the arguments escape as unhandled exceptions.
    /// </summary>
    private static int Main(string[] args)
    {
        if (args.Length != 10 || (args[0] != "ews" && args[0] != "graph"))
        {
            Console.Error.WriteLine("usage: Host.exe ews|graph isOnline domain DOMAIN\\account password appId tenant secret discoverUrl logLevel");
            return 2;
        }
        s_domain = args[2];
        bool isOnline = bool.Parse(args[1]);
        if (args[0] == "ews")
        {
            // The bridge handle and each callback slot live in unmanaged memory because the bridge
            // works with raw pointers to them.
            s_bridge = (EwsBridge*)Marshal.AllocHGlobal(sizeof(EwsBridge));
            var log = Callback<boost.function1>();
            var lost = Callback<boost.function1>();
            var created = Callback<boost.function5>();
            var modified = Callback<boost.function3>();
            var deleted = Callback<boost.function2>();
            var excluded = Callback<boost.function2>();
            // Each lambda turns the std::string arguments back into .NET strings and reuses graph
            // mode's printers; the log lines match too, since the bridge has already joined type
            // and message.
            boost.function1.create(log, a => Console.WriteLine("log: " + Module1.marshal_as_String(a)));
            boost.function1.create(lost, a => Lost(Module1.marshal_as_String(a)));
            boost.function5.create(created, (a, b, c, d, e) => New(Module1.marshal_as_String(a), Module1.marshal_as_String(b), Module1.marshal_as_String(c), Module1.marshal_as_String(d), Module1.marshal_as_String(e)));
            boost.function3.create(modified, (a, b, read) => Modified(Module1.marshal_as_String(a), Module1.marshal_as_String(b), read));
            boost.function2.create(deleted, (a, b) => Deleted(Module1.marshal_as_String(a), Module1.marshal_as_String(b)));
            boost.function2.create(excluded, (a, b) => Excluded(Module1.marshal_as_String(a), Module1.marshal_as_String(b)));
            Module1.hu(s_bridge, isOnline, S(args[2]), S(args[3]), S(args[4]), S(args[5]), S(args[6]), S(args[7]), S(args[8]),
                log, created, modified, deleted, excluded, lost, int.Parse(args[9]));
        }
        else
        {
            // Graph mode takes the same settings as plain strings, plus a delegate that prints
            // each validated user.
            s_graph = new GraphManager(new TraceListener((type, message) => Console.WriteLine("log: " + type + ": " + message)),
                New, Deleted, Modified, Excluded, Lost, user => Console.WriteLine("validated " + user),
                isOnline, args[2], args[3], args[4], args[5], args[6], args[7], args[8], int.Parse(args[9]));
        }
        // Printed once setup has finished, so a driver can wait for it before sending commands.
        Console.WriteLine("ready");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Split on spaces with empty entries dropped, so blank lines are skipped and repeated
            // spaces do no harm.
            string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            if (w[0] == "quit") break;
            // Each command answers with one line, ok, exists or error, and a failing command does
            // not end the loop.
            try
            {
                Run(w);
                Console.WriteLine("ok");
            }
            catch (ItemExistsException e)
            {
                // Placed ahead of the general catch so that an existing item is reported with its
                // id and read flag instead of as an error.
                Console.WriteLine("exists id=" + e.exchangeId + " read=" + e.isRead);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.GetType().Name + ": " + e.Message);
            }
        }
        // The bridge path frees everything through hv; the graph path only unsubscribes all users.
        if (s_bridge != null) Module1.hv(s_bridge);
        else s_graph.unsubscribeAllUsers();
        Console.WriteLine("bye");
        return 0;
    }

    /// <summary>
    /// Arg gives an empty string for a missing word, so short commands reach the managers with
    /// empty arguments; an int.Parse or bool.Parse of such a word throws, and Main reports it.
    /// </summary>
    private static void Run(string[] w)
    {
        string Arg(int i) { return i < w.Length ? w[i] : ""; }
        switch (w[0])
        {
            case "subscribe":
                if (s_bridge != null) Module1.hw(s_bridge, S(Arg(1)), S(Arg(2)));
                else s_graph.subscribeUser(Arg(1), Arg(2), GraphManager.eAuthType.DirectAuth);
                break;
            case "unsubscribe":
                if (s_bridge != null) Module1.hx(s_bridge, S(Arg(1)), S(s_domain));
                else s_graph.unsubscribeUser(Arg(1));
                break;
            case "unsubscribe-all":
                if (s_bridge != null) Module1.hy(s_bridge);
                else s_graph.unsubscribeAllUsers();
                break;
            case "add":
                // Words 1 to 7 are mxSysId, vmId, userId, username, domain, from and fileName;
                // word 8 is the item type.
                if (s_bridge != null) Module1.hz(s_bridge, S(Arg(1)), S(Arg(2)), S(Arg(3)), S(Arg(4)), S(Arg(5)), S(Arg(6)), S(Arg(7)), int.Parse(Arg(8)));
                else s_graph.addItem(Arg(1), Arg(2), Arg(3), Arg(4), Arg(5), Arg(6), Arg(7), int.Parse(Arg(8)));
                break;
            case "read":
                // The bridge takes username, record id and read flag; GraphManager also takes word
                // 4, passed before the flag.
                if (s_bridge != null) Module1.ia(s_bridge, S(Arg(1)), S(Arg(2)), bool.Parse(Arg(3)));
                else s_graph.updateItem(Arg(1), Arg(2), Arg(4), bool.Parse(Arg(3)));
                break;
            case "delete":
                if (s_bridge != null) Module1.ib(s_bridge, S(Arg(1)), S(Arg(2)));
                else s_graph.deleteItem(Arg(1), Arg(2), Arg(3));
                break;
            case "check":
                // The bridge gets words 1 to 3 (username, domain, vmId); GraphManager skips the
                // domain.
                if (s_bridge != null) Module1.ie(s_bridge, S(Arg(1)), S(Arg(2)), S(Arg(3)));
                else s_graph.checkItemExists(Arg(1), Arg(3));
                break;
            case "sync":
                // The words after the username are id:read pairs split at the last colon, so ids
                // may contain colons: "a:b:true" gives id "a:b" and read true. A pair without a
                // colon makes Substring throw.
                var pairs = w.Skip(2).Select(p => new { Id = p.Substring(0, p.LastIndexOf(':')), Read = bool.Parse(p.Substring(p.LastIndexOf(':') + 1)) }).ToList();
                if (s_bridge != null)
                {
                    // At least one entry is allocated so that an empty sync still has a buffer;
                    // with no pairs the vector's first and last pointers are equal, which marks it
                    // empty.
                    var items = (ExchangeInfo*)Marshal.AllocHGlobal(Math.Max(1, pairs.Count) * sizeof(ExchangeInfo));
                    for (int i = 0; i < pairs.Count; i++)
                    {
                        Module1.marshal_as_basic_string(&items[i].exchangeId, pairs[i].Id);
                        items[i].read = pairs[i].Read;
                    }
                    var vector = new std.vector { _Myfirst = items, _Mylast = items + pairs.Count, _Myend = items + pairs.Count };
                    Module1.ic(s_bridge, S(Arg(1)), S(s_domain), &vector);
                }
                else s_graph.processChanges(Arg(1), new ArrayList(pairs.Select(p => new ExchangeInformation(p.Id, p.Read)).ToList()));
                break;
            case "loglevel":
                if (s_bridge != null) Module1.id(s_bridge, int.Parse(Arg(1)));
                else s_graph.updateLogLevel(int.Parse(Arg(1)));
                break;
            default:
                throw new ArgumentException("commands: subscribe, unsubscribe, unsubscribe-all, add, read, delete, check, sync, loglevel, quit");
        }
    }

    private static T* Callback<T>() where T : unmanaged { return (T*)Marshal.AllocHGlobal(sizeof(T)); }
    private static std.basic_string* S(string value) { return Module1.marshal_as_basic_string((std.basic_string*)Marshal.AllocHGlobal(sizeof(std.basic_string)), value); }

    /// <summary>
    /// Event printers shared by both modes, printing one line per event with fields as name=value.
    /// </summary>
    private static void New(string mxSysId, string vmId, string userId, string username, string id)
    {
        Console.WriteLine("new-item mxSysId=" + mxSysId + " vmId=" + vmId + " userId=" + userId + " username=" + username + " id=" + id);
    }
    private static void Modified(string username, string id, bool read) { Console.WriteLine("modified username=" + username + " id=" + id + " read=" + read); }
    private static void Deleted(string username, string id) { Console.WriteLine("deleted username=" + username + " id=" + id); }
    private static void Excluded(string username, string id) { Console.WriteLine("excluded username=" + username + " id=" + id); }
    private static void Lost(string message) { Console.WriteLine("lost " + message); }
}
