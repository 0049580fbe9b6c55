using System.Runtime.InteropServices;

/// <summary>
/// The host's handle: its one field points to the EwsProxy that hu creates and hv frees.
/// </summary>
unsafe struct EwsBridge
{
    internal EwsProxy* m_proxy;
}

/// <summary>
/// The native proxy, 232 bytes: the gcroot of the EwsManager first, then the auto_gcroots of
/// the six callback wrappers, then the proxy's copies of the host's six callbacks.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 232)]
struct EwsProxy
{
    internal gcroot<NorreFen.EwsManager> m_manager;
    internal msclr.auto_gcroot<LostDelegate> m_lostDlg;
    internal msclr.auto_gcroot<ModifiedItemDelegate> m_modifiedDlg;
    internal msclr.auto_gcroot<ExcludeItemDelegate> m_excludeDlg;
    internal msclr.auto_gcroot<DeleteItemDelegate> m_deleteDlg;
    internal msclr.auto_gcroot<NewItemDelegate> m_newDlg;
    internal msclr.auto_gcroot<TraceDelegate> m_traceDlg;
    internal boost.function1 m_logCb;
    internal boost.function5 m_newCb;
    internal boost.function3 m_modCb;
    internal boost.function2 m_delCb;
    internal boost.function2 m_excludeCb;
    internal boost.function1 m_lostCb;
}

/// <summary>
/// One entry of the host's reconcile vector, 56 bytes: the Exchange id first, the read flag at
/// byte 24.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 56)]
struct ExchangeInfo
{
    [FieldOffset(0)] internal std.basic_string exchangeId;
    [FieldOffset(24)] internal bool read;
}
