/// <summary>
/// Passed to the EwsManager as its ModifiedEventDelegate in EwsProxy_ctor; forwards user, Exchange
/// id and read flag to EwsProxy_callModified until EwsProxy_dtor calls reset and the pointer
/// becomes null.
/// </summary>
unsafe class ModifiedItemDelegate
{
    private unsafe EwsProxy* m_proxy;

    public unsafe ModifiedItemDelegate(EwsProxy* proxy)
    {
        m_proxy = proxy;
    }

    public void reset()
    {
        // After reset, modifiedDlg does nothing.
        m_proxy = null;
    }

    public unsafe void modifiedDlg(string username, string exchangeId, bool readProperty)
    {
        EwsProxy* proxy_ptr = m_proxy;
        if (proxy_ptr != null)
        {
            Module1.EwsProxy_callModified(proxy_ptr, username, exchangeId, readProperty);
        }
    }
}
