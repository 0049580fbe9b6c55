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
    internal bm m_manager;
    internal msclr.ax m_lostDlg;
    internal msclr.ay m_modifiedDlg;
    internal msclr.az m_excludeDlg;
    internal msclr.ba m_deleteDlg;
    internal msclr.bb m_newDlg;
    internal msclr.bc m_traceDlg;
    internal boost.u m_logCb;
    internal boost.at m_newCb;
    internal boost.au m_modCb;
    internal boost.v m_delCb;
    internal boost.v m_excludeCb;
    internal boost.u m_lostCb;
}

/// <summary>
/// One entry of the host's reconcile vector, 56 bytes: the Exchange id first, the read flag at
/// byte 24.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 56)]
struct ExchangeInfo
{
    [FieldOffset(0)] internal std.r exchangeId;
    [FieldOffset(24)] internal bool read;
}
