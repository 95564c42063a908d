/*
 * Drives the control connection to the record service. Once a connection is accepted, it waits up
 * to ten seconds for the record manager's cleanup event and then sends a REQ_RCV_CONTROL request.
 * Every received packet goes to StrgRecordMan.OnReceive_ControlObject. Connecting and receiving
 * both refresh a tick stamp, and IsExpiredHeartBeat compares that stamp against ten heartbeat
 * periods to detect a silent peer.
 */
using CommonLib;
using CommonLib.Control;
using CommonLib.IManager;
using CommonUtil;
using NetServerLib;
using System;
using System.Net.Sockets;

namespace DllStrgRecordMan
{
    public class ControlSession : RecordSession
    {
        /// <summary>
        /// Tick stamp of the last sign of life; it starts at construction and is refreshed on
        /// connect and on each received packet.
        /// </summary>
        uint m_tHeartbeat = GetTickCount();

        public ControlSession(BaseMan baseMan) : base(baseMan)
        {
        }

        ~ControlSession()
        {
        }

        public override void OnConnected(int nErrCode, object state)
        {
            if (CheckConnect(nErrCode, state) == true)
            {
                nSendSockBufferSize = (int)DEF_NETWORK.DEF_SEND_BUFFER_SIZE;
                nRecvSockBufferSize = (int)DEF_NETWORK.DEF_RECV_BUFFER_SIZE;
                m_tHeartbeat = GetTickCount();

                ((StrgRecordMan)RecordMan).bExistCleanUp.WaitOne(10000);

                NVRUtil.OutputDebugString(ILevel.LV_INFO, this, "--------------------- ControlSession Connected.");

                // ready
                RequestObj ctrlObj = new RequestObj();
                ctrlObj.m_nCommand = REQ_TYPE.REQ_RCV_CONTROL;

                byte[] sendData = ObjectConvert.GetSendData(ctrlObj);
                Send(sendData);
            }
        }

        public override void OnReceived(RecvPacket packet)
        {
            if (RecordMan != null)
            {
                // The stamp is refreshed only when a manager exists to take the packet.
                m_tHeartbeat = GetTickCount();
                ((StrgRecordMan)RecordMan).OnReceive_ControlObject(packet);
            }
        }

        public override void OnBlockSendBuffer()
        {
        }

        public bool Send(byte[] buffer)
        {
            // A base Send result of -1 maps to false; any other value, including 0, maps to true.
            if (Send(new SendPacket(Client, buffer)) != -1)
                return true;
            return false;
        }

        public override void OnSent(SendPacket packet)
        {
        }

        public bool IsExpiredHeartBeat()
        {
            uint cur = GetTickCount();
            uint diff = CommonUtil.Win32API.GetTickDiff(m_tHeartbeat, cur);

            if (IsConnected && diff > DEF_NETWORK.HEARTBEAT_TIME * 10)
            {
                NVRUtil.OutputDebugString(ILevel.LV_ERROR, this, String.Format("[ERROR] RecordServiceHeartBeat is EXPIRED. Gap[{0}] HeartBeat[{1}] Cur[{2}]", diff, m_tHeartbeat, cur));
                return true;
            }

            return false;
        }
    }
}
