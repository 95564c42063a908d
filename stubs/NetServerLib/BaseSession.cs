// Stand-in for the outside NetServerLib library: an asynchronous TCP client session. Connect
// returns at once and reports through OnConnected; whole frames reach OnReceived one at a time.
using System;
using System.Net.Sockets;
using System.Threading;

namespace NetServerLib
{
    public abstract class BaseSession
    {
        readonly object m_Lock = new object();
        readonly object m_SendLock = new object();
        Socket m_Socket = null;
        int m_nSendBufferSize = 8192;
        int m_nRecvBufferSize = 8192;

        public Socket Client { get { return m_Socket; } }

        public bool IsConnected
        {
            get
            {
                Socket sock = m_Socket;
                return sock != null && sock.Connected;
            }
        }

        public int nSendSockBufferSize
        {
            get { return m_nSendBufferSize; }
            set { m_nSendBufferSize = value; Apply(s => s.SendBufferSize = value); }
        }

        public int nRecvSockBufferSize
        {
            get { return m_nRecvBufferSize; }
            set { m_nRecvBufferSize = value; Apply(s => s.ReceiveBufferSize = value); }
        }

        public static uint GetTickCount()
        {
            return unchecked((uint)Environment.TickCount);
        }

        public virtual void OnConnected(int nErrCode, object state) { }
        public virtual void OnReceived(RecvPacket packet) { }
        public virtual void OnSent(SendPacket packet) { }
        public virtual void OnBlockSendBuffer() { }
        public virtual void OnDisConnected() { }
        protected virtual bool IsDoneRecvPacket(RecvPacket packet) { return true; }

        /// <summary>
        /// Starts a connect and returns 0 at once; OnConnected follows from another thread with 0 or
        /// the socket error. A socket this session held before is closed without OnDisConnected.
        /// </summary>
        public int Connect(string ip, int port, object state)
        {
            Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Close(Exchange(sock));

            new Thread(() =>
            {
                int nErrCode = 0;
                try
                {
                    sock.Connect(ip, port);
                }
                catch (SocketException e)
                {
                    nErrCode = e.SocketErrorCode == SocketError.Success ? -1 : (int)e.SocketErrorCode;
                }
                catch (Exception)
                {
                    nErrCode = -1;
                }

                // A connect that a later Connect or DisConnect replaced reports nothing.
                if (sock != m_Socket)
                    return;
                OnConnected(nErrCode, state);

                if (nErrCode == 0 && sock == m_Socket && sock.Connected)
                    ReceiveLoop(sock);
            }) { IsBackground = true, Name = GetType().Name }.Start();

            return 0;
        }

        /// <summary>Takes over a socket that a listener accepted and starts receiving on it.</summary>
        public void Attach(Socket sock)
        {
            Close(Exchange(sock));
            new Thread(() => ReceiveLoop(sock)) { IsBackground = true, Name = GetType().Name }.Start();
        }

        /// <summary>Closes the link locally; OnDisConnected is not called.</summary>
        public void DisConnect()
        {
            Close(Exchange(null));
        }

        /// <summary>Sends the whole buffer as one frame; the bytes sent, or -1.</summary>
        public int Send(SendPacket packet)
        {
            if (packet.Socket == null || packet.Buffer == null)
                return -1;
            lock (m_SendLock)
            {
                try
                {
                    int sent = 0;
                    while (sent < packet.Buffer.Length)
                        sent += packet.Socket.Send(packet.Buffer, sent, packet.Buffer.Length - sent, SocketFlags.None);
                    OnSent(packet);
                    return sent;
                }
                catch (Exception)
                {
                    return -1;
                }
            }
        }

        void ReceiveLoop(Socket sock)
        {
            byte[] data = new byte[64 * 1024];
            int count = 0;

            while (true)
            {
                if (count == data.Length)
                    Array.Resize(ref data, data.Length * 2);

                int n;
                try
                {
                    n = sock.Receive(data, count, data.Length - count, SocketFlags.None);
                }
                catch (Exception)
                {
                    n = 0;
                }
                if (n <= 0)
                    break;
                count += n;

                // Hand on every whole frame read so far, then keep the partial rest at the front.
                int start = 0, len;
                while ((len = ObjectConvert.GetFrameLength(data, start, count - start)) >= 0 && len <= count - start)
                {
                    byte[] frame = new byte[len];
                    Buffer.BlockCopy(data, start, frame, 0, len);
                    start += len;

                    RecvPacket packet = new RecvPacket(frame);
                    if (IsDoneRecvPacket(packet))
                    {
                        try
                        {
                            OnReceived(packet);
                        }
                        catch (Exception e)
                        {
                            Console.Error.WriteLine("[BaseSession] OnReceived: " + e);
                        }
                    }
                }
                Buffer.BlockCopy(data, start, data, 0, count - start);
                count -= start;
            }

            // Only a link that was not closed or replaced here counts as dropped by the peer.
            lock (m_Lock)
            {
                if (sock != m_Socket)
                    return;
                m_Socket = null;
            }
            sock.Close();
            OnDisConnected();
        }

        Socket Exchange(Socket sock)
        {
            lock (m_Lock)
            {
                Socket old = m_Socket;
                m_Socket = sock;
                return old;
            }
        }

        static void Close(Socket sock)
        {
            if (sock == null)
                return;
            try
            {
                sock.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }
            sock.Close();
        }

        void Apply(Action<Socket> set)
        {
            Socket sock = m_Socket;
            if (sock != null)
                set(sock);
        }
    }
}
