/*
 * Holds the five callbacks through which mail events and connection loss leave this component.
 * Each call and each reset runs under one lock, so callbacks never run at the same time and never
 * race a reset or detach. A missing delegate is logged instead of invoked. resetDlgs silences
 * every callback, and detachLostEvDlg hands out the lost callback exactly once.
 */
using Microsoft.Exchange.WebServices.Data;
namespace NorreFen
{
    internal class NtfHandler
    {
        private ExchangeService m_service;
        private NewEventDelegate m_newEv;
        private DeleteEventDelegate m_deleteEv;
        private ModifiedEventDelegate m_modifiedEv;
        private ExcludeEventDelegate m_excludeEv;
        private LostEventDelegate m_lostEv;
        /// <summary>
        /// Guards all five delegate fields. A callback runs while this lock is held, so a slow
        /// callback delays every other call and reset.
        /// </summary>
        private object thisLock = new object();
        public NtfHandler(ExchangeService service, NewEventDelegate newEv,
                          DeleteEventDelegate deleteEv, ModifiedEventDelegate modifiedEv,
                          ExcludeEventDelegate excludeEv, LostEventDelegate lostEv)
        {
            m_service = service;


            m_newEv = newEv;
            m_deleteEv = deleteEv;
            m_modifiedEv = modifiedEv;
            m_excludeEv = excludeEv;
            m_lostEv = lostEv;
        }
        public void callNewEvDlg(string mxSysId, string vmId, string userId, string username, string exchangeId)
        {
            lock (thisLock)
            {
                if (m_newEv != null)
                    m_newEv(mxSysId, vmId, userId, username, exchangeId);
                else
                    m_service.TraceListener.Trace("Error", "New delegate is empty");
            }
        }
        public void callDeleteEvDlg(string username, string exchangeId)
        {
            lock (thisLock)
            {
                if (m_deleteEv != null)
                    m_deleteEv(username, exchangeId);
                else
                    m_service.TraceListener.Trace("Error", "Delete delegate is empty");
            }
        }
        public void callExcludeEvDlg(string username, string exchangeId)
        {
            lock (thisLock)
            {
                if (m_excludeEv != null)
                    m_excludeEv(username, exchangeId);
                else
                    m_service.TraceListener.Trace("Error", "Exclude delegate is empty");
            }
        }
        public void callModifiedEvDlg(string username, string exchangeId, bool readProperty)
        {
            lock (thisLock)
            {
                if (m_modifiedEv != null)
                    m_modifiedEv(username, exchangeId, readProperty);
                else
                    m_service.TraceListener.Trace("Error", "Modified delegate is empty");
            }
        }
        /// <summary>
        /// Unlike detachLostEvDlg, this keeps the delegate, so repeated calls fire it again.
        /// </summary>
        public void callLostEvDlg(string msg)
        {
            lock (thisLock)
            {
                if (m_lostEv != null)
                    m_lostEv(msg);
                else
                    m_service.TraceListener.Trace("Error", "Lost delegate is empty");
            }
        }
        /// <summary>
        /// After this, every call method only traces that its delegate is empty.
        /// </summary>
        public void resetDlgs()
        {
            lock (thisLock)
            {
                m_newEv = null;
                m_deleteEv = null;
                m_modifiedEv = null;
                m_excludeEv = null;
                m_lostEv = null;
            }
        }
        /// <summary>
        /// Read and clear happen under the lock, so two concurrent callers cannot both receive the
        /// delegate. The caller invokes it outside the lock.
        /// </summary>
        public LostEventDelegate detachLostEvDlg()
        {
            lock (thisLock)
            {
                LostEventDelegate ret = m_lostEv;
                m_lostEv = null;
                return ret;
            }
        }

    }
}
