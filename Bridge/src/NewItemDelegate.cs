/// <summary>
/// Passed to the EwsManager as its NewEventDelegate in EwsProxy_ctor; forwards all five strings,
/// unchanged and in order, to EwsProxy_callNew until the reset in EwsProxy_dtor nulls the proxy
/// pointer.
/// </summary>
unsafe class NewItemDelegate
{
    private unsafe EwsProxy* m_proxy;

    public unsafe NewItemDelegate(EwsProxy* proxy)
    {
        m_proxy = proxy;
    }

    public void reset()
    {
        // After reset, newDlg does nothing.
        m_proxy = null;
    }

    public unsafe void newDlg(string mxSysId, string vmId, string userId, string username, string exchangeId)
    {
        EwsProxy* proxy_ptr = m_proxy;
        if (proxy_ptr != null)
        {
            Module1.EwsProxy_callNew(proxy_ptr, mxSysId, vmId, userId, username, exchangeId);
        }
    }
}
