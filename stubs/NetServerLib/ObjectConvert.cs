// Stand-in for the outside NetServerLib library: the packet types and the framing of objects on
// the wire (a four-byte length, then the object serialized with BinaryFormatter).
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using CommonLib;

namespace NetServerLib
{
    public class RecvPacket
    {
        public byte[] Buffer { get; private set; }

        public RecvPacket(byte[] buffer)
        {
            Buffer = buffer;
        }
    }

    public class SendPacket
    {
        public Socket Socket { get; private set; }
        public byte[] Buffer { get; private set; }

        public SendPacket(Socket socket, byte[] buffer)
        {
            Socket = socket;
            Buffer = buffer;
        }
    }

    [Serializable]
    public class ReqMediaType : BaseObj
    {
        ObjectConvert.MEDIA_SESSION_TYPE m_SessType = ObjectConvert.MEDIA_SESSION_TYPE.NONE;

        public ObjectConvert.MEDIA_SESSION_TYPE MediaSessType { get { return m_SessType; } set { m_SessType = value; } }
    }

    public class MediaTypeException : Exception
    {
        public MediaTypeException(string message) : base(message)
        {
        }
    }

    public static class ObjectConvert
    {
        public enum MEDIA_SESSION_TYPE { NONE, playback, backup, REPLAY_HEADER }

        const int HEADER_SIZE = 4;

        public static byte[] GetSendData(BaseObj obj)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                stream.Write(new byte[HEADER_SIZE], 0, HEADER_SIZE);
                new BinaryFormatter().Serialize(stream, obj);
                byte[] data = stream.ToArray();
                BitConverter.GetBytes(data.Length - HEADER_SIZE).CopyTo(data, 0);
                return data;
            }
        }

        /// <summary>Length of the frame that starts at offset, header included; -1 while the header is incomplete.</summary>
        public static int GetFrameLength(byte[] buffer, int offset, int count)
        {
            if (count < HEADER_SIZE)
                return -1;
            return HEADER_SIZE + BitConverter.ToInt32(buffer, offset);
        }

        public static bool CheckRecvPacket(RecvPacket packet)
        {
            return packet.Buffer != null && GetFrameLength(packet.Buffer, 0, packet.Buffer.Length) == packet.Buffer.Length;
        }

        public static BaseObj GetRecvData(RecvPacket packet)
        {
            if (!CheckRecvPacket(packet))
                return null;
            try
            {
                using (MemoryStream stream = new MemoryStream(packet.Buffer, HEADER_SIZE, packet.Buffer.Length - HEADER_SIZE))
                    return new BinaryFormatter().Deserialize(stream) as BaseObj;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
