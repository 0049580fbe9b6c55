/// <summary>
/// Wrapped in the TraceListener that EwsProxy_ctor gives the EwsManager; passes type and message on
/// to EwsProxy_callLog, which joins them, until EwsProxy_dtor calls reset.
/// </summary>
unsafe class TraceDelegate
{
    private unsafe EwsProxy* m_proxy;

    public unsafe TraceDelegate(EwsProxy* proxy)
    {
        m_proxy = proxy;
    }

    public void reset()
    {
        // After reset, traceDlg does nothing.
        m_proxy = null;
    }

    public unsafe void traceDlg(string traceType, string traceMessage)
    {
        EwsProxy* proxy_ptr = m_proxy;
        if (proxy_ptr != null)
        {
            Module1.EwsProxy_callLog(proxy_ptr, traceType, traceMessage);
        }
    }
}
