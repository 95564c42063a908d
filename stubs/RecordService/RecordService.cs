// Plain stand-in for the recording service that the manager links to: it takes one control
// connection and the media connections on loopback, logs a manager in, answers its requests and
// prints what it receives. It records nothing. Usable as a program and in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CommonLib;
using CommonLib.Control;
using CommonLib.Units;
using NetServerLib;
using MEDIA_SESSION_TYPE = NetServerLib.ObjectConvert.MEDIA_SESSION_TYPE;

namespace RecordServiceStub
{
    public class RecordService
    {
        const string USAGE = "usage: start UID | stop UID | event EVENT_TYPE UID | play UID | backup UID | mute | drop | quit";

        readonly string m_strPassword;
        readonly TextWriter m_Out;
        readonly TcpListener m_ControlListener;
        readonly TcpListener m_MediaListener;
        readonly List<Peer> m_lstMedia = new List<Peer>();
        Peer m_Control = null;
        volatile bool m_bMute = false;
        int m_nSeqID = 0;

        public int ControlPort { get { return ((IPEndPoint)m_ControlListener.LocalEndpoint).Port; } }
        public int MediaPort { get { return ((IPEndPoint)m_MediaListener.LocalEndpoint).Port; } }

        public RecordService(int controlPort, int mediaPort, string password, TextWriter output)
        {
            m_strPassword = password ?? "";
            m_Out = TextWriter.Synchronized(output);
            m_ControlListener = new TcpListener(IPAddress.Loopback, controlPort);
            m_MediaListener = new TcpListener(IPAddress.Loopback, mediaPort);
        }

        public void Start()
        {
            m_ControlListener.Start();
            m_MediaListener.Start();
            Listen(m_ControlListener, true);
            Listen(m_MediaListener, false);
        }

        public void Stop()
        {
            m_ControlListener.Stop();
            m_MediaListener.Stop();
            lock (m_lstMedia)
            {
                if (m_Control != null)
                    m_Control.DisConnect();
                m_lstMedia.ForEach(peer => peer.DisConnect());
            }
        }

        /// <summary>Carries out one typed command; false for quit.</summary>
        public bool Execute(string line)
        {
            string[] arg = (line ?? "quit").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            uint uid = 0;
            EVENT_TYPE evt = EVENT_TYPE.NONE;
            string cmd = arg.Length > 0 ? arg[0] : "";
            bool ok = arg.Length == 2 && uint.TryParse(arg[1], out uid);

            if (cmd == "quit" && arg.Length == 1)
                return false;
            if (cmd == "mute" && arg.Length == 1)
                Print("mute " + (m_bMute = !m_bMute));
            else if (cmd == "drop" && arg.Length == 1)
            {
                lock (m_lstMedia)
                {
                    m_lstMedia.ForEach(peer => peer.DisConnect());
                    m_lstMedia.Clear();
                }
                Print("dropped the media connections");
            }
            else if ((cmd == "start" || cmd == "stop") && ok)
            {
                RequestObj req = new RequestObj();
                req.m_nCommand = cmd == "start" ? REQ_TYPE.VIDEO_START : REQ_TYPE.VIDEO_STOP;
                req.m_nSeqID = (uint)Interlocked.Increment(ref m_nSeqID);
                req.PushRequestor(MAN_TYPE.RECORD_SERVICE, req.m_nSeqID);
                req.m_lstData.Add(new MediaReq { m_nUID = uid, m_nVideoUID = uid });
                SendControl(req);
            }
            else if (cmd == "event" && arg.Length == 3 && Enum.TryParse(arg[1], true, out evt) && uint.TryParse(arg[2], out uid))
                SendControl(new EventObj { m_nCommand = evt, m_nUID = uid });
            else if ((cmd == "play" || cmd == "backup") && ok)
            {
                bool play = cmd == "play";
                SendMedia(play ? MEDIA_SESSION_TYPE.playback : MEDIA_SESSION_TYPE.backup, new MediaObj
                {
                    m_nStreamType = play ? STREAM_TYPE.PLAYBACK_VIDEO : STREAM_TYPE.BACKUP_VIDEO,
                    m_nUID = uid,
                    m_Data = new byte[64]
                });
            }
            else
                Print(USAGE);
            return true;
        }

        void Listen(TcpListener listener, bool control)
        {
            new Thread(() =>
            {
                while (true)
                {
                    Socket sock;
                    try
                    {
                        sock = listener.AcceptSocket();
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    Peer peer = new Peer(this, control);
                    lock (m_lstMedia)
                    {
                        if (control)
                            m_Control = peer;
                        else
                            m_lstMedia.Add(peer);
                    }
                    peer.Attach(sock);
                    Print((control ? "control" : "media") + " connection from " + sock.RemoteEndPoint);
                    if (!control)
                        peer.Send(new ReqMediaType());
                }
            }) { IsBackground = true }.Start();
        }

        void OnControl(BaseObj obj)
        {
            RequestObj req = obj as RequestObj;
            EventObj evt = obj as EventObj;

            if (evt != null)
                Print(String.Format("event {0} uid {1} param {2}", evt.m_nCommand, evt.m_nUID, evt.m_nParam));
            else if (req != null && req.m_nCommand == REQ_TYPE.REQ_RCV_CONTROL)
            {
                Print("control requested: sending the login");
                RequestObj login = new RequestObj();
                login.m_nCommand = REQ_TYPE.RECORD_SERCVICE_SERVER_LOGIN;
                login.m_nSeqID = (uint)Interlocked.Increment(ref m_nSeqID);
                login.PushRequestor(MAN_TYPE.RECORD_SERVICE, login.m_nSeqID);
                login.m_lstData.Add(new User { m_strPassword = m_strPassword });
                SendControl(login);
            }
            else if (req != null && req.PeekLastManType() == MAN_TYPE.RECORD_SERVICE)
            {
                MAN_TYPE man = MAN_TYPE.NA;
                uint seq = 0;
                req.PopRequestor(ref man, ref seq);
                Print(String.Format("answer {0} result {1} seq {2}", req.m_nCommand, req.m_nResCode, seq));
                foreach (BaseObj data in req.m_lstData)
                {
                    Unit unit = data as Unit;
                    if (req.m_nCommand == REQ_TYPE.SEND_POLLING_INFO && unit != null)
                        Print(String.Format("  unit {0} {1} {2}", unit.m_nUID, unit.m_nType, unit.GetType().Name));
                }
            }
            else if (req != null)
            {
                Print(String.Format("request {0} {1} seq {2}", req.m_nCommand, req.m_nSubCommand, req.m_nSeqID));
                req.m_nResCode = RES_CODE.NOERR;
                SendControl(req);
            }
        }

        void SendControl(BaseObj obj)
        {
            Peer peer = m_Control;
            if (m_bMute)
                Print("muted: nothing sent");
            else if (peer == null || !peer.IsConnected)
                Print("no control connection");
            else
                peer.Send(obj);
        }

        void SendMedia(MEDIA_SESSION_TYPE type, MediaObj media)
        {
            Peer peer;
            lock (m_lstMedia)
                peer = m_lstMedia.Find(p => p.Type == type && p.IsConnected);
            if (peer == null)
                Print("no " + type + " connection");
            else
                peer.Send(media);
        }

        void Print(string line)
        {
            m_Out.WriteLine(line);
        }

        class Peer : BaseSession
        {
            readonly RecordService m_Service;
            readonly bool m_bControl;

            public MEDIA_SESSION_TYPE Type = MEDIA_SESSION_TYPE.NONE;

            public Peer(RecordService service, bool control)
            {
                m_Service = service;
                m_bControl = control;
            }

            public void Send(BaseObj obj)
            {
                Send(new SendPacket(Client, ObjectConvert.GetSendData(obj)));
            }

            protected override bool IsDoneRecvPacket(RecvPacket packet)
            {
                return ObjectConvert.CheckRecvPacket(packet);
            }

            public override void OnReceived(RecvPacket packet)
            {
                BaseObj obj = ObjectConvert.GetRecvData(packet);
                ReqMediaType reqType = obj as ReqMediaType;
                MediaObj media = obj as MediaObj;

                if (m_bControl)
                    m_Service.OnControl(obj);
                else if (reqType != null)
                    m_Service.Print("media session " + (Type = reqType.MediaSessType));
                else if (media != null)
                    m_Service.Print(String.Format("media {0} {1} uid {2} {3} bytes", Type, media.m_nStreamType, media.m_nUID, media.m_Data.Length));
            }

            public override void OnDisConnected()
            {
                m_Service.Print((m_bControl ? "control" : Type + " media") + " connection closed");
            }
        }

        public static int Main(string[] args)
        {
            int controlPort = 0, mediaPort = 0;
            if (args.Length < 2 || args.Length > 3 || !int.TryParse(args[0], out controlPort) || !int.TryParse(args[1], out mediaPort))
            {
                Console.WriteLine("usage: RecordService CONTROLPORT MEDIAPORT [PASSWORD]");
                return 1;
            }

            RecordService service = new RecordService(controlPort, mediaPort, args.Length > 2 ? args[2] : "", Console.Out);
            service.Start();
            Console.WriteLine("listening on 127.0.0.1: control port {0}, media port {1}", service.ControlPort, service.MediaPort);
            while (service.Execute(Console.ReadLine()))
            {
            }
            service.Stop();
            return 0;
        }
    }
}
