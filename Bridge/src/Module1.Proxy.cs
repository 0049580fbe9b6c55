/*
 * Bridges NorreFen's managed EwsManager and the host's native callbacks through one EwsProxy.
 * EwsProxy_ctor fills proxy memory the caller supplies: it copies the host's six callbacks, roots
 * one wrapper object for each of them, each wrapper holding the proxy pointer, and builds the
 * EwsManager from the wrappers' bound methods. Forwarding members reach the manager through the
 * gcroot in the proxy's first bytes, while events come back from the manager through a wrapper to
 * the matching EwsProxy_call member, which converts the strings and invokes the copied callback.
 * EwsProxy_ctor must run before any other member, and nothing may use the proxy after
 * EwsProxy_dtor.
 */
using System.Collections;

/// <summary>
/// The EwsProxy's members: its constructor and destructor, the calls that hu...ie forward to the
/// EwsManager, and the hand-offs (EwsProxy_callLost...EwsProxy_callLog) of NorreFen's events to the
/// host's callbacks, with each string converted to a std::string.
/// </summary>
internal partial class Module1 {
    /// <summary>
    /// Works on proxy memory the caller supplies and returns that same pointer. The host's
    /// callbacks are copied first and the manager is built last, so any trace or event the
    /// EwsManager constructor raises already finds a wrapper holding the proxy and a copied
    /// callback to call.
    /// </summary>
    internal static unsafe EwsProxy* EwsProxy_ctor(EwsProxy* proxy, bool isOnline, string domain, string serviceUsername, string servicePassword, string appId, string tntId, string clientSc, string discoverUrl, boost.function1* logCb, boost.function5* newCb, boost.function3* modCb, boost.function2* delCb, boost.function2* excludeCb, boost.function1* lostCb, int logLevel) {
        boost.function1.copy(&proxy->m_logCb, logCb);
        boost.function5.copy(&proxy->m_newCb, newCb);
        boost.function3.copy(&proxy->m_modCb, modCb);
        boost.function2.copy(&proxy->m_delCb, delCb);
        boost.function2.copy(&proxy->m_excludeCb, excludeCb);
        boost.function1.copy(&proxy->m_lostCb, lostCb);
        // Each handle is initialised as an empty root before auto_gcroot_reset stores a wrapper in
        // it; all six wrappers receive this proxy's address.
        Module1.gcroot_ctor((gcroot<string>*)&proxy->m_lostDlg);
        Module1.auto_gcroot_reset(&proxy->m_lostDlg, new LostDelegate(proxy));
        Module1.gcroot_ctor((gcroot<string>*)&proxy->m_modifiedDlg);
        Module1.auto_gcroot_reset(&proxy->m_modifiedDlg, new ModifiedItemDelegate(proxy));
        Module1.gcroot_ctor((gcroot<string>*)&proxy->m_excludeDlg);
        Module1.auto_gcroot_reset(&proxy->m_excludeDlg, new ExcludeItemDelegate(proxy));
        Module1.gcroot_ctor((gcroot<string>*)&proxy->m_deleteDlg);
        Module1.auto_gcroot_reset(&proxy->m_deleteDlg, new DeleteItemDelegate(proxy));
        Module1.gcroot_ctor((gcroot<string>*)&proxy->m_newDlg);
        Module1.auto_gcroot_reset(&proxy->m_newDlg, new NewItemDelegate(proxy));
        Module1.gcroot_ctor((gcroot<string>*)&proxy->m_traceDlg);
        Module1.auto_gcroot_reset(&proxy->m_traceDlg, new TraceDelegate(proxy));
        // The TraceListener is bound to the very wrapper held in m_traceDlg, so the reset in
        // EwsProxy_dtor on that instance is what silences tracing.
        NorreFen.TraceListener trace = new NorreFen.TraceListener(new NorreFen.TraceListener.TraceDelegate(Module1.gcroot_get((gcroot<TraceDelegate>*)&proxy->m_traceDlg).traceDlg));
        // Every event delegate is bound to the wrapper instance rooted in the proxy, not to a
        // copy; the strings and logLevel pass through unchanged.
        NorreFen.EwsManager manager = new NorreFen.EwsManager(trace,
            new NorreFen.NewEventDelegate(Module1.gcroot_get((gcroot<NewItemDelegate>*)&proxy->m_newDlg).newDlg),
            new NorreFen.DeleteEventDelegate(Module1.gcroot_get((gcroot<DeleteItemDelegate>*)&proxy->m_deleteDlg).deleteDlg),
            new NorreFen.ModifiedEventDelegate(Module1.gcroot_get((gcroot<ModifiedItemDelegate>*)&proxy->m_modifiedDlg).modifiedDlg),
            new NorreFen.ExcludeEventDelegate(Module1.gcroot_get((gcroot<ExcludeItemDelegate>*)&proxy->m_excludeDlg).excludeDlg),
            new NorreFen.LostEventDelegate(Module1.gcroot_get((gcroot<LostDelegate>*)&proxy->m_lostDlg).lostDlg),
            isOnline, domain, serviceUsername, servicePassword, appId, tntId, clientSc, discoverUrl, logLevel);
        // m_manager is the proxy's first field, which is why the forwarding members below can cast
        // the proxy pointer itself to the manager's gcroot.
        Module1.gcroot_ctor((gcroot<string>*)&proxy->m_manager);
        Module1.gcroot_assign(&proxy->m_manager, manager);
        return proxy;
    }

    /// <summary>
    /// Resets the wrappers first, so that events arriving late do nothing, then frees the host's
    /// callback copies and the handles.
    /// </summary>
    internal static unsafe void EwsProxy_dtor(EwsProxy* proxy) {
        // The manager's delegates keep the wrappers alive beyond the proxy, so each wrapper must
        // lose its proxy pointer before the memory it points at is torn down.
        Module1.gcroot_get((gcroot<LostDelegate>*)&proxy->m_lostDlg).reset();
        Module1.gcroot_get((gcroot<ModifiedItemDelegate>*)&proxy->m_modifiedDlg).reset();
        Module1.gcroot_get((gcroot<ExcludeItemDelegate>*)&proxy->m_excludeDlg).reset();
        Module1.gcroot_get((gcroot<DeleteItemDelegate>*)&proxy->m_deleteDlg).reset();
        Module1.gcroot_get((gcroot<NewItemDelegate>*)&proxy->m_newDlg).reset();
        Module1.gcroot_get((gcroot<TraceDelegate>*)&proxy->m_traceDlg).reset();
        // The callback copies are destroyed in reverse of the order in which EwsProxy_ctor copied
        // them.
        Module1.function_base_dtor(&proxy->m_lostCb._base);
        Module1.function_base_dtor(&proxy->m_excludeCb._base);
        Module1.function_base_dtor(&proxy->m_delCb._base);
        Module1.function_base_dtor(&proxy->m_modCb._base);
        Module1.function_base_dtor(&proxy->m_newCb._base);
        Module1.function_base_dtor(&proxy->m_logCb._base);
        // Wrapper handles are released in reverse of their creation, and the manager's handle
        // last.
        Module1.gcroot_dtor((gcroot<TraceDelegate>*)&proxy->m_traceDlg);
        Module1.gcroot_dtor((gcroot<NewItemDelegate>*)&proxy->m_newDlg);
        Module1.gcroot_dtor((gcroot<DeleteItemDelegate>*)&proxy->m_deleteDlg);
        Module1.gcroot_dtor((gcroot<ExcludeItemDelegate>*)&proxy->m_excludeDlg);
        Module1.gcroot_dtor((gcroot<ModifiedItemDelegate>*)&proxy->m_modifiedDlg);
        Module1.gcroot_dtor((gcroot<LostDelegate>*)&proxy->m_lostDlg);
        Module1.gcroot_dtor(&proxy->m_manager);
    }

    /// <summary>
    /// Every subscription made through the bridge uses domain authentication; username and domain
    /// go through unchanged.
    /// </summary>
    internal static unsafe void EwsProxy_subscribeUser(EwsProxy* proxy, string username, string domain) {
        Module1.gcroot_get((gcroot<NorreFen.EwsManager>*)proxy).subscribeUser(username, domain, NorreFen.EwsManager.eAuthType.DomainAuth);
    }

    internal static unsafe void EwsProxy_unsubscribeUser(EwsProxy* proxy, string username, string domain) {
        Module1.gcroot_get((gcroot<NorreFen.EwsManager>*)proxy).unsubscribeUser(username);
    }

    internal static unsafe void EwsProxy_addItem(EwsProxy* proxy, string mxSysId, string vmId, string userId, string username, string domain, string from, string fileName, int itemType) {
        Module1.gcroot_get((gcroot<NorreFen.EwsManager>*)proxy).addItem(mxSysId, vmId, userId, username, domain, from, fileName, itemType);
    }

    internal static unsafe void EwsProxy_updateItem(EwsProxy* proxy, string username, string recordId, bool readProp) {
        Module1.gcroot_get((gcroot<NorreFen.EwsManager>*)proxy).updateItem(username, recordId, readProp);
    }

    internal static unsafe void EwsProxy_deleteItem(EwsProxy* proxy, string username, string recordId) {
        Module1.gcroot_get((gcroot<NorreFen.EwsManager>*)proxy).deleteItem(username, recordId);
    }

    internal static unsafe void EwsProxy_processChanges(EwsProxy* proxy, string username, string domain, ArrayList items) {
        Module1.gcroot_get((gcroot<NorreFen.EwsManager>*)proxy).processChanges(username, items);
    }

    internal static unsafe void EwsProxy_updateLogLevel(EwsProxy* proxy, int logLevel) {
        Module1.gcroot_get((gcroot<NorreFen.EwsManager>*)proxy).updateLogLevel(logLevel);
    }

    /// <summary>
    /// An ItemExistsException reaches the host as thrown.
    /// </summary>
    internal static unsafe void EwsProxy_checkItemExists(EwsProxy* proxy, string username, string domain, string vmId) {
        Module1.gcroot_get((gcroot<NorreFen.EwsManager>*)proxy).checkItemExists(username, vmId);
    }

    /// <summary>
    /// The std::string lives only for the call: finally destroys it whether the host callback
    /// returns or throws, so a host that keeps the text must copy it.
    /// </summary>
    internal static unsafe void EwsProxy_callLost(EwsProxy* proxy, string msg) {
        std.basic_string a0;
        Module1.marshal_as_basic_string(&a0, msg);
        try {
            proxy->m_lostCb.invoke(&a0);
        } finally {
            Module1.basic_string_dtor(&a0);
        }
    }

    /// <summary>
    /// The read flag goes through as a plain bool; both strings are destroyed once the callback
    /// ends.
    /// </summary>
    internal static unsafe void EwsProxy_callModified(EwsProxy* proxy, string username, string exchangeId, bool readProperty) {
        std.basic_string a0, a1;
        Module1.marshal_as_basic_string(&a0, username);
        Module1.marshal_as_basic_string(&a1, exchangeId);
        try {
            proxy->m_modCb.invoke(&a0, &a1, readProperty);
        } finally {
            Module1.basic_string_dtor(&a0);
            Module1.basic_string_dtor(&a1);
        }
    }

    /// <summary>
    /// Same shape as EwsProxy_callDelete, but invokes the exclude callback.
    /// </summary>
    internal static unsafe void EwsProxy_callExclude(EwsProxy* proxy, string username, string exchangeId) {
        std.basic_string a0, a1;
        Module1.marshal_as_basic_string(&a0, username);
        Module1.marshal_as_basic_string(&a1, exchangeId);
        try {
            proxy->m_excludeCb.invoke(&a0, &a1);
        } finally {
            Module1.basic_string_dtor(&a0);
            Module1.basic_string_dtor(&a1);
        }
    }

    /// <summary>
    /// Username and Exchange id become the two std::string arguments of the host's delete callback,
    /// in that order.
    /// </summary>
    internal static unsafe void EwsProxy_callDelete(EwsProxy* proxy, string username, string exchangeId) {
        std.basic_string a0, a1;
        Module1.marshal_as_basic_string(&a0, username);
        Module1.marshal_as_basic_string(&a1, exchangeId);
        try {
            proxy->m_delCb.invoke(&a0, &a1);
        } finally {
            Module1.basic_string_dtor(&a0);
            Module1.basic_string_dtor(&a1);
        }
    }

    /// <summary>
    /// a0 to a4 keep the order of NewEventDelegate's parameters, mxSysId first and exchangeId last,
    /// which is the order in which the host's five-argument callback receives them.
    /// </summary>
    internal static unsafe void EwsProxy_callNew(EwsProxy* proxy, string mxSysId, string vmId, string userId, string username, string exchangeId) {
        std.basic_string a0, a1, a2, a3, a4;
        Module1.marshal_as_basic_string(&a0, mxSysId);
        Module1.marshal_as_basic_string(&a1, vmId);
        Module1.marshal_as_basic_string(&a2, userId);
        Module1.marshal_as_basic_string(&a3, username);
        Module1.marshal_as_basic_string(&a4, exchangeId);
        try {
            proxy->m_newCb.invoke(&a0, &a1, &a2, &a3, &a4);
        } finally {
            Module1.basic_string_dtor(&a0);
            Module1.basic_string_dtor(&a1);
            Module1.basic_string_dtor(&a2);
            Module1.basic_string_dtor(&a3);
            Module1.basic_string_dtor(&a4);
        }
    }

    /// <summary>
    /// The host's log callback takes one string: the trace type, then the message.
    /// </summary>
    internal static unsafe void EwsProxy_callLog(EwsProxy* proxy, string traceType, string traceMessage) {
        std.basic_string a0;
        // For traceType "Error" and message "timeout" the host gets the single string "Error:
        // timeout".
        Module1.marshal_as_basic_string(&a0, traceType + ": " + traceMessage);
        try {
            proxy->m_logCb.invoke(&a0);
        } finally {
            Module1.basic_string_dtor(&a0);
        }
    }
}
