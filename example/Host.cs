// The host application's part: it wires itself to the manager as the application, starts the
// service and turns typed commands into the manager's calls. It prints all that reaches it.
using System;
using System.IO;
using System.Threading;
using CommonLib;
using CommonLib.Control;
using CommonLib.IManager;
using CommonLib.Units;
using DllStrgRecordMan;

namespace Example
{
    /// <summary>
    /// Works both sides of the link to the manager. The constructor hands this object in as the
    /// application's input, so the manager calls back into Request, OnResponse, OnEvent and OnMedia
    /// here, while typed commands go out through ManInput.
    /// </summary>
    public class Host : IManInput
    {
        /// <summary>
        /// Printed once at start by Main, and again for any line that matches no command or has the
        /// wrong arguments.
        /// </summary>
        const string USAGE = "usage: connect IP CONTROLPORT MEDIAPORT | add|update|delete UID UNIT_TYPE | request REQ_TYPE [SUB_REQ_TYPE] [UID] | media UID STREAM_TYPE | event EVENT_TYPE [UID] | pause | continue | status | stop | quit";

        /// <summary>
        /// The constructor wraps it with TextWriter.Synchronized, so lines from the manager's
        /// callbacks and from Execute come out whole even when written from different threads.
        /// </summary>
        readonly TextWriter m_Out;
        /// <summary>
        /// The last sequence number used by the private Request. It changes only through
        /// Interlocked, so the first request carries 1.
        /// </summary>
        int m_nSeqID = 0;

        public StrgRecordMan Man { get; private set; }

        /// <summary>The manager's own input for the application.</summary>
        public IManInput ManInput { get; private set; }

        /// <summary>
        /// Always APPLICATION: the same type under which the constructor fetches ManInput, and the
        /// one the private Request pushes as requestor.
        /// </summary>
        public MAN_TYPE ManType { get { return MAN_TYPE.APPLICATION; } }

        public Host(TextWriter output)
        {
            m_Out = TextWriter.Synchronized(output);
            // The host registers itself and fetches the application input before StartService, so
            // both are in place by the time the service runs and Execute is first called.
            Man = StrgRecordMan.GetInstance();
            Man.AcceptInput(this);
            ManInput = Man.GetManInput(MAN_TYPE.APPLICATION);
            Man.StartService();
        }

        /// <summary>Carries out one typed command; false for quit.</summary>
        public bool Execute(string line)
        {
            // A null line, as Console.ReadLine gives at end of input, counts as quit. Runs of
            // spaces split to nothing, so "  add 5 device " gives three arguments.
            string[] arg = (line ?? "quit").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // A blank line leaves cmd empty, which matches no branch and prints the usage.
            string cmd = arg.Length > 0 ? arg[0] : "";
            uint uid = 0;
            int controlPort, mediaPort;
            REQ_TYPE req;
            // Stays NONE unless the request command names a sub type, and that NONE is what every
            // other request sends.
            SUB_REQ_TYPE sub = SUB_REQ_TYPE.NONE;
            UNIT_TYPE unitType;
            STREAM_TYPE stream;
            EVENT_TYPE evt;

            // Quit takes no arguments; "quit now" falls through to the usage.
            if (cmd == "quit" && arg.Length == 1)
                return false;
            if (cmd == "connect" && arg.Length == 4 && int.TryParse(arg[2], out controlPort) && int.TryParse(arg[3], out mediaPort))
            {
                NetworkInfo info = new NetworkInfo { m_nRecordControlPort = controlPort, m_nRecordMediaPort = mediaPort };
                info.m_lstNicInfo.Add(new NicInfo { m_strIPAddress = arg[1] });
                Request(REQ_TYPE.RECORD_SERVICE_CONNECT, sub, info);
            }
            else if ((cmd == "add" || cmd == "update" || cmd == "delete") && arg.Length == 3 && uint.TryParse(arg[1], out uid) && Enum.TryParse(arg[2], true, out unitType))
            {
                // Enum names match without regard to case, so "add 7 sgroup" works. An SGROUP
                // becomes a Holiday and any other type a plain Unit, and the type is set either
                // way.
                Unit unit = unitType == UNIT_TYPE.SGROUP ? new Holiday() : new Unit();
                unit.m_nUID = uid;
                unit.m_nType = unitType;
                // Maps the verb to its request: add gives ADD_UNIT, update gives UPDATE_UNIT, and
                // the remaining case, which only delete reaches, gives DELETE_UNIT.
                Request(cmd == "add" ? REQ_TYPE.ADD_UNIT : cmd == "update" ? REQ_TYPE.UPDATE_UNIT : REQ_TYPE.DELETE_UNIT, sub, unit);
            }
            else if (cmd == "request" && arg.Length >= 2 && arg.Length <= 4 && Enum.TryParse(arg[1], true, out req)
                && (arg.Length < 3 || Enum.TryParse(arg[2], true, out sub)) && (arg.Length < 4 || uint.TryParse(arg[3], out uid)))
                Request(req, sub, arg.Length == 4 ? new MediaReq { m_nUID = uid, m_nVideoUID = uid } : null);
            else if (cmd == "media" && arg.Length == 3 && uint.TryParse(arg[1], out uid) && Enum.TryParse(arg[2], true, out stream))
                ManInput.OnMedia(new MediaObj { m_nStreamType = stream, m_nUID = uid, m_Data = new byte[64] });
            else if (cmd == "event" && (arg.Length == 2 || arg.Length == 3 && uint.TryParse(arg[2], out uid)) && Enum.TryParse(arg[1], true, out evt))
                ManInput.OnEvent(new EventObj { m_nCommand = evt, m_nUID = uid });
            else if (cmd == "pause" && arg.Length == 1)
                Man.PauseService();
            else if (cmd == "continue" && arg.Length == 1)
                Man.ContinueService();
            else if (cmd == "status" && arg.Length == 1)
                m_Out.WriteLine("status " + Man.Status);
            else if (cmd == "stop" && arg.Length == 1)
                Man.StopService();
            else
                m_Out.WriteLine(USAGE);
            // Every command but quit returns true, including one that only printed the usage, so
            // Main keeps reading.
            return true;
        }

        /// <summary>
        /// Builds and sends one of this host's own requests, with a fresh sequence number, the
        /// application pushed as requestor under that same number, and at most one data object.
        /// </summary>
        void Request(REQ_TYPE command, SUB_REQ_TYPE sub, BaseObj data)
        {
            RequestObj reqObj = new RequestObj();
            reqObj.m_nCommand = command;
            reqObj.m_nSubCommand = sub;
            // Interlocked keeps the numbers unique if Execute is called from several threads at
            // once; the int result is cast to uint.
            reqObj.m_nSeqID = (uint)Interlocked.Increment(ref m_nSeqID);
            reqObj.PushRequestor(MAN_TYPE.APPLICATION, reqObj.m_nSeqID);
            // A request without data, such as "request heartbeat", goes out with an empty list.
            if (data != null)
                reqObj.m_lstData.Add(data);
            // Sent through the manager's application input rather than straight to Man.
            ManInput.Request(reqObj);
        }

        /// <summary>A request from the manager: printed and answered NOERR through the manager's input.</summary>
        public int Request(RequestObj ReqObj)
        {
            m_Out.WriteLine("request " + Describe(ReqObj));
            MAN_TYPE man = MAN_TYPE.NA;
            uint seq = 0;
            // Neither the popped values nor PopRequestor's return value is read here.
            ReqObj.PopRequestor(ref man, ref seq);
            // Every request is answered NOERR, whatever its command, and the result of the
            // manager's OnResponse becomes this method's result.
            ReqObj.m_nResCode = RES_CODE.NOERR;
            return ManInput.OnResponse(ReqObj);
        }

        public int OnResponse(RequestObj ReqObj)
        {
            // Only prints, and returns 0 for every response.
            m_Out.WriteLine(String.Format("response {0} result {1}", Describe(ReqObj), ReqObj.m_nResCode));
            return 0;
        }

        public int OnEvent(EventObj EvtObj)
        {
            m_Out.WriteLine(String.Format("event {0} uid {1} param {2}", EvtObj.m_nCommand, EvtObj.m_nUID, EvtObj.m_nParam));
            return 0;
        }

        public int OnMedia(MediaObj MediaObject)
        {
            // Prints the payload's length, not its bytes.
            m_Out.WriteLine(String.Format("media {0} uid {1} {2} bytes", MediaObject.m_nStreamType, MediaObject.m_nUID, MediaObject.m_Data.Length));
            return 0;
        }

        /// <summary>
        /// The uid is added only when the first data object is a MediaReq, as the request command
        /// with a UID builds. For example, "request video_start none 5" sent as the third request
        /// describes as "VIDEO_START NONE seq 3 uid 5". Connect and unit requests show no uid.
        /// </summary>
        static string Describe(RequestObj ReqObj)
        {
            MediaReq media = ReqObj.m_lstData.Count > 0 ? ReqObj.m_lstData[0] as MediaReq : null;
            return String.Format("{0} {1} seq {2}{3}", ReqObj.m_nCommand, ReqObj.m_nSubCommand, ReqObj.m_nSeqID, media == null ? "" : " uid " + media.m_nUID);
        }

        public static void Main()
        {
            // Constructing the host already starts the manager's service, before the usage is
            // shown.
            Host host = new Host(Console.Out);
            Console.WriteLine("manager started; " + USAGE);
            // Runs until Execute returns false, which happens on quit or at end of input.
            while (host.Execute(Console.ReadLine()))
            {
            }
            // The manager's worker threads run until the process ends.
            Environment.Exit(0);
        }
    }
}
