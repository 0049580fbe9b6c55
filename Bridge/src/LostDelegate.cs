/// <summary>
/// Passed to the EwsManager as its LostEventDelegate in EwsProxy_ctor; hands each message to
/// EwsProxy_callLost until the reset in EwsProxy_dtor nulls the proxy pointer.
/// </summary>
unsafe class LostDelegate
{
    private unsafe EwsProxy* m_proxy;

    public unsafe LostDelegate(EwsProxy* proxy)
    {
        m_proxy = proxy;
    }

    public void reset()
    {
        // After reset, lostDlg does nothing.
        m_proxy = null;
    }

    public unsafe void lostDlg(string msg)
    {
        EwsProxy* proxy_ptr = m_proxy;
        if (proxy_ptr != null)
        {
            Module1.EwsProxy_callLost(proxy_ptr, msg);
        }
    }
}
