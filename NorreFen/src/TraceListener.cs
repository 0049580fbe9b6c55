using System.Linq;

namespace NorreFen
{
    /// <summary>
    /// Event listener
    /// </summary>
    public class TraceListener : Microsoft.Exchange.WebServices.Data.ITraceListener
    {
        /// <summary>
        /// The event delegate that is called by the trace method.
        /// </summary>
        /// <param name="traceType">The type of event that occurred.</param>
        /// <param name="traceMessage">The message from the event.</param>
        public delegate void TraceDelegate(string traceType, string traceMessage);
        private event TraceDelegate m_evTraceDelegate;

        /// <summary>
        /// The delegate is stored as passed; a null argument is not rejected here.
        /// </summary>
        public TraceListener(TraceDelegate ev) { m_evTraceDelegate = ev; }
        /// <summary>
        /// Calls the delegate directly, so a null delegate throws NullReferenceException and a
        /// throwing handler propagates to the caller.
        /// </summary>
        public void Trace(string traceType, string traceMessage) { m_evTraceDelegate(traceType, traceMessage); }
    }
}
