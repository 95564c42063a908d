/*
 * Base for the control and media sessions: it keeps the owning manager, the target address and a
 * connection state, and retries on failure. Connect and ReConnect both dial the first NIC address
 * of the NetworkInfo and pass that info as the callback state, which CheckConnect requires. A
 * failed connect and a drop after a good connection both call ReConnect, which waits three seconds
 * and gives up early if the exit event is signalled.
 */
using CommonLib;
using CommonLib.Control;
using CommonLib.IManager;
using CommonUtil;
using NetServerLib;
using System.Net.Sockets;
using System.Threading;

namespace DllStrgRecordMan
{
    public abstract class RecordSession : BaseSession
    {
        BaseMan m_BaseMan = null;                                   // parent class

        protected NetworkInfo m_RecordNetInfo = null;
        protected SESSION_STAT m_sessStat = SESSION_STAT.STAT_INIT;
        protected ManualResetEvent m_hExitEvent = new ManualResetEvent(false);
        protected int m_nNextAddrIndex = 0;
        protected int m_nPort = 0;

        public BaseMan RecordMan { get { return m_BaseMan; } }

        public RecordSession(BaseMan baseMan)
        {
            m_BaseMan = baseMan;
        }

        protected override bool IsDoneRecvPacket(RecvPacket packet)
        {
            return ObjectConvert.CheckRecvPacket(packet);
        }

        public int Connect(NetworkInfo RecordNetInfo, int nPort)
        {
            m_sessStat = SESSION_STAT.STAT_CONNECTING;
            m_nNextAddrIndex = 0;
            // A copy is kept for ReConnect, while this first attempt uses the caller's instance.
            m_RecordNetInfo = RecordNetInfo.Copy();
            m_nPort = nPort;

            NVRUtil.OutputDebugString(ILevel.LV_INFO, this, "--------------------- RecordSession Connecting.");

            return Connect(RecordNetInfo.m_lstNicInfo[0].m_strIPAddress, m_nPort, RecordNetInfo);
        }

        public int ReConnect()
        {
            // The 3000 ms wait serves as both the retry delay and the stop check: a signalled exit
            // event returns ERR_THREAD_FORCE_STOP without dialling.
            if (m_hExitEvent.WaitOne(3000, false) == true)
                return (int)ERROR_CODE.ERR_THREAD_FORCE_STOP;

            m_sessStat = SESSION_STAT.STAT_CONNECTING;
            m_nNextAddrIndex = 0;

            NVRUtil.OutputDebugString(ILevel.LV_INFO, this, "--------------------- RecordSession ReConnecting.");

            return Connect(m_RecordNetInfo.m_lstNicInfo[0].m_strIPAddress, m_nPort, m_RecordNetInfo);
        }

        public bool CheckConnect(int nErrCode, object state)
        {
            // The check is on the exact type, so a subclass of NetworkInfo also counts as a bad
            // state.
            if (state == null || state.GetType() != typeof(NetworkInfo))
            {
                m_sessStat = SESSION_STAT.STAT_DISCONNECTING;
                DisConnect();

                return false;
            }

            if (nErrCode == 0)
            {
                m_sessStat = SESSION_STAT.STAT_CONNECTED;
                return true;
            }
            else
            {
                // The index wraps at 65536: an index of 65535 becomes 0.
                m_nNextAddrIndex = (m_nNextAddrIndex + 1) % 65536;
                ReConnect();

                return false;
            }
        }

        public override void OnDisConnected()
        {
            SESSION_STAT prev = m_sessStat;
            m_sessStat = SESSION_STAT.STAT_DISCONNECTED;

            if (m_BaseMan != null)
            {
                ((StrgRecordMan)m_BaseMan).Evt_SessionDisconnected(this);
            }

            // Only a session that was connected reconnects here; one that was still connecting or
            // marked disconnecting does not.
            if (prev == SESSION_STAT.STAT_CONNECTED)
            {
                ReConnect();
            }
        }
    }
}
