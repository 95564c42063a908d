/*
 * Holds the sessions to the recording service in one list that is locked on every access. Sessions
 * are looked up by kind: the first ControlSession, or the first MediaSession of a given media
 * session type. IsRunning is only a flag that the service calls set and clear. StopService and
 * DeleteSessionAll also disconnect every session, but only DeleteSessionAll empties the list.
 */
using NetServerLib;
using System.Collections.Generic;
using MEDIA_SESSION_TYPE = NetServerLib.ObjectConvert.MEDIA_SESSION_TYPE;

namespace DllStrgRecordMan
{
    /// <summary>
    /// Keeps the sessions to the recording service: one control session and one media session of
    /// each type.
    /// </summary>
    public class SessionCenter
    {
        /// <summary>
        /// Serves as its own lock. DisConnectAll relies on its callers already holding it.
        /// </summary>
        List<RecordSession> m_lstSession = new List<RecordSession>();
        /// <summary>
        /// Not read here. PauseService clears it just as StopService does, but leaves the sessions
        /// connected, and ContinueService sets it again.
        /// </summary>
        public bool IsRunning { get; private set; }

        public void AddSession(RecordSession sess)
        {
            lock (m_lstSession)
                m_lstSession.Add(sess);
        }

        /// <summary>
        /// Find gives the first match, or null when there is none. AddSession does not check for
        /// duplicates, so a later session of the same kind stays behind an earlier one.
        /// </summary>
        public RecordSession GetControlSession()
        {
            lock (m_lstSession)
                return m_lstSession.Find(sess => sess is ControlSession);
        }

        public RecordSession GetMediaSession(MEDIA_SESSION_TYPE type)
        {
            lock (m_lstSession)
                return m_lstSession.Find(sess => sess is MediaSession && ((MediaSession)sess).MediaSessType == type);
        }

        public void DeleteSessionAll()
        {
            lock (m_lstSession)
            {
                // Each session is disconnected before the list drops it.
                DisConnectAll();
                m_lstSession.Clear();
            }
        }

        public void StartService()
        {
            IsRunning = true;
        }

        /// <summary>Closes every session locally, so no reconnect follows.</summary>
        public void StopService()
        {
            IsRunning = false;
            lock (m_lstSession)
                DisConnectAll();
        }

        public void PauseService()
        {
            IsRunning = false;
        }

        public void ContinueService()
        {
            IsRunning = true;
        }

        void DisConnectAll()
        {
            foreach (BaseSession sess in m_lstSession)
                sess.DisConnect();
        }
    }
}
