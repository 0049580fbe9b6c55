using System.Collections;

/// <summary>
/// The EwsProxy's members: its constructor (iu) and destructor (ix), the calls that hu...ie
/// forward to the EwsManager, and the hand-offs (jb...jk) of NorreFen's events to the host's
/// callbacks, with each string converted to a std::string.
/// </summary>
internal partial class Module1 {
    internal static unsafe EwsProxy* iu(EwsProxy* proxy, bool isOnline, string domain, string serviceUsername, string servicePassword, string appId, string tntId, string clientSc, string discoverUrl, boost.u* logCb, boost.at* newCb, boost.au* modCb, boost.v* delCb, boost.v* excludeCb, boost.u* lostCb, int logLevel) {
        boost.u.copy(&proxy->m_logCb, logCb);
        boost.at.copy(&proxy->m_newCb, newCb);
        boost.au.copy(&proxy->m_modCb, modCb);
        boost.v.copy(&proxy->m_delCb, delCb);
        boost.v.copy(&proxy->m_excludeCb, excludeCb);
        boost.u.copy(&proxy->m_lostCb, lostCb);
        Module1.no((bu*)&proxy->m_lostDlg);
        Module1.ku(&proxy->m_lostDlg, new LostDelegate(proxy));
        Module1.no((bu*)&proxy->m_modifiedDlg);
        Module1.kv(&proxy->m_modifiedDlg, new ModifiedItemDelegate(proxy));
        Module1.no((bu*)&proxy->m_excludeDlg);
        Module1.kw(&proxy->m_excludeDlg, new ExcludeItemDelegate(proxy));
        Module1.no((bu*)&proxy->m_deleteDlg);
        Module1.kx(&proxy->m_deleteDlg, new DeleteItemDelegate(proxy));
        Module1.no((bu*)&proxy->m_newDlg);
        Module1.ky(&proxy->m_newDlg, new NewItemDelegate(proxy));
        Module1.no((bu*)&proxy->m_traceDlg);
        Module1.kz(&proxy->m_traceDlg, new TraceDelegate(proxy));
        NorreFen.TraceListener trace = new NorreFen.TraceListener(new NorreFen.TraceListener.TraceDelegate(Module1.ko((bl*)&proxy->m_traceDlg).traceDlg));
        NorreFen.EwsManager manager = new NorreFen.EwsManager(trace,
            new NorreFen.NewEventDelegate(Module1.km((bk*)&proxy->m_newDlg).newDlg),
            new NorreFen.DeleteEventDelegate(Module1.kk((bj*)&proxy->m_deleteDlg).deleteDlg),
            new NorreFen.ModifiedEventDelegate(Module1.kg((bh*)&proxy->m_modifiedDlg).modifiedDlg),
            new NorreFen.ExcludeEventDelegate(Module1.ki((bi*)&proxy->m_excludeDlg).excludeDlg),
            new NorreFen.LostEventDelegate(Module1.ke((bg*)&proxy->m_lostDlg).lostDlg),
            isOnline, domain, serviceUsername, servicePassword, appId, tntId, clientSc, discoverUrl, logLevel);
        Module1.no((bu*)&proxy->m_manager);
        Module1.lj(&proxy->m_manager, manager);
        return proxy;
    }

    /// <summary>
    /// Resets the wrappers first, so that events arriving late do nothing, then frees the host's
    /// callback copies and the handles.
    /// </summary>
    internal static unsafe void ix(EwsProxy* proxy) {
        Module1.ke((bg*)&proxy->m_lostDlg).reset();
        Module1.kg((bh*)&proxy->m_modifiedDlg).reset();
        Module1.ki((bi*)&proxy->m_excludeDlg).reset();
        Module1.kk((bj*)&proxy->m_deleteDlg).reset();
        Module1.km((bk*)&proxy->m_newDlg).reset();
        Module1.ko((bl*)&proxy->m_traceDlg).reset();
        Module1.hd(&proxy->m_lostCb._base);
        Module1.hh(&proxy->m_excludeCb._base);
        Module1.hh(&proxy->m_delCb._base);
        Module1.kq(&proxy->m_modCb._base);
        Module1.kr(&proxy->m_newCb._base);
        Module1.hd(&proxy->m_logCb._base);
        Module1.kp((bl*)&proxy->m_traceDlg);
        Module1.kn((bk*)&proxy->m_newDlg);
        Module1.kl((bj*)&proxy->m_deleteDlg);
        Module1.kj((bi*)&proxy->m_excludeDlg);
        Module1.kh((bh*)&proxy->m_modifiedDlg);
        Module1.kf((bg*)&proxy->m_lostDlg);
        Module1.kt(&proxy->m_manager);
    }

    internal static unsafe void iz(EwsProxy* proxy, string username, string domain) {
        Module1.ks((bm*)proxy).subscribeUser(username, domain, NorreFen.EwsManager.eAuthType.DomainAuth);
    }

    internal static unsafe void ja(EwsProxy* proxy, string username, string domain) {
        Module1.ks((bm*)proxy).unsubscribeUser(username);
    }

    internal static unsafe void jg(EwsProxy* proxy, string mxSysId, string vmId, string userId, string username, string domain, string from, string fileName, int itemType) {
        Module1.ks((bm*)proxy).addItem(mxSysId, vmId, userId, username, domain, from, fileName, itemType);
    }

    internal static unsafe void jh(EwsProxy* proxy, string username, string recordId, bool readProp) {
        Module1.ks((bm*)proxy).updateItem(username, recordId, readProp);
    }

    internal static unsafe void ji(EwsProxy* proxy, string username, string recordId) {
        Module1.ks((bm*)proxy).deleteItem(username, recordId);
    }

    internal static unsafe void jj(EwsProxy* proxy, string username, string domain, ArrayList items) {
        Module1.ks((bm*)proxy).processChanges(username, items);
    }

    internal static unsafe void jl(EwsProxy* proxy, int logLevel) {
        Module1.ks((bm*)proxy).updateLogLevel(logLevel);
    }

    /// <summary>
    /// An ItemExistsException reaches the host as thrown.
    /// </summary>
    internal static unsafe void jm(EwsProxy* proxy, string username, string domain, string vmId) {
        Module1.ks((bm*)proxy).checkItemExists(username, vmId);
    }

    internal static unsafe void jb(EwsProxy* proxy, string msg) {
        std.r a0;
        Module1.mc(&a0, msg);
        try {
            proxy->m_lostCb.invoke(&a0);
        } finally {
            Module1.ma(&a0);
        }
    }

    internal static unsafe void jc(EwsProxy* proxy, string username, string exchangeId, bool readProperty) {
        std.r a0, a1;
        Module1.mc(&a0, username);
        Module1.mc(&a1, exchangeId);
        try {
            proxy->m_modCb.invoke(&a0, &a1, readProperty);
        } finally {
            Module1.ma(&a0);
            Module1.ma(&a1);
        }
    }

    internal static unsafe void jd(EwsProxy* proxy, string username, string exchangeId) {
        std.r a0, a1;
        Module1.mc(&a0, username);
        Module1.mc(&a1, exchangeId);
        try {
            proxy->m_excludeCb.invoke(&a0, &a1);
        } finally {
            Module1.ma(&a0);
            Module1.ma(&a1);
        }
    }

    internal static unsafe void je(EwsProxy* proxy, string username, string exchangeId) {
        std.r a0, a1;
        Module1.mc(&a0, username);
        Module1.mc(&a1, exchangeId);
        try {
            proxy->m_delCb.invoke(&a0, &a1);
        } finally {
            Module1.ma(&a0);
            Module1.ma(&a1);
        }
    }

    internal static unsafe void jf(EwsProxy* proxy, string mxSysId, string vmId, string userId, string username, string exchangeId) {
        std.r a0, a1, a2, a3, a4;
        Module1.mc(&a0, mxSysId);
        Module1.mc(&a1, vmId);
        Module1.mc(&a2, userId);
        Module1.mc(&a3, username);
        Module1.mc(&a4, exchangeId);
        try {
            proxy->m_newCb.invoke(&a0, &a1, &a2, &a3, &a4);
        } finally {
            Module1.ma(&a0);
            Module1.ma(&a1);
            Module1.ma(&a2);
            Module1.ma(&a3);
            Module1.ma(&a4);
        }
    }

    /// <summary>
    /// The host's log callback takes one string: the trace type, then the message.
    /// </summary>
    internal static unsafe void jk(EwsProxy* proxy, string traceType, string traceMessage) {
        std.r a0;
        Module1.mc(&a0, traceType + ": " + traceMessage);
        try {
            proxy->m_logCb.invoke(&a0);
        } finally {
            Module1.ma(&a0);
        }
    }
}
