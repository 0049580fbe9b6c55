/// <summary>
/// Passed to the EwsManager as its DeleteEventDelegate in EwsProxy_ctor; forwards user and Exchange
/// id to EwsProxy_callDelete until EwsProxy_dtor calls reset and nulls the pointer.
/// </summary>
unsafe class DeleteItemDelegate
{
    private unsafe EwsProxy* m_proxy;

    public unsafe DeleteItemDelegate(EwsProxy* proxy)
    {
        m_proxy = proxy;
    }

    public void reset()
    {
        // After reset, deleteDlg does nothing.
        m_proxy = null;
    }

    public unsafe void deleteDlg(string username, string exchangeId)
    {
        EwsProxy* proxy_ptr = m_proxy;
        if (proxy_ptr != null)
        {
            Module1.EwsProxy_callDelete(proxy_ptr, username, exchangeId);
        }
    }
}
