/// <summary>
/// Forwards a username to Module1.EwsProxy_callValidated through a stored EwsProxy pointer; once
/// reset nulls the pointer, calls do nothing.
/// </summary>
unsafe class ValidatedDelegate
{
    private unsafe EwsProxy* m_proxy;

    public unsafe ValidatedDelegate(EwsProxy* proxy)
    {
        m_proxy = proxy;
    }

    public void reset()
    {
        m_proxy = null;
    }

    public unsafe void validatedDlg(string username)
    {
        // The local copy makes the null check and the call use the same pointer value.
        EwsProxy* proxy_ptr = m_proxy;
        if (proxy_ptr != null)
        {
            Module1.EwsProxy_callValidated(proxy_ptr, username);
        }
    }
}
