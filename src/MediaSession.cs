/*
 * Runs one media connection of a kind chosen at construction, which may not be NONE. On connect it
 * only sets the socket buffer sizes. It identifies itself when the peer sends a ReqMediaType, by
 * writing its session type into that object and sending it back. Every other decoded object is
 * handed to StrgRecordMan.OnReceive_MediaObject.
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
    public class MediaSession : RecordSession
    {
        ObjectConvert.MEDIA_SESSION_TYPE m_SessType;

        public ObjectConvert.MEDIA_SESSION_TYPE MediaSessType { get { return m_SessType; } set { m_SessType = value; } }

        public MediaSession(BaseMan baseMan, ObjectConvert.MEDIA_SESSION_TYPE type) : base(baseMan)
        {
            // NONE is rejected with MediaTypeException, so a new session never starts with NONE;
            // the property setter does not repeat this check.
            if (type == ObjectConvert.MEDIA_SESSION_TYPE.NONE)
                throw new MediaTypeException("MediaSessType is None. Please set another value.");

            m_SessType = type;
        }

        ~MediaSession()
        {
        }

        public override void OnConnected(int nErrCode, object state)
        {
            if (CheckConnect(nErrCode, state) == true)
            {
                nSendSockBufferSize = (int)DEF_NETWORK.DEF_SEND_BUFFER_SIZE;
                nRecvSockBufferSize = (int)DEF_NETWORK.DEF_RECV_BUFFER_SIZE;

                NVRUtil.OutputDebugString(ILevel.LV_INFO, this, "--------------------- MediaSession Connected.");
            }
        }

        public override void OnReceived(RecvPacket packet)
        {
            BaseObj obj = ObjectConvert.GetRecvData(packet);

            // Packets that do not decode to an object are dropped.
            if (obj != null)
            {
                if (obj.GetType() == typeof(ReqMediaType))
                {
                    NVRUtil.OutputDebugString(ILevel.LV_INFO, this, String.Format("---------------- Send MediaSession Type : [{0}]", m_SessType));

                    ReqMediaType mediaReq = obj as ReqMediaType;

                    if (mediaReq != null)
                    {
                        mediaReq.MediaSessType = m_SessType;

                        byte[] sendData = ObjectConvert.GetSendData(mediaReq);
                        Send(sendData);
                    }
                    // The type handshake is answered here and does not reach the record manager.
                    return;
                }

                if (RecordMan != null)
                {
                    ((StrgRecordMan)RecordMan).OnReceive_MediaObject(obj);
                }
            }
        }

        public override void OnBlockSendBuffer()
        {
        }

        public int Send(byte[] buffer)
        {
            // Every session type goes through the same base Send, and its return value is passed
            // on unchanged.
            if (MediaSessType == ObjectConvert.MEDIA_SESSION_TYPE.REPLAY_HEADER)
                return Send(new SendPacket(Client, buffer));
            else
                return Send(new SendPacket(Client, buffer));
        }

        public override void OnSent(SendPacket packet)
        {
        }
    }
}
