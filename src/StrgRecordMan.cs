/*
 * Relays requests, events and media between the application-side manager and an external recording
 * service, as a singleton, over one control session and two media sessions (playback and backup).
 * Outgoing media from OnMedia goes into double-buffered queue pairs, one pair per stream kind;
 * each sender thread flips the fill index under a lock and drains the other queue. Outgoing
 * control objects pass through one bounded queue and a polling sender thread. Received control
 * packets are handled inline for the service login; all others are queued for a thread that splits
 * them into events, recorder-initiated requests and responses, while received playback media is
 * double-buffered and handed to the application sink. Each sent request is timestamped so a
 * watcher thread can answer it with a timeout code, and RECORD_SERVICE_CONNECT arms the heartbeat
 * send and check timers; StartService must run before anything is drained, and StopService aborts
 * those threads and clears every queue.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using CommonUtil;
using CommonLib;
using CommonLib.Control;
using CommonLib.Units;
using CommonLib.IManager;
using System.Diagnostics;
using System.Net.Sockets;
using NetServerLib;
using MEDIA_SESSION_TYPE = NetServerLib.ObjectConvert.MEDIA_SESSION_TYPE;

namespace DllStrgRecordMan
{
    public sealed class StrgRecordMan : BaseMan
    {
        /// <summary>
        /// Win32 export that returns the milliseconds elapsed since system start as a 32-bit
        /// unsigned value, which wraps about every 49.7 days.
        /// </summary>
        [DllImport("kernel32")]
        public static extern uint GetTickCount();

        /// <summary>
        /// Period of the heartbeat check timer in seconds; multiplied by MILLISECOND when the timer
        /// is armed, giving 30 * 1000 = 30000 ms between checks.
        /// </summary>
        private const int     HEARTBEAT_CHECK_DURATION    = 30;
        /// <summary>
        /// Period of the heartbeat send timer in seconds (5 * 1000 = 5000 ms), so about six
        /// heartbeats go out per check period.
        /// </summary>
        private const int     HEARTBEAT_SEND_DURATION     = 5;

        private const ushort  MAX_EXCEPTION_COUNT         = 300;
        /// <summary>
        /// Cap on each half of every double-buffered media queue. Enqueues that find 8000 items
        /// already waiting are dropped and counted as failures, and the drain loops treat 7999
        /// (MAX_MEDIAQUEUE_SIZE - 1) waiting items as the point at which the backlog is thinned.
        /// </summary>
        private const ushort  MAX_MEDIAQUEUE_SIZE         = 8000;
        /// <summary>
        /// Cap on pending outgoing control objects: EnqueueSendControlObj refuses the 641st while
        /// 640 are waiting.
        /// </summary>
        private const ushort  MAX_CONTROLQUEUE_SIZE       = 640;

        /// <summary>
        /// Seconds-to-milliseconds factor for the Timer.Change periods.
        /// </summary>
        private const ushort  MILLISECOND                 = 1000;

        private const int     SEND_MEDIA_TIMEOUT          = 30000;
        private const int     SEND_CONTROL_TIMEOUT        = 30000;
        private const int     SEND_CONNECTION_TIMEOUT     = 30000;

        /// <summary>
        /// Set once by the static constructor; it stays null if the private constructor throws,
        /// because that catch only logs.
        /// </summary>
        private static readonly StrgRecordMan m_StrgRecordMan = null;

        /// <summary>
        /// Sink created by AcceptInput for the APPLICATION input; a new one replaces it on every
        /// accepted call.
        /// </summary>
        private IManInputSink m_StrgRecordManInputSink  = null;  // Input Object        
        /// <summary>
        /// Input endpoint created in the constructor and registered in m_lstInput so other managers
        /// can reach this one.
        /// </summary>
        private IManInput     m_StrgRecordManInput      = null;

        /// <summary>
        /// Owns the control session and the playback and backup media sessions; the connection
        /// properties, the send methods and ConnectToRecord all look sessions up here.
        /// </summary>
        private SessionCenter m_SessCenter              = null;   // Session Center

        
        /// <summary>
        /// Requests, responses and events waiting to go to the recorder. Every access locks on the
        /// queue object itself, and OnSendControlObjectProc drains it.
        /// </summary>
        private Queue<BaseObj> m_QueSendControlObj      = null;   // Send Queue
        /// <summary>
        /// Decoded control objects from the recorder, filled by OnReceive_ControlObject and drained
        /// by OnRecvControlObjectProc, both locking on the queue object.
        /// </summary>
        private Queue<BaseObj> m_QueRecvControlObj      = null;   // Recv Queue
        private Thread        m_SendControlObjThread    = null;   // Thread
        private Thread        m_RecvControlObjThread    = null;   // Thread

        /// <summary>
        /// Statistics counters, logged and reset to zero by every heartbeat check, so each log line
        /// covers one check period.
        /// </summary>
        private uint          m_SendCount_Control       = 0;      // check Monitoring
        private uint          m_SendFailCount_Control   = 0;      //
        private uint          m_RecvCount_Control       = 0;


        /// <summary>
        /// Two queues used as a double buffer. Producers append to index m_nQueSendIndex_Rec under
        /// m_LockSend_Rec, and the sender thread flips the index and drains the other queue, so
        /// producer and consumer never use the same queue between flips.
        /// </summary>
        private Queue<MediaObj>[]   m_QueSendMediaObj_Rec      = null;   // Send Queue
        private Queue<MediaObj>[]   m_QueSendMediaObj_Backup   = null;   // Send Queue

        private Thread              m_SendMediaObjThread_Rec   = null;   // Thread
        private Thread              m_SendMediaObjThread_Backup = null;   // Thread

        /// <summary>
        /// Index of the queue producers currently fill; it only changes by 1 - x, so it stays 0 or
        /// 1.
        /// </summary>
        private uint     m_nQueSendIndex_Rec          = 0;      // Send Index
        private uint     m_nQueSendIndex_Backup       = 0;

        private uint     m_SendCount_Rec              = 0;      // check Monitoring
        private uint     m_SendCount_Backup           = 0;      //
        private uint     m_SendFailCount_Rec          = 0;      //
        private uint     m_SendFailCount_Backup       = 0;      //
        /// <summary>
        /// Set on each enqueue to wake the sender; an AutoResetEvent folds several Set calls into
        /// one wake, and the sender then drains everything queued before its flip.
        /// </summary>
        private AutoResetEvent m_SendMediaEvent_Rec   = new AutoResetEvent(false);
        private AutoResetEvent m_SendMediaEvent_Backup = new AutoResetEvent(false);

        /// <summary>
        /// A boxed int used only as a monitor. Each field initializer boxes separately, so the two
        /// send locks and the receive lock are distinct objects.
        /// </summary>
        private Object   m_LockSend_Rec               = 1; // Send Lock
        private Object   m_LockSend_Backup            = 1; // Send Lock


        /// <summary>
        /// Double buffer for playback media from the recorder: the network receive path fills the
        /// queue at m_nQueRecvIndex_Playback, and OnRecvMediaObjectProc_Playback drains the other
        /// one toward the application.
        /// </summary>
        private Queue<MediaObj>[] m_QueRecvMediaObj_Playback      = null;   // Recv Queue
        private Thread  m_RecvMediaObjThread_Playback   = null;             // Thread  
        private uint    m_nQueRecvIndex_Playback        = 0;      // Receive Index

        private uint    m_RecvCount_Playback      = 0;      // check Monitoring
        private uint    m_RecvFailCount_Playback  = 0;
        private AutoResetEvent m_RecvMediaEvent_Playback = new AutoResetEvent(false);
        private Object  m_LockRecv_Playback                 = 1;      // Receive Lock

        /// <summary>
        /// The heartbeat check compares these two flags. A media-session disconnect sets
        /// m_bRecConnect to false, which makes them differ and triggers a restart of the streams
        /// saved in m_ReMediaCenter.
        /// </summary>
        private bool m_bStatusMediaSession     = true;
        private bool m_bRecConnect             = true;

        /// <summary>
        /// Starts signalled; RecordServiceStop resets it while it clears queues, pending requests
        /// and recordings, and sets it again afterwards.
        /// </summary>
        public ManualResetEvent bExistCleanUp = new ManualResetEvent(true);

        /// <summary>
        /// Requests sent to the recorder, each with the time it was queued, awaiting a response.
        /// Locked on the list itself by Request, the watcher thread and the clear and delete
        /// helpers.
        /// </summary>
        private List<RequestObjTime> m_lstReqObjTime = null;
        private Thread m_ReqObjWaitThread = null;

        /// <summary>
        /// Created when a RECORD_SERVICE_CONNECT request arrives and disposed on the next connect
        /// and on StopService; runs OnRecordServiceHeartBeatCheck.
        /// </summary>
        private Timer m_RecServiceCheckTimer = null;

        /// <summary>
        /// Created beside the check timer and runs OnRecordServiceHeartBeatSend.
        /// </summary>
        private Timer m_RecServiceHeartbeatTimer = null;

        /// <summary>
        /// Units added, updated and deleted through Request; the whole list is sent to the recorder
        /// after it logs in.
        /// </summary>
        private UnitCenter  m_UnitCenter    = null;
        /// <summary>
        /// Media streams the recorder is currently recording, added on VIDEO_START and removed on
        /// VIDEO_STOP.
        /// </summary>
        private MediaCenter m_MediaCenter   = null;
        /// <summary>
        /// Streams stopped by ClearRecordingMedia, kept so the heartbeat check can start them again
        /// after a media reconnect.
        /// </summary>
        private MediaCenter m_ReMediaCenter = null;

        /// <summary>
        /// True only when a control session exists and reports itself connected; this gates queuing
        /// in Request, EnqueueSendControlObj and the control send loop.
        /// </summary>
        private bool m_bRecConnected
        {
            get
            {
                ControlSession ctrlSess = m_SessCenter.GetControlSession() as ControlSession;
                return ctrlSess != null && ctrlSess.IsConnected;
            }
        }

        /// <summary>
        /// True when both the playback and backup media session objects exist in the session
        /// center; it does not read their connection state.
        /// </summary>
        private bool m_bMediaSessionConnected
        {
            get
            {
                MediaSession mediaSess = m_SessCenter.GetMediaSession(MEDIA_SESSION_TYPE.playback) as MediaSession;
                MediaSession backupSess = m_SessCenter.GetMediaSession(MEDIA_SESSION_TYPE.backup) as MediaSession;
                if (mediaSess != null && backupSess != null)
                {
                    return true;
                }
                return false;
            }
        }
        
        /// <summary>
        /// Registers the APPLICATION-facing input and allocates every queue, the request list and
        /// the session, unit and media centers; no thread runs until StartService.
        /// </summary>
        private StrgRecordMan()
        {
            m_nManType = MAN_TYPE.RECORD_MAN_IF;
            m_StrgRecordManInput = new RecordClientInput(this, MAN_TYPE.APPLICATION);
            
            m_lstInput.Add(m_StrgRecordManInput);

            m_QueSendControlObj = new Queue<BaseObj>();
            
            m_QueSendMediaObj_Rec    = new Queue<MediaObj>[2];
            m_QueSendMediaObj_Rec[0] = new Queue<MediaObj>();
            m_QueSendMediaObj_Rec[1] = new Queue<MediaObj>();            

            m_QueSendMediaObj_Backup    = new Queue<MediaObj>[2];
            m_QueSendMediaObj_Backup[0] = new Queue<MediaObj>();
            m_QueSendMediaObj_Backup[1] = new Queue<MediaObj>();

            m_QueRecvMediaObj_Playback    = new Queue<MediaObj>[2];
            m_QueRecvMediaObj_Playback[0] = new Queue<MediaObj>();
            m_QueRecvMediaObj_Playback[1] = new Queue<MediaObj>();

            m_QueRecvControlObj = new Queue<BaseObj>(); 

            m_lstReqObjTime = new List<RequestObjTime>();

            m_SessCenter = new SessionCenter();
            m_UnitCenter = new UnitCenter();
            m_MediaCenter = new MediaCenter();
            m_ReMediaCenter = new MediaCenter();
        }


        //Singleton Pattern
        static StrgRecordMan()
        {
            // Construction failures are logged, leaving GetInstance returning null.
            try
            {
                m_StrgRecordMan = new StrgRecordMan();

                NVRUtil.OutputDebugString(LIB_LEVEL.INFO, m_StrgRecordMan, "4-[Constructor] m_StrgRecordMan");
            }
            catch (Exception ex)
            {
                NVRUtil.OutputDebugString(LIB_LEVEL.ERR, m_StrgRecordMan, string.Format("### DllStrgRecordMan.StrgRecordMan.StrgRecordMan() [{0}] ###\n", ex.Message));
            }
        }

        /// <summary>
        /// Finalizer: deletes every session the session center still holds.
        /// </summary>
        ~StrgRecordMan()
        {
            m_SessCenter.DeleteSessionAll();
        }

        /// <summary>
        /// Returns the instance built by the static constructor, or null if that construction
        /// failed.
        /// </summary>
        public static StrgRecordMan GetInstance()
        {
            return m_StrgRecordMan;
        }

        /// <summary>
        /// Sets RUN, starts the sessions and then launches six worker threads: the Rec, Backup and
        /// control senders, the playback and control receivers, and the request-timeout watcher.
        /// StopService aborts exactly these six, so each StartService pairs with one StopService.
        /// </summary>
        public override int StartService()
        {
            NVRUtil.OutputDebugString("4-[Start Service] RecordMan");
            m_nStatus = SERVICE_STATUS.RUN;
            m_SessCenter.StartService();

            m_SendMediaObjThread_Rec = new Thread(new ThreadStart(OnSendMediaObjectProc_Rec));
            m_SendMediaObjThread_Rec.Start();

            m_SendMediaObjThread_Backup = new Thread(new ThreadStart(OnSendMediaObjectProc_Backup));
            m_SendMediaObjThread_Backup.Start();

            m_SendControlObjThread = new Thread(new ThreadStart(OnSendControlObjectProc));
            m_SendControlObjThread.Start();

            m_RecvMediaObjThread_Playback = new Thread(new ThreadStart(OnRecvMediaObjectProc_Playback));
            m_RecvMediaObjThread_Playback.Start();

            m_RecvControlObjThread = new Thread(new ThreadStart(OnRecvControlObjectProc));
            m_RecvControlObjThread.Start();

            m_ReqObjWaitThread = new Thread(OnReqObjWaitProc);
            m_ReqObjWaitThread.Start();

            return 0;
        }

        /// <summary>
        /// Marks STOP and stops the sessions first, then aborts the worker threads, disposes their
        /// wake events and both timers, and finally empties all eight queues, so no item survives
        /// into a later start.
        /// </summary>
        public override int StopService()
        {
            NVRUtil.OutputDebugString(LIB_LEVEL.INFO, this, "4-[Stop Service] RecordMan");
            m_nStatus = SERVICE_STATUS.STOP;
            m_SessCenter.StopService();

            m_SendMediaObjThread_Rec.Abort();
            m_SendMediaObjThread_Backup.Abort();
            m_SendControlObjThread.Abort();

            m_SendMediaEvent_Rec.Dispose();
            m_SendMediaEvent_Backup.Dispose();

            m_RecvMediaObjThread_Playback.Abort();
            m_RecvControlObjThread.Abort();
            m_RecvMediaEvent_Playback.Dispose();

            m_ReqObjWaitThread.Abort();
            if (m_RecServiceCheckTimer != null)
                m_RecServiceCheckTimer.Dispose();
            if (m_RecServiceHeartbeatTimer != null)
                m_RecServiceHeartbeatTimer.Dispose();

            m_QueSendControlObj.Clear();
            m_QueRecvControlObj.Clear();
            m_QueSendMediaObj_Rec[0].Clear();
            m_QueSendMediaObj_Rec[1].Clear();
            m_QueSendMediaObj_Backup[0].Clear();
            m_QueSendMediaObj_Backup[1].Clear();
            m_QueRecvMediaObj_Playback[0].Clear();
            m_QueRecvMediaObj_Playback[1].Clear();
            return 0;
        }

        /// <summary>
        /// Only the status and the sessions are paused; the worker threads keep running.
        /// </summary>
        public override int PauseService()
        {
            m_nStatus = SERVICE_STATUS.PAUSE;
            m_SessCenter.PauseService();
            return 0;
        }

        public override int ContinueService()
        {
            m_nStatus = SERVICE_STATUS.RUN;
            m_SessCenter.ContinueService();
            return 0;
        }
        
        /// <summary>
        /// Accepts only an APPLICATION input: builds a sink for it, adds the sink to m_lstInputSink
        /// and lets the sink attach to the input. Any other manager type is refused with -1 and
        /// nothing is registered.
        /// </summary>
        public override int AcceptInput(IManInput Input)
        {
            MAN_TYPE inputType = Input.ManType;

            if (inputType == MAN_TYPE.APPLICATION)
            {
                m_StrgRecordManInputSink = new IRecordClientInputSink(this, Input.ManType);
                m_lstInputSink.Add(m_StrgRecordManInputSink);

                m_StrgRecordManInputSink.AcceptInput(Input);
            }
            else
            {
                return -1;
            }

            return 0;
        }        

        #region RecordService Heart Beat
        /// <summary>
        /// Timer callback every 30 s, first fired at once when armed. It stops the recording
        /// service if the control session's heartbeat has expired, restarts saved streams after a
        /// media reconnect, and then logs and resets the statistics counters.
        /// </summary>
        private void OnRecordServiceHeartBeatCheck(object stateInfo)
        {
            ControlSession ctrlSess = m_SessCenter.GetControlSession() as ControlSession;
            if(ctrlSess != null)
            {
                // Check Last HeartBeat
                if(ctrlSess.IsExpiredHeartBeat())
                {
                    RecordServiceStop(RECORD_SUB_FAIL.SRVR_STOP);
                }
            }

            // The flags differ only after Evt_SessionDisconnected cleared m_bRecConnect for a
            // media session; the restart below waits until both media session objects exist again.
            if(m_bStatusMediaSession != m_bRecConnect)
            {
                if(m_bMediaSessionConnected)
                {
                    // With the control session down, the saved streams are discarded and the flag
                    // is reset, so the restart block below is skipped and nothing is restarted.
                    if (ctrlSess.IsConnected == false)
                    {
                        m_ReMediaCenter.DeleteUnitAll();
                        m_bRecConnect = true;
                    }
                    // Restart path: for each saved stream, the application is told the unit status
                    // changed (param -1), then a VIDEO_START carrying a fresh VIDEO-type MediaReq
                    // with the same UIDs and media ID is requested. This manager is pushed as
                    // requestor, so the response comes back through ResponseFromRecordService and
                    // re-registers the stream.
                    if (m_bRecConnect == false)
                    {
                        List<MediaReq> lstMedia = m_ReMediaCenter.ToList();
                        foreach (MediaReq media in lstMedia)
                        {
                            if (media != null)
                            {
                                // Set Unit Status
                                EventObj evt = new EventObj();
                                evt.m_nCommand = EVENT_TYPE.UNIT_STATUS_MODIFIED;
                                evt.m_nUID = media.m_nUID;
                                evt.m_nParam = -1;

                                IManInputSink sink = GetInputSink(MAN_TYPE.APPLICATION);
                                sink.OnEvent(evt);

                                // Video Start
                                RequestObj reqObj = new RequestObj();
                                IManInput input = GetInput(MAN_TYPE.APPLICATION);

                                MediaReq newMedia = new MediaReq();
                                newMedia.m_nStreamType = STREAM_TYPE.VIDEO;
                                newMedia.m_nUID = media.m_nUID;
                                newMedia.m_nParentUID = media.m_nParentUID;
                                newMedia.m_nVideoUID = media.m_nVideoUID;
                                newMedia.m_nMediaID = media.m_nMediaID;
                                reqObj.m_lstData.Add(newMedia);

                                reqObj.m_nCommand = REQ_TYPE.VIDEO_START;
                                reqObj.m_nSeqID = GetNextSeqID();
                                reqObj.PushRequestor(MAN_TYPE.RECORD_MAN_IF, reqObj.m_nSeqID);
                                input.Request(reqObj);
                            }
                        }
                        // Once every restart is requested, the saved list is emptied and both
                        // flags are brought back into step, so the block does not run again until
                        // the next disconnect.
                        m_ReMediaCenter.DeleteUnitAll();
                        m_bRecConnect = true;
                        m_bStatusMediaSession = m_bMediaSessionConnected;
                    }
                }                
            }

            // "ERROR" is appended only when Rec sends failed in this period; Backup and control
            // failures show in the counts alone.
            NVRUtil.OutputDebugString(LIB_LEVEL.PERF, this, string.Format("[Send] Rec send[{0}]-fail[{1}] / Backup send[{2}]-fail[{3}] / Control send[{4}]-fail[{5}] [{6}]", m_SendCount_Rec, m_SendFailCount_Rec, m_SendCount_Backup, m_SendFailCount_Backup, m_SendCount_Control, m_SendFailCount_Control, (m_SendFailCount_Rec > 0) ? "ERROR" : ""));
            NVRUtil.OutputDebugString(LIB_LEVEL.PERF, this, string.Format("[Recv] Playback recv[{0}]-fail[{1}] / Control [{2}]", m_RecvCount_Playback, m_RecvFailCount_Playback, m_RecvCount_Control));
            NVRUtil.OutputDebugString(LIB_LEVEL.PERF, this, string.Format("[Queue] Rec send[{0}][{1}] / Backup send[{2}][{3}] / Control send[{4}] recv[{5}]", m_QueSendMediaObj_Rec[0].Count, m_QueSendMediaObj_Rec[1].Count, m_QueSendMediaObj_Backup[0].Count, m_QueSendMediaObj_Backup[1].Count, m_QueSendControlObj.Count, m_QueRecvControlObj.Count));
            // Reset so the next log line reports only the following period.
            m_SendCount_Rec = 0;
            m_SendFailCount_Rec = 0;
            m_SendCount_Backup = 0;
            m_SendFailCount_Backup = 0;
            m_SendCount_Control = 0;
            m_SendFailCount_Control = 0;
            m_RecvCount_Playback = 0;
            m_RecvFailCount_Playback = 0;
            m_RecvCount_Control = 0;
        }

        /// <summary>
        /// Timer callback every 5 s. It goes through Request like any other request: Request queues
        /// it only while the control session is connected and returns at once for HEARTBEAT
        /// otherwise. AddReqObjTimeList skips HEARTBEAT, so heartbeats are never timed out or
        /// answered.
        /// </summary>
        private void OnRecordServiceHeartBeatSend(object stateInfo)
        {
            RequestObj reqObj = new RequestObj();
            reqObj.m_nCommand = REQ_TYPE.HEARTBEAT;
            reqObj.m_nSeqID = GetNextSeqID();
            Request(reqObj);
        }
        #endregion

        #region Request/Response Event
        /// <summary>
        /// Applies the request to local state first, by command. Then, if the control session is
        /// connected, it timestamps the request and queues it for the recorder; otherwise it
        /// answers at once through ResponseFromRecordService with a result code. Either way it
        /// returns 0.
        /// </summary>
        public override int Request(RequestObj ReqObj)
        {  // Request Object from Process
            switch (ReqObj.m_nCommand)
            {
                // Units of the five recordable types are added at once; SGROUP units are gathered
                // and added only after the loop.
                case REQ_TYPE.ADD_UNIT:
                    {
                        //최상위 부터 만들어져야함. 나머지는 의존적이라 생성이 불가함...
                        List<Unit> SUnitlist = new List<Unit>();

                        for (int i = 0; i < ReqObj.m_lstData.Count; i++)
                        {
                            // A direct cast, so an entry that is not a Unit throws
                            // InvalidCastException out of Request before anything is sent.
                            Unit unit = (Unit)ReqObj.m_lstData[i];

                            if (unit.m_nType == UNIT_TYPE.VIDEO ||
                                unit.m_nType == UNIT_TYPE.CHANNEL ||
                                unit.m_nType == UNIT_TYPE.DEVICE ||
                                unit.m_nType == UNIT_TYPE.BACKUP ||
                                unit.m_nType == UNIT_TYPE.BACKUPED)
                            {
                                m_UnitCenter.AddUnit(ref unit);
                            }
                            else if(unit.m_nType == UNIT_TYPE.SGROUP)
                            {
                                SUnitlist.Add(unit);                            
                            }
                        }
                        
                        // Only when the request carries SGROUP units are all Holiday units deleted
                        // before those units are added. For example, [DEVICE, SGROUP, VIDEO] adds
                        // DEVICE and VIDEO in the loop, then deletes the Holiday units and adds
                        // the SGROUP. Units of other types are not stored locally, but the whole
                        // request is still forwarded below.
                        if (SUnitlist.Count > 0)
                        {
                            m_UnitCenter.DeleteUnits(typeof(Holiday));

                            for (int i = 0; i < SUnitlist.Count; i++)
                            {
                                Unit unit = SUnitlist[i];
                                m_UnitCenter.AddUnit(ref unit);
                            }
                        }
                    }
                    break;
                // Removes units of the same five types by UID; other types are only forwarded.
                case REQ_TYPE.DELETE_UNIT:
                    {
                        for (int i = 0; i < ReqObj.m_lstData.Count; i++)
                        {
                            Unit unit = (Unit)ReqObj.m_lstData[i];
                            if (unit.m_nType == UNIT_TYPE.VIDEO ||
                                unit.m_nType == UNIT_TYPE.CHANNEL ||
                                unit.m_nType == UNIT_TYPE.DEVICE ||
                                unit.m_nType == UNIT_TYPE.BACKUP ||
                                unit.m_nType == UNIT_TYPE.BACKUPED)
                            {
                                m_UnitCenter.DeleteUnit(unit.m_nUID);
                            }
                        }
                    }
                    break;
                // Uses `as`, so non-Unit entries are skipped; BACKUPED is not in this filter, so
                // such units are never updated locally.
                case REQ_TYPE.UPDATE_UNIT:
                    {
                        for (int i = 0; i < ReqObj.m_lstData.Count; i++)
                        {
                            Unit unit = ReqObj.m_lstData[i] as Unit;
                            if (unit != null)
                            {
                                if (unit.m_nType == UNIT_TYPE.VIDEO ||
                                    unit.m_nType == UNIT_TYPE.CHANNEL ||
                                    unit.m_nType == UNIT_TYPE.DEVICE ||
                                    unit.m_nType == UNIT_TYPE.BACKUP)
                                {
                                    m_UnitCenter.UpdateUnit(unit);
                                }

                            }
                        }
                    }
                    break;
                // Opens or reopens the sessions, then replaces both timers. Disposing the old ones
                // first keeps repeated connects from stacking timer callbacks; due time 0 fires
                // each new timer immediately. The result of ConnectToRecord is not checked.
                case REQ_TYPE.RECORD_SERVICE_CONNECT:
                    {
                        ConnectToRecord(ReqObj);

                        if (m_RecServiceCheckTimer != null)
                            m_RecServiceCheckTimer.Dispose();
                        if (m_RecServiceHeartbeatTimer != null)
                            m_RecServiceHeartbeatTimer.Dispose();

                        m_RecServiceCheckTimer = new Timer(OnRecordServiceHeartBeatCheck);
                        m_RecServiceCheckTimer.Change(0, HEARTBEAT_CHECK_DURATION * MILLISECOND);
                        
                        m_RecServiceHeartbeatTimer = new Timer(OnRecordServiceHeartBeatSend);
                        m_RecServiceHeartbeatTimer.Change(0, HEARTBEAT_SEND_DURATION * MILLISECOND);
                    }
                    break;                
                // These commands need no local state change and are only forwarded below.
                case REQ_TYPE.VIDEO_START:
                case REQ_TYPE.VIDEO_STOP:
                case REQ_TYPE.HEARTBEAT:
                default:
                    {
                        break;
                    }
            }

            // Read after the local update, so unit changes made while offline still reach
            // m_UnitCenter and go to the recorder in the login reply.
            if (m_bRecConnected)
            {
                // Timestamped before queuing, so the watcher can answer it if no response arrives
                // even when the send itself fails.
                AddReqObjTimeList(ReqObj);
                EnqueueSendControlObj(ReqObj);
            }
            else
            {

                switch(ReqObj.m_nCommand)
                {
                    case REQ_TYPE.CHECK_VERSION:
                        {
                            // Export and backup-info version checks report NOERR while offline;
                            // every other CHECK_VERSION subcommand reports ERR_RECORD_NOTCONNECT.
                            if (ReqObj.m_nSubCommand == SUB_REQ_TYPE.REC_FILE_EXPORT || 
                                ReqObj.m_nSubCommand == SUB_REQ_TYPE.REC_BACKUP_INFO)
                            {
                                ReqObj.m_nResCode = RES_CODE.NOERR;
                                NVRUtil.OutputDebugString(LIB_LEVEL.WARN, this, string.Format("[ERROR] Request() 1 - Not connect with Record service. Return [NOERR]. SEQ[{0}] Command[{1}] SubCommand[{2}]", ReqObj.m_nSeqID, ReqObj.m_nCommand, ReqObj.m_nSubCommand));
                            }
                            else
                            {
                                ReqObj.m_nResCode = RES_CODE.ERR_RECORD_NOTCONNECT;
                                NVRUtil.OutputDebugString(LIB_LEVEL.WARN, this, string.Format("[ERROR] Request() 2 - Not connect with Record service. Return [ERR_RECORD_NOTCONNECT]. SEQ[{0}] Command[{1}] SubCommand[{2}]", ReqObj.m_nSeqID, ReqObj.m_nCommand, ReqObj.m_nSubCommand));
                            }
                        }
                        break;
                    case REQ_TYPE.HEARTBEAT:
                        {
                            // An offline heartbeat is dropped without a response.
                            return 0;
                        }
                    default:
                        NVRUtil.OutputDebugString(LIB_LEVEL.WARN, this, string.Format("[ERROR] Request() 2 - Not connect with Record service. Return [ERR_RECORD_NOTCONNECT]. SEQ[{0}] Command[{1}] SubCommand[{2}]", ReqObj.m_nSeqID, ReqObj.m_nCommand, ReqObj.m_nSubCommand));
                        ReqObj.m_nResCode = RES_CODE.ERR_RECORD_NOTCONNECT;
                        break;
                }
                // bDelete is false because an offline request was never added to m_lstReqObjTime.
                ResponseFromRecordService(ReqObj, false);
            }
            return 0;
        }
        /// <summary>
        /// A response from the application side to a recorder-initiated request is queued for the
        /// recorder; it is silently dropped when disconnected or when the control queue is full.
        /// </summary>
        public override int OnResponse(RequestObj ReqObj)
        {
            if (null != ReqObj)
            {
                EnqueueSendControlObj(ReqObj);
            }

            return 0;
        }

        /// <summary>
        /// SERVICE_STOP shuts this whole manager down; every other event is forwarded to the
        /// recorder through the control queue. A null event is ignored.
        /// </summary>
        public override int OnEvent(EventObj EvtObj)
        {
            if (EvtObj == null)
            {
                return 0;
            }

            switch (EvtObj.m_nCommand)
            {
                case EVENT_TYPE.SERVICE_STOP:
                    {
                        return Evt_ServiceStop(EvtObj);
                    }
                default:
                    EnqueueSendControlObj(EvtObj);
                    break;
            }

            return 0;
        }
        #endregion

        #region User Commands
        /// <summary>
        /// Needs m_lstData[0] to be exactly a NetworkInfo (GetType comparison, so subclasses are
        /// refused with ERR_APPSERVER_PARAM). It reuses each existing session or creates and
        /// registers one, connects control to m_nRecordControlPort and both media sessions to
        /// m_nRecordMediaPort, and returns 0 once the connects are issued.
        /// </summary>
        public int ConnectToRecord(RequestObj reqObj)
        {
            if (reqObj.m_lstData[0] == null || reqObj.m_lstData[0].GetType() != typeof(NetworkInfo))
                return (int)CommonLib.RES_CODE.ERR_APPSERVER_PARAM;

            NetworkInfo serverInfo = reqObj.m_lstData[0] as NetworkInfo;
            if (serverInfo == null)
                return (int)CommonLib.RES_CODE.ERR_APPSERVER_PARAM;

            ControlSession ctrlSess = m_SessCenter.GetControlSession() as ControlSession;
            if (ctrlSess == null)
            {
                ctrlSess = new ControlSession(this);
                m_SessCenter.AddSession(ctrlSess);
            }
            ctrlSess.Connect(serverInfo, serverInfo.m_nRecordControlPort);

            MediaSession mediaSess = m_SessCenter.GetMediaSession(MEDIA_SESSION_TYPE.playback) as MediaSession;
            if (mediaSess == null)
            {
                mediaSess = new MediaSession(this, MEDIA_SESSION_TYPE.playback);
                m_SessCenter.AddSession(mediaSess);
            }
            mediaSess.Connect(serverInfo, serverInfo.m_nRecordMediaPort);

            MediaSession backupSess = m_SessCenter.GetMediaSession(MEDIA_SESSION_TYPE.backup) as MediaSession;
            if (backupSess == null)
            {
                backupSess = new MediaSession(this, MEDIA_SESSION_TYPE.backup);
                m_SessCenter.AddSession(backupSess);
            }
            // The backup session uses the same media port as the playback session.
            backupSess.Connect(serverInfo, serverInfo.m_nRecordMediaPort);

            return 0;
        }

        /// <summary>
        /// Stops the whole service synchronously on the calling thread.
        /// </summary>
        public int Evt_ServiceStop(EventObj EvtObj)
        {            
            StopService();

            return 0;
        }
        #endregion
        
        #region Event of Media Session/Network Session
        /// <summary>
        /// Handles a dropped session: disconnects it and stops and saves all active recordings.
        /// Only for a media session does it clear m_bRecConnect, which lets the next heartbeat
        /// check restart the saved streams once both media session objects exist.
        /// </summary>
        public int Evt_SessionDisconnected(BaseSession sess)
        {
            sess.DisConnect();
            MediaSession mediaSess = sess as MediaSession;            
            ClearRecordingMedia(RECORD_SUB_FAIL.SRVR_STOP);
            if (mediaSess != null)
            {
                m_bRecConnect = false;
            }
            return 0;
        }

        /// <summary>
        /// Routes outgoing media by stream type: live video and event frames to the Rec queue, the
        /// three backup types to the Backup queue. Any other type is ignored with 0, as is a frame
        /// dropped on a full queue; a queued frame returns 1.
        /// </summary>
        public override int OnMedia(MediaObj MediaObject)
        {
            // Media Object from Process
            if (MediaObject.m_nStreamType == STREAM_TYPE.VIDEO || MediaObject.m_nStreamType == STREAM_TYPE.EVENT)
            {
                return EnqueueSendMediaObj_Rec(MediaObject);
            }
            else if (MediaObject.m_nStreamType == STREAM_TYPE.BACKUP_VIDEO || 
                    MediaObject.m_nStreamType == STREAM_TYPE.BACKUP_EVENT || 
                    MediaObject.m_nStreamType == STREAM_TYPE.FROMBACCAMEVENT)
            {
                return EnqueueSendMediaObj_Backup(MediaObject);
            }
            return 0;
        }

        /// <summary>
        /// Appends to the current fill queue under m_LockSend_Rec and wakes the sender. A full
        /// queue drops the frame and returns 0; an exception is logged and counted, and the method
        /// still returns 1.
        /// </summary>
        private int EnqueueSendMediaObj_Rec(MediaObj MediaObject)
        {
            bool bLocked = false;
            try
            {
                // The ref-flag overload sets bLocked only once the lock is held, so finally
                // releases it only when it was taken.
                Monitor.Enter(m_LockSend_Rec, ref bLocked);
                // Check and enqueue happen inside the lock so the sender's index flip cannot land
                // between them.
                if (m_QueSendMediaObj_Rec[m_nQueSendIndex_Rec].Count < MAX_MEDIAQUEUE_SIZE)
                {
                    m_QueSendMediaObj_Rec[m_nQueSendIndex_Rec].Enqueue(MediaObject);
                    m_SendMediaEvent_Rec.Set();
                    m_SendCount_Rec++;
                }
                else
                {
                    m_SendFailCount_Rec++;
                    return 0;
                }
            }
            catch (Exception ex)
            {
                m_SendFailCount_Rec++;
                NVRUtil.OutputDebugString(LIB_LEVEL.ERR, this, string.Format("[OnMedia] m_QueSendMediaObj_Rec Error : {0}\n", ex.Message));
            }
            finally
            {
                if (bLocked)
                    Monitor.Exit(m_LockSend_Rec);
            }
            return 1;
        }

        /// <summary>
        /// Same double-buffer enqueue as the Rec path, using the Backup queues, lock, event and
        /// counters.
        /// </summary>
        private int EnqueueSendMediaObj_Backup(MediaObj MediaObject)
        {
            bool bLocked = false;
            try
            {
                Monitor.Enter(m_LockSend_Backup, ref bLocked);
                if(m_QueSendMediaObj_Backup[m_nQueSendIndex_Backup].Count < MAX_MEDIAQUEUE_SIZE)
                {
                    m_QueSendMediaObj_Backup[m_nQueSendIndex_Backup].Enqueue(MediaObject);
                    m_SendMediaEvent_Backup.Set();
                    m_SendCount_Backup++;
                }
                else
                {
                    m_SendFailCount_Backup++;
                    return 0;
                }
            }
            catch (Exception ex)
            {
                m_SendFailCount_Backup++;
                NVRUtil.OutputDebugString(LIB_LEVEL.ERR, this, string.Format("[OnMedia] m_QueSendMediaObj_Backup Error : {0}\n", ex.Message));
            }
            finally
            {
                if (bLocked)
                    Monitor.Exit(m_LockSend_Backup);
            }
            return 1;
        }
        #endregion

        #region Actions of Network Processing
        /// <summary>
        /// Returns true only when the password is exactly the empty string; a null or non-empty
        /// password gives false, and no other field is read.
        /// </summary>
        public bool CheckUserInfo(User userInfo)
        {
            //실제 아이디, 비밀번호 체크

            if(userInfo.m_strPassword == "")
            {
               return true;
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Called with each raw control packet. An empty buffer is ignored; otherwise the packet is
        /// decoded, a service login request is answered inline, and every other decoded object is
        /// queued for OnRecvControlObjectProc.
        /// </summary>
        public void OnReceive_ControlObject(RecvPacket packet)
        {
            if (packet.Buffer.Length > 0)
            {
                BaseObj baseObj = ObjectConvert.GetRecvData(packet);

                if (baseObj != null)
                {
                    if (baseObj.GetType() == typeof(RequestObj))
                    {
                        RequestObj reqObj = baseObj as RequestObj;

                        // Login: on success, every active stream gets a UNIT_DEL_LOCK event and a
                        // VIDEO_STOP request to the application. The outgoing control queue and
                        // the active-stream registry are then cleared, and the same request, with
                        // all units appended and its command changed to SEND_POLLING_INFO, is sent
                        // straight on the control session.
                        if (reqObj.m_nCommand == REQ_TYPE.RECORD_SERCVICE_SERVER_LOGIN)
                        {
                            if (reqObj.m_lstData.Count > 0)
                            {
                                User   userInfo = (reqObj.m_lstData[0] as User).Copy();

                                //Check User Account
                                if (CheckUserInfo(userInfo))
                                {
                                    NVRUtil.OutputDebugString(LIB_LEVEL.GOOD, m_StrgRecordMan, "----------- Recording Service LogIn OK");

                                    List<MediaReq> lstMedia = m_MediaCenter.ToList();

                                    foreach (MediaReq media in lstMedia)
                                    {
                                        // Lock Unit Delete
                                        EventObj evt = new EventObj();
                                        evt.m_nCommand = EVENT_TYPE.UNIT_DEL_LOCK;
                                        evt.m_nUID = media.m_nUID;
                                        evt.m_nParam = -1;

                                        IManInputSink sink = GetInputSink(MAN_TYPE.APPLICATION);
                                        sink.OnEvent(evt);

                                        // This stop request gets only a requestor entry with a
                                        // fresh sequence id; its own m_nSeqID is left as
                                        // constructed.
                                        RequestObj recStop = new RequestObj();
                                        recStop.m_nCommand = REQ_TYPE.VIDEO_STOP;
                                        recStop.m_lstData.Add(media);

                                        IManInput input = GetInput(MAN_TYPE.APPLICATION);
                                        recStop.PushRequestor(MAN_TYPE.RECORD_MAN_IF, GetNextSeqID());
                                        input.Request(recStop);
                                    }

                                    ClearQueSendControlObj();
                                    m_MediaCenter.DeleteUnitAll();
                                    //Send UnitList
                                    reqObj.m_lstData.AddRange(m_UnitCenter.ToList());
                                    reqObj.m_nCommand = REQ_TYPE.SEND_POLLING_INFO;

                                    // Sent directly rather than queued, so the reply does not wait
                                    // behind the queue and is not subject to the connection check
                                    // or the 640 cap.
                                    SendControl(reqObj);
                                }
                                else
                                {
                                    NVRUtil.OutputDebugString(LIB_LEVEL.WARN, this, "[ERROR] OnSendControlObjectProc() - CheckUserInfo fail");
                                }
                                // A login request with data never reaches the receive queue; after
                                // a failed check it is only logged and gets no reply.
                                return;
                            }
                        }
                    }
                    // Locks on the queue object itself, the same monitor the receive thread uses.
                    bool bLocked = false;
                    try
                    {
                        Monitor.Enter(m_QueRecvControlObj, ref bLocked);

                        m_QueRecvControlObj.Enqueue(baseObj);

                        m_RecvCount_Control++;
                    }
                    finally
                    {
                        if (bLocked)
                            Monitor.Exit(m_QueRecvControlObj);
                    }
                }
            }
        }

        #region Actions of Media Processing
        /// <summary>
        /// Dispatches received media by stream type: the three playback types go through the
        /// playback double buffer; backup types are passed to the application sink at once on the
        /// caller's thread. Other types and non-media objects are ignored, and exceptions are
        /// logged.
        /// </summary>
        public void OnReceive_MediaObject(BaseObj baseObj)
        {
            try
            {
                MediaObj MediaObject = baseObj as MediaObj;
                if (MediaObject == null)
                {
                    return;
                }

                if (MediaObject.m_nStreamType == STREAM_TYPE.PLAYBACK_VIDEO || 
                    MediaObject.m_nStreamType == STREAM_TYPE.PLAYBACK_EVENT ||
                    MediaObject.m_nStreamType == STREAM_TYPE.PLAYBACK_EXPORT)
                {
                    OnReceive_Playback(MediaObject);
                }
                else if (MediaObject.m_nStreamType == STREAM_TYPE.BACKUP_VIDEO || 
                         MediaObject.m_nStreamType == STREAM_TYPE.BACKUP_EVENT || 
                         MediaObject.m_nStreamType == STREAM_TYPE.FROMBACCAMEVENT)
                {
                    OnReceive_Backup(MediaObject);
                }
            }
            catch (Exception ex)
            {
                NVRUtil.OutputDebugString(LIB_LEVEL.ERR, this, string.Format("[OnReceive_MediaObject] Error : {0}\n", ex.Message));
            }
        }

        /// <summary>
        /// Same double-buffer enqueue as the send side: appended under m_LockRecv_Playback while
        /// fewer than 8000 wait, otherwise dropped and counted.
        /// </summary>
        private void OnReceive_Playback(MediaObj MediaObject)
        {
            bool bLocked = false;
            try
            {
                Monitor.Enter(m_LockRecv_Playback, ref bLocked);
                if (m_QueRecvMediaObj_Playback[m_nQueRecvIndex_Playback].Count < MAX_MEDIAQUEUE_SIZE)
                {
                    m_QueRecvMediaObj_Playback[m_nQueRecvIndex_Playback].Enqueue(MediaObject);
                    m_RecvMediaEvent_Playback.Set();
                    m_RecvCount_Playback++;
                }
                else
                {
                    m_RecvFailCount_Playback++;
                }
            }
            catch (Exception ex)
            {
                m_RecvFailCount_Playback++;
                NVRUtil.OutputDebugString(LIB_LEVEL.ERR, this, string.Format("[OnReceive_MediaObject] m_QueRecvMediaObj_Playback Error : {0}\n", ex.Message));
            }
            finally
            {
                if (bLocked)
                    Monitor.Exit(m_LockRecv_Playback);
            }
        }

        /// <summary>
        /// Forwarded synchronously, without queuing.
        /// </summary>
        private void OnReceive_Backup(MediaObj MediaObject)
        {
            IManInputSink sink = GetInputSink(MAN_TYPE.APPLICATION);
            sink.OnMedia(MediaObject);
        }
        #endregion

        #region Common Methods
        /// <summary>
        /// For every active stream it first sends UNIT_DEL_UNLOCK and then UNIT_DEL_LOCK (param -1)
        /// to the application. It then requests VIDEO_STOP with a fresh VIDEO-type MediaReq
        /// carrying the same UIDs and media ID, and saves that copy in m_ReMediaCenter for a later
        /// restart; finally it empties m_MediaCenter.
        /// </summary>
        public void ClearRecordingMedia(RECORD_SUB_FAIL nParam)
        {
            List<MediaReq> lstMedia = m_MediaCenter.ToList();

            foreach (MediaReq media in lstMedia)
            {
                if (media != null)
                {
                    // Unlock Unit Delete
                    EventObj evt = new EventObj();
                    evt.m_nCommand = EVENT_TYPE.UNIT_DEL_UNLOCK;
                    evt.m_nUID = media.m_nUID;
                    IManInputSink sink = GetInputSink(MAN_TYPE.APPLICATION);
                    sink.OnEvent(evt);
                    

                    // Lock Unit Delete
                    evt = new EventObj();
                    evt.m_nCommand = EVENT_TYPE.UNIT_DEL_LOCK;
                    evt.m_nUID = media.m_nUID;
                    evt.m_nParam = -1;
                    sink = GetInputSink(MAN_TYPE.APPLICATION);
                    sink.OnEvent(evt);

                    // Video Stop
                    RequestObj reqObj = new RequestObj();
                    IManInput input = GetInput(MAN_TYPE.APPLICATION);

                    MediaReq newMedia = new MediaReq();
                    newMedia.m_nStreamType = STREAM_TYPE.VIDEO;
                    newMedia.m_nUID = media.m_nUID;
                    newMedia.m_nParentUID = media.m_nParentUID;
                    newMedia.m_nVideoUID = media.m_nVideoUID;
                    newMedia.m_nMediaID = media.m_nMediaID;
                    reqObj.m_lstData.Add(newMedia);

                    reqObj.m_nCommand = REQ_TYPE.VIDEO_STOP;
                    reqObj.m_nSeqID = GetNextSeqID();
                    // Pushing this manager as requestor routes the application's stop response
                    // back through ResponseFromRecordService.
                    reqObj.PushRequestor(MAN_TYPE.RECORD_MAN_IF, reqObj.m_nSeqID);
                    input.Request(reqObj);

                    // The saved copy holds the UIDs and media ID the heartbeat check later uses to
                    // build its VIDEO_START.
                    m_ReMediaCenter.AddUnit(ref newMedia);
                }
            }
            m_MediaCenter.DeleteUnitAll();
        }

        /// <summary>
        /// Teardown of the recorder link in a fixed order. bExistCleanUp is reset while pending
        /// outgoing control objects are dropped, pending requests are answered or discarded, and
        /// recordings are stopped and saved. Only after it is set again is the application asked to
        /// stop the connection with RECORD_SERCVICE_CONNECT_STOP.
        /// </summary>
        public void RecordServiceStop(RECORD_SUB_FAIL nParam)
        {
            bExistCleanUp.Reset();

            ClearQueSendControlObj();
            ClearReqObjWait();
            ClearRecordingMedia(nParam);
            
            bExistCleanUp.Set();

            RequestObj StopConnReqObj = new RequestObj();
            IManInput Input = GetInput(MAN_TYPE.APPLICATION);

            StopConnReqObj.m_nCommand = REQ_TYPE.RECORD_SERCVICE_CONNECT_STOP;
            StopConnReqObj.m_nSeqID = GetNextSeqID();
            StopConnReqObj.PushRequestor(MAN_TYPE.RECORD_MAN_IF, StopConnReqObj.m_nSeqID);
            Input.Request(StopConnReqObj);
        }
        #endregion


        #region Actions of Control Processing
        /// <summary>
        /// Polling sender thread: dequeues one control object at a time and sends it on the control
        /// session. While the queue is empty or the link is down it sleeps 10 ms, and waiting
        /// objects stay queued until the link returns.
        /// </summary>
        public void OnSendControlObjectProc()
        {
            // Loop
            while (true)
            {
                try
                {
                    BaseObj SendObj = null;
                    bool bLocked = false;
                    try
                    {
                        Monitor.Enter(m_QueSendControlObj, ref bLocked);

                        // A continue inside try still runs the finally, which releases the lock
                        // and sleeps because SendObj is still null.
                        if (m_QueSendControlObj.Count <= 0 || m_bRecConnected == false)
                        {
                            continue;
                        }
                        else
                        {
                            SendObj = m_QueSendControlObj.Dequeue();
                        }
                    }
                    finally
                    {
                        if (bLocked)
                            Monitor.Exit(m_QueSendControlObj);
                        // Wait with the queue unlocked, so that requests can be queued meanwhile.
                        if (SendObj == null)
                            Thread.Sleep(10);
                    }

                    // The link can drop after the dequeue; such an object is logged and not sent,
                    // so it is lost.
                    if (m_bRecConnected == false)
                    {
                        NVRUtil.OutputDebugString(LIB_LEVEL.WARN, this, string.Format("[ERROR] OnSendControlObjectProc() - Not Connected, m_QueSendControlObj[{0}]", m_QueSendControlObj.Count));
                        continue;
                    }

                    // A failed send is only counted in m_SendFailCount_Control; the object is not
                    // re-queued.
                    SendControl(SendObj);
                }
                catch (Exception ex)
                {
                    NVRUtil.OutputDebugString(LIB_LEVEL.ERR, this, string.Format("[EXCEPTION] OnSendControlObjectProc() ex[{0}]", ex));
                    // The pause keeps a repeating exception from spinning the loop.
                    Thread.Sleep(10);
                }
            }
        }

        /// <summary>
        /// Polling receive thread: takes one decoded object at a time. Events go to the
        /// application, requests whose last requestor is RECORD_SERVICE are recorder-initiated, and
        /// other requests are responses to requests this side sent. Other base types are dropped.
        /// </summary>
        public void OnRecvControlObjectProc()
        {
            // Loop
            while (true)
            {
                try
                {
                    BaseObj baseObj = null;
                    bool bLocked = false;
                    try
                    {
                        Monitor.Enter(m_QueRecvControlObj, ref bLocked);

                        if (m_QueRecvControlObj.Count <= 0)
                        {
                            continue;
                        }
                        else
                        {
                            baseObj = m_QueRecvControlObj.Dequeue();
                        }
                    }
                    finally
                    {
                        if (bLocked)
                            Monitor.Exit(m_QueRecvControlObj);
                        // Wait with the queue unlocked, so that the receiving thread can queue meanwhile.
                        if (baseObj == null)
                            Thread.Sleep(10);
                    }

                    // Still null here means the queue was empty; the 10 ms pause already happened
                    // in finally.
                    if (baseObj == null)
                    {
                        continue;
                    }

                    switch (baseObj.m_nBaseType)
                    {
                        case BASE_OBJ_TYPE.EVENT_OBJ:
                            {
                                EventFromRecordService((EventObj)baseObj);
                            }
                            break;
                        case BASE_OBJ_TYPE.REQUEST_OBJ:
                            {
                                RequestObj ReqObj = (RequestObj)baseObj;
                                RequestObj newReq = ReqObj.Copy();

                                // The requestor stack tells the two directions apart: a
                                // recorder-initiated request has RECORD_SERVICE on top.
                                if (newReq.PeekLastManType() == MAN_TYPE.RECORD_SERVICE)
                                {
                                    RequestFromRecordService(newReq);   // Request Event
                                }
                                else
                                {
                                    ResponseFromRecordService(newReq);  // Response Event
                                }
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    NVRUtil.OutputDebugString(LIB_LEVEL.ERR, this, string.Format("[EXCEPTION] OnRecvControlObjectProc() ex[{0}]", ex));
                }
            }
        }
        #endregion


        #region Actions of Media Processing
        /// <summary>
        /// Rec sender thread. It wakes on a signal or after at most 1 ms, flips the fill index
        /// under the lock and drains the previous fill queue over the playback media session. While
        /// producers have refilled the new fill queue to 7999 or more, only I-frames whose frame
        /// type is not END are sent and other frames are dropped. For example, with 7999 waiting, a
        /// P-frame is dropped and a non-END I-frame still goes out.
        /// </summary>
        public void OnSendMediaObjectProc_Rec()
        {
            // Loop
            while (true)
            {
                m_SendMediaEvent_Rec.WaitOne(1, false);

                bool bLocked = false;
                try
                {
                    Monitor.Enter(m_LockSend_Rec, ref bLocked);
                    // 1 - x maps 0 to 1 and 1 to 0; after this, producers fill the other queue.
                    m_nQueSendIndex_Rec = 1 - m_nQueSendIndex_Rec;
                }
                finally
                {
                    if (bLocked)
                        Monitor.Exit(m_LockSend_Rec);
                }

                // This queue is no longer the fill queue, and only this thread flips the index, so
                // it is read and dequeued without the lock.
                while (m_QueSendMediaObj_Rec[1 - m_nQueSendIndex_Rec].Count > 0)
                {
                    MediaObj sendObj = m_QueSendMediaObj_Rec[1 - m_nQueSendIndex_Rec].Dequeue();
                    // Send to Process
                    if (sendObj != null)
                    {
                        // MediaQueue is full
                        if (m_QueSendMediaObj_Rec[m_nQueSendIndex_Rec].Count >= (MAX_MEDIAQUEUE_SIZE - 1))
                        {
                            if (sendObj.m_nMediaType == MEDIA_TYPE.VIDEO_IFRAME && sendObj.m_nFrameType != FRAME_TYPE.END)
                            {
                                if (SendMedia(sendObj, MEDIA_SESSION_TYPE.playback) < 0)
                                {
                                    // Failures are logged only while the control session is still
                                    // connected, so a dropped link does not log once per frame.
                                    if (m_bRecConnected)
                                    {
                                        NVRUtil.OutputDebugString(LIB_LEVEL.WARN, this, "[ERROR] OnSendMediaObjectProc_Rec() 2 Retry Timeout ");
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (SendMedia(sendObj, MEDIA_SESSION_TYPE.playback) < 0)
                            {
                                if (m_bRecConnected)
                                {
                                    NVRUtil.OutputDebugString(LIB_LEVEL.WARN, this, "[ERROR] OnSendMediaObjectProc_Rec() 2 Retry Timeout ");
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Backup sender thread with the same flip-and-drain scheme over the backup media session.
        /// It blocks on the event without a timeout, and logs every failed send whatever the
        /// connection state.
        /// </summary>
        public void OnSendMediaObjectProc_Backup()
        {
            // Loop
            while (true)
            {
                m_SendMediaEvent_Backup.WaitOne();

                bool bLocked = false;
                try
                {
                    Monitor.Enter(m_LockSend_Backup, ref bLocked);
                    m_nQueSendIndex_Backup = 1 - m_nQueSendIndex_Backup;
                }
                finally
                {
                    if (bLocked)
                        Monitor.Exit(m_LockSend_Backup);
                }


                while (m_QueSendMediaObj_Backup[1 - m_nQueSendIndex_Backup].Count > 0)
                {
                    MediaObj sendObj = m_QueSendMediaObj_Backup[1 - m_nQueSendIndex_Backup].Dequeue();
                    // Send to Process                
                    if (sendObj != null)
                    {
                        // MediaQueue is full
                        if (m_QueSendMediaObj_Backup[m_nQueSendIndex_Backup].Count >= (MAX_MEDIAQUEUE_SIZE - 1))
                        {
                            if (sendObj.m_nMediaType == MEDIA_TYPE.VIDEO_IFRAME && sendObj.m_nFrameType != FRAME_TYPE.END)
                            {
                                if (SendMedia(sendObj, MEDIA_SESSION_TYPE.backup) < 0)
                                {
                                    NVRUtil.OutputDebugString(LIB_LEVEL.WARN, this, "[ERROR] OnSendMediaObjectProc_Backup() 1 SendMedia fail");
                                }
                            }
                        }
                        else
                        {
                            if (SendMedia(sendObj, MEDIA_SESSION_TYPE.backup) < 0)
                            {
                                NVRUtil.OutputDebugString(LIB_LEVEL.WARN, this, "[ERROR] OnSendMediaObjectProc_Backup() 2 SendMedia fail");
                            }
                        }
                    }
                }
            }            
        }



        /// <summary>
        /// Playback receive thread: waits for a signal, flips the index and passes each drained
        /// frame to the application sink. If the live fill queue reaches 7999 during a drain, it
        /// clears that whole newer backlog and skips the current frame, so playback jumps forward
        /// rather than falling further behind.
        /// </summary>
        public void OnRecvMediaObjectProc_Playback()
        {
            // Loop
            while (true)
            {
                m_RecvMediaEvent_Playback.WaitOne();

                bool bLocked = false;
                try
                {
                    Monitor.Enter(m_LockRecv_Playback, ref bLocked);
                    m_nQueRecvIndex_Playback = 1 - m_nQueRecvIndex_Playback;
                }
                finally
                {
                    if (bLocked)
                        Monitor.Exit(m_LockRecv_Playback);
                }


                while (m_QueRecvMediaObj_Playback[1 - m_nQueRecvIndex_Playback].Count > 0)
                {
                    MediaObj recvObj = m_QueRecvMediaObj_Playback[1 - m_nQueRecvIndex_Playback].Dequeue();

                    // MediaQueue is full
                    if (m_QueRecvMediaObj_Playback[m_nQueRecvIndex_Playback].Count >= (MAX_MEDIAQUEUE_SIZE - 1))
                    {
                        // The lock is needed here because the fill queue is shared with the
                        // network receive path.
                        lock (m_LockRecv_Playback)
                            m_QueRecvMediaObj_Playback[m_nQueRecvIndex_Playback].Clear();
                        continue;
                    }

                    // Send to Process
                    IManInputSink sink = GetInputSink(MAN_TYPE.APPLICATION);
                    sink.OnMedia(recvObj);
                }
                // Pauses 10 ms when nothing new is waiting; a Set during the pause still makes the
                // next WaitOne return at once.
                if (m_QueRecvMediaObj_Playback[m_nQueRecvIndex_Playback].Count <= 0)
                {
                    Thread.Sleep(10);
                }
            }
        }
        #endregion

        #region Request Object Time 
        /// <summary>
        /// Timeout watcher thread, roughly every 5 s. It holds the list lock for one pass, ages
        /// each request against one captured time, answers requests past their limit through
        /// ResponseFromRecordService, and removes them after the pass. SEARCH, ADD_SCHEDULE and the
        /// two RESP commands use RECORD_REQ_TIMEOUT_DURATION_LONG; all others use
        /// RECORD_REQ_TIMEOUT_DURATION.
        /// </summary>
        private void OnReqObjWaitProc()
        {
            while (true)
            {
                try
                {
                    // Captured once per pass, so every entry's age is measured against the same
                    // instant.
                    DateTime dateTime = DateTime.Now;
                    List<RequestObjTime> delList = new List<RequestObjTime>();
                    bool bResponse = false;
                    bool bLocked = false;
                    try
                    {
                        Monitor.Enter(m_lstReqObjTime, ref bLocked);

                        foreach (RequestObjTime request in m_lstReqObjTime)
                        {
                            bResponse = false;
                            if(request != null)
                            {
                                RequestObj reqObj = request.m_ReqObj;
                                TimeSpan timeSpan = dateTime - request.m_nTime;
                                if(reqObj != null)
                                {
                                    switch (reqObj.m_nCommand)
                                    {
                                        case REQ_TYPE.CHECK_VERSION:
                                            if (timeSpan.TotalSeconds > DEF_NETWORK.RECORD_REQ_TIMEOUT_DURATION)
                                            {
                                                delList.Add(request);
                                                // A timed-out export or backup-info check is
                                                // answered NOERR; other CHECK_VERSION subcommands
                                                // get ERR_RECORD_TIMEOUT.
                                                if (reqObj.m_nSubCommand == SUB_REQ_TYPE.REC_FILE_EXPORT ||
                                                    reqObj.m_nSubCommand == SUB_REQ_TYPE.REC_BACKUP_INFO)
                                                {
                                                    reqObj.m_nResCode = RES_CODE.NOERR;
                                                    NVRUtil.OutputDebugString(LIB_LEVEL.WARN, this, string.Format("[ERROR] OnReqObjWaitProc() 1 - No Response from Record service. Return [NOERR]. SEQ[{0}] Command[{1}] SubCommand[{2}] RequestTime[{3}]", reqObj.m_nSeqID, reqObj.m_nCommand, reqObj.m_nSubCommand, (request.m_nTime).ToString()));
                                                }
                                                else
                                                {
                                                    reqObj.m_nResCode = RES_CODE.ERR_RECORD_TIMEOUT;
                                                    NVRUtil.OutputDebugString(LIB_LEVEL.WARN, this, string.Format("[ERROR] OnReqObjWaitProc() 2 - No Response from Record service. Return [ERR_RECORD_TIMEOUT]. SEQ[{0}] Command[{1}] SubCommand[{2}] RequestTime[{3}]", reqObj.m_nSeqID, reqObj.m_nCommand, reqObj.m_nSubCommand, (request.m_nTime).ToString()));
                                                }
                                                bResponse = true;
                                            }
                                            break;
                                        case REQ_TYPE.DEL_DISKINFO_NTELMEDIA_RESP:
                                        case REQ_TYPE.ADD_MEDIAMGRINFO_ALLRESET_RESP:
                                        case REQ_TYPE.SEARCH:
                                        case REQ_TYPE.ADD_SCHEDULE:
                                            // The long limit applies here, so a SEARCH older than
                                            // RECORD_REQ_TIMEOUT_DURATION but younger than
                                            // RECORD_REQ_TIMEOUT_DURATION_LONG stays pending.
                                            if (timeSpan.TotalSeconds > DEF_NETWORK.RECORD_REQ_TIMEOUT_DURATION_LONG)
                                            {
                                                delList.Add(request);
                                                NVRUtil.OutputDebugString(LIB_LEVEL.WARN, this, string.Format("[ERROR] OnReqObjWaitProc() 2 - No Response from Record service. Return [ERR_RECORD_TIMEOUT]. SEQ[{0}] Command[{1}] SubCommand[{2}] RequestTime[{3}]", reqObj.m_nSeqID, reqObj.m_nCommand, reqObj.m_nSubCommand, (request.m_nTime).ToString()));
                                                reqObj.m_nResCode = RES_CODE.ERR_RECORD_TIMEOUT;
                                                bResponse = true;
                                            }
                                            break;
                                        default:
                                            if (timeSpan.TotalSeconds > DEF_NETWORK.RECORD_REQ_TIMEOUT_DURATION)
                                            {
                                                delList.Add(request);
                                                NVRUtil.OutputDebugString(LIB_LEVEL.WARN, this, string.Format("[ERROR] OnReqObjWaitProc() 2 - No Response from Record service. Return [ERR_RECORD_TIMEOUT]. SEQ[{0}] Command[{1}] SubCommand[{2}] RequestTime[{3}]", reqObj.m_nSeqID, reqObj.m_nCommand, reqObj.m_nSubCommand, (request.m_nTime).ToString()));
                                                reqObj.m_nResCode = RES_CODE.ERR_RECORD_TIMEOUT;
                                                bResponse = true;
                                            }
                                            break;
                                    }
                                    if (bResponse == true)
                                    {
                                        // bDelete is false so ResponseFromRecordService does not
                                        // touch the list during this foreach; the entry is removed
                                        // from delList afterwards.
                                        ResponseFromRecordService(reqObj, false);
                                    }
                                }
                            }
                        }
                        // Removal is deferred because changing a List during foreach throws
                        // InvalidOperationException.
                        foreach(RequestObjTime del in delList)
                        {
                            m_lstReqObjTime.Remove(del);
                        }
                    }
                    finally
                    {
                        if (bLocked)
                            Monitor.Exit(m_lstReqObjTime);
                    }

                    // The sleep is outside the lock, so Request can add entries between passes.
                    Thread.Sleep(5000);

                }
                catch (Exception ex)
                {
                    NVRUtil.OutputDebugString(LIB_LEVEL.ERR, this, string.Format("[EXCEPTION] OnReqObjWaitProc() ex[{0}]", ex));
                }

            }
        }

        /// <summary>
        /// Empties the pending-request list during teardown. Version checks for file export, backup
        /// info or file delete are answered NOERR straight to their popped requestor; every other
        /// pending request is only logged and never answered. Exceptions are logged rather than
        /// passed to RecordServiceStop.
        /// </summary>
        private void ClearReqObjWait()
        {
            bool bLocked = false;
            try
            {                
                try
                {
                    Monitor.Enter(m_lstReqObjTime, ref bLocked);

                    foreach (RequestObjTime request in m_lstReqObjTime)
                    {
                        if(request != null)
                        {
                            RequestObj reqObj = request.m_ReqObj;
                            // && binds tighter than ||, so this reads (CHECK_VERSION and export or
                            // backup-info) or (CHECK_VERSION and file delete).
                            if (reqObj.m_nCommand == REQ_TYPE.CHECK_VERSION && (reqObj.m_nSubCommand == SUB_REQ_TYPE.REC_FILE_EXPORT || reqObj.m_nSubCommand == SUB_REQ_TYPE.REC_BACKUP_INFO) ||
                                reqObj.m_nCommand == REQ_TYPE.CHECK_VERSION && reqObj.m_nSubCommand == SUB_REQ_TYPE.REC_FILE_DELETE)
                            {
                                NVRUtil.OutputDebugString(LIB_LEVEL.WARN, this, string.Format("[ERROR] ClearReqObjWait() 1 - No Response from Record service. Return NoErr. SEQ[{0}] Command[{1}] SubCommand[{2}]", reqObj.m_nSeqID, reqObj.m_nCommand, reqObj.m_nSubCommand));
                                reqObj.m_nResCode = RES_CODE.NOERR;
                                // NA is the starting value and marks "no requestor"; a response
                                // goes out only when the pop succeeds and yields a real type.
                                MAN_TYPE manType = MAN_TYPE.NA;
                                UInt32 reqSeq = 0;

                                if (reqObj.PopRequestor(ref manType, ref reqSeq) >= 0)
                                {
                                    if (manType != MAN_TYPE.NA)
                                    {
                                        IManInputSink sink = GetInputSink(manType);
                                        sink.OnResponse(reqObj);
                                    }
                                }
                            }
                            else
                            {
                                NVRUtil.OutputDebugString(LIB_LEVEL.WARN, this, string.Format("[ERROR] ClearReqObjWait() 2 - No Response from Record service. SEQ[{0}] Command[{1}] SubCommand[{2}]", reqObj.m_nSeqID, reqObj.m_nCommand, reqObj.m_nSubCommand));
                            }
                        }                        
                    }
                    // Cleared inside the lock after the foreach, so no entry survives the
                    // teardown.
                    m_lstReqObjTime.Clear();
                }
                finally
                {
                    if (bLocked)
                        Monitor.Exit(m_lstReqObjTime);
                }

                Thread.Sleep(10);
            }
            catch (Exception ex)
            {
                NVRUtil.OutputDebugString(LIB_LEVEL.ERR, this, string.Format("[EXCEPTION] ClearReqObjWait() ex[{0}]", ex));
            }
        }
        #endregion

        #region Common Method
        #region Common Network Send 
        /// <summary>
        /// Queues a control object only if it is non-null, the control session is connected and
        /// fewer than 640 objects wait, and returns whether it was queued. Every caller in this
        /// class ignores the result, so a refused object is dropped without notice.
        /// </summary>
        private bool EnqueueSendControlObj(BaseObj ReqObj)
        {
            bool bRet = false;
            bool bLocked = false;
            if (ReqObj != null && m_bRecConnected)
            {
                try
                {
                    Monitor.Enter(m_QueSendControlObj, ref bLocked);

                    if (m_QueSendControlObj.Count < MAX_CONTROLQUEUE_SIZE)
                    {
                        m_QueSendControlObj.Enqueue(ReqObj);
                        bRet = true;
                    }
                }
                finally
                {
                    if (bLocked)
                        Monitor.Exit(m_QueSendControlObj);
                }
            }
            return bRet;
        }

        /// <summary>
        /// Takes the same monitor as the sender thread, so a clear cannot interleave with a
        /// dequeue.
        /// </summary>
        private void ClearQueSendControlObj()
        {
            bool bLocked = false;
            try
            {
                Monitor.Enter(m_QueSendControlObj, ref bLocked);
                m_QueSendControlObj.Clear();
            }
            finally
            {
                if (bLocked)
                    Monitor.Exit(m_QueSendControlObj);
            }
        }
        #endregion
        #region Other
        /// <summary>
        /// Forwards a recorder event to the application sink; if no sink is registered, the event
        /// is only written to the console.
        /// </summary>
        public void EventFromRecordService(EventObj EvtObj)
        {
            IManInputSink sink = null;

            if ((sink = GetInputSink(MAN_TYPE.APPLICATION)) == null)
            {
                Console.WriteLine("EvtObj Error{0}", EvtObj.m_nCommand);
                return;
            }

            sink.OnEvent(EvtObj);
        }

        /// <summary>
        /// Delivers a response to whoever pushed the top requestor entry and keeps the media
        /// registry in step. bDelete is true for real recorder responses, removing their pending
        /// entry by sequence id. It is false on the offline and timeout paths, where the entry was
        /// never added or is removed by the watcher.
        /// </summary>
        public void ResponseFromRecordService(RequestObj ReqObj, bool bDelete = true)
        {
            if (bDelete)
            {
                DeleteReqObjTimeList(ReqObj);
            }

            switch (ReqObj.m_nCommand)
            {
                case REQ_TYPE.VIDEO_START:
                case REQ_TYPE.VIDEO_START_WITHTIME:
                    {
                        // Registration does not look at m_nResCode, so a failed or timed-out start
                        // still enters m_MediaCenter when its data is a MediaReq; a non-MediaReq
                        // entry gets no response at all.
                        MediaReq media = ReqObj.m_lstData[0] as MediaReq;
                        if (media != null)
                        {
                            m_MediaCenter.AddUnit(ref media);

                            // DEFAULT marks "no requestor"; the response is routed only when the
                            // pop succeeds and returns another type.
                            MAN_TYPE man = MAN_TYPE.DEFAULT;
                            UInt32 reqSeq = 0;

                            if (ReqObj.PopRequestor(ref man, ref reqSeq) >= 0)
                            {
                                if (man != MAN_TYPE.DEFAULT)
                                {
                                    IManInputSink sink = GetInputSink(man);
                                    sink.OnResponse(ReqObj);
                                }
                            }
                        }
                    }
                    break;
                case REQ_TYPE.VIDEO_STOP:
                case REQ_TYPE.VIDEO_STOP_WITHTIME:
                    {
                        MediaReq media = ReqObj.m_lstData[0] as MediaReq;
                        if (media != null)
                        {
                            // Streams are removed by video UID, the same key VIDEO_STOP uses in
                            // RequestFromRecordService.
                            m_MediaCenter.DeleteUnit(media.m_nVideoUID);
                            MAN_TYPE man = MAN_TYPE.DEFAULT;
                            UInt32 reqSeq = 0;

                            if (ReqObj.PopRequestor(ref man, ref reqSeq) >= 0)
                            {
                                if (man != MAN_TYPE.DEFAULT)
                                {
                                    IManInputSink sink = GetInputSink(man);
                                    sink.OnResponse(ReqObj);
                                }
                            }
                        }
                    }
                    break;
                case REQ_TYPE.DEL_DISKINFO_NTELMEDIA_RESP:
                case REQ_TYPE.ADD_MEDIAMGRINFO_ALLRESET_RESP:
                    {
                        MAN_TYPE man = MAN_TYPE.DEFAULT;
                        UInt32 reqSeq = 0; 
                        
                        if (ReqObj.PopRequestor(ref man, ref reqSeq) >= 0)
                        {
                            if(man != MAN_TYPE.DEFAULT)
                            {
                                IManInputSink sink = GetInputSink(man);
                                sink.OnResponse(ReqObj);    
                                // return here has the same effect as the break below.
                                return;
                            }
                        }
                    }
                    break;
                case REQ_TYPE.STORAGE_CLEANUP_START:
                case REQ_TYPE.STORAGE_CLEANUP_STOP:
                    {
                        MAN_TYPE man = MAN_TYPE.DEFAULT;
                        UInt32 reqSeq = 0;
                        
                        // In this branch the pop result is not checked and the sink is called
                        // whatever type comes back.
                        ReqObj.PopRequestor(ref man, ref reqSeq);

                        IManInputSink sink = GetInputSink(man);
                        sink.OnResponse(ReqObj);

                    }
                    break;
                default:
                    {
                        MAN_TYPE man = MAN_TYPE.DEFAULT;
                        UInt32 reqSeq = 0;
                        
                        if (ReqObj.PopRequestor(ref man, ref reqSeq) >= 0)
                        {
                            if(man != MAN_TYPE.DEFAULT)
                            {
                                IManInputSink sink = GetInputSink(man);
                                // Only this branch tests the sink for null before calling it.
                                if (sink != null)
                                {
                                    sink.OnResponse(ReqObj);
                                }                               
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Handles start and stop requests initiated by the recorder: updates m_MediaCenter, pushes
        /// this manager with a fresh sequence id and forwards the request to the application. Other
        /// commands are ignored.
        /// </summary>
        public void RequestFromRecordService(RequestObj ReqObj)
        {
            switch (ReqObj.m_nCommand)
            {
                case REQ_TYPE.VIDEO_START:
                case REQ_TYPE.VIDEO_START_WITHTIME:
                    {
                        MediaReq media = ReqObj.m_lstData[0] as MediaReq;
                        if (media != null)
                        {
                            m_MediaCenter.AddUnit(ref media);

                            IManInput Input = GetInput(MAN_TYPE.APPLICATION);

                            ReqObj.PushRequestor(MAN_TYPE.RECORD_MAN_IF, GetNextSeqID());
                            Input.Request(ReqObj);
                        }
                    }
                    break;
                case REQ_TYPE.VIDEO_STOP:
                case REQ_TYPE.VIDEO_STOP_WITHTIME:
                    {
                        MediaReq media = ReqObj.m_lstData[0] as MediaReq;
                        if (media != null)
                        {
                            m_MediaCenter.DeleteUnit(media.m_nVideoUID);

                            IManInput Input = GetInput(MAN_TYPE.APPLICATION);
                            ReqObj.PushRequestor(MAN_TYPE.RECORD_MAN_IF, GetNextSeqID());
                            Input.Request(ReqObj);
                        }
                    }
                    break;
                default:
                    {
                        break;
                    }
            }
        }
        #endregion

        #region Network send method
        /// <summary>
        /// Serializes and sends on the control session. A missing session counts as a failure, and
        /// the result updates the per-period control counters.
        /// </summary>
        private bool SendControl(BaseObj baseObj)
        {
            bool bRet = false;
            byte[] bytes = ObjectConvert.GetSendData(baseObj);

            ControlSession ctrlSess = m_SessCenter.GetControlSession() as ControlSession;
            if (ctrlSess != null)
            {
                bRet = ctrlSess.Send(bytes);
            }

            if (bRet)
            {
                m_SendCount_Control++;
            }
            else
            {
                m_SendFailCount_Control++;
            }

            return bRet;
        }

        /// <summary>
        /// Serializes and sends on the chosen media session, returning that session's result. It
        /// returns -1 when the session is missing or serialization yields null; callers treat any
        /// negative value as failure.
        /// </summary>
        private int SendMedia(BaseObj baseObj, MEDIA_SESSION_TYPE type)
        {
            byte[] bytes = ObjectConvert.GetSendData(baseObj);

            MediaSession mediaSess = m_SessCenter.GetMediaSession(type) as MediaSession;

            if (mediaSess != null && bytes != null)
            {
                return mediaSess.Send(bytes);
            }

            return -1;
        }

        #region RequestObjTime
        /// <summary>
        /// Records a request with its queue time so OnReqObjWaitProc can time it out; HEARTBEAT is
        /// never recorded.
        /// </summary>
        void AddReqObjTimeList(RequestObj ReqObj)
        {
            bool bLocked = false;
            try
            {
                Monitor.Enter(m_lstReqObjTime, ref bLocked);
                if (ReqObj.m_nCommand != REQ_TYPE.HEARTBEAT)
                {
                    m_lstReqObjTime.Add(new RequestObjTime(ReqObj, DateTime.Now));
                }                
            }
            finally
            {
                if (bLocked)
                    Monitor.Exit(m_lstReqObjTime);
            }
        }

        /// <summary>
        /// Removes every pending entry whose sequence id matches the response, duplicates included;
        /// removal is deferred past the foreach for the same reason as in the watcher.
        /// </summary>
        void DeleteReqObjTimeList(RequestObj ReqObj)
        {
            List<RequestObjTime> delList = new List<RequestObjTime>();
            bool bLocked = false;
            try
            {
                Monitor.Enter(m_lstReqObjTime, ref bLocked);

                foreach (RequestObjTime request in m_lstReqObjTime)
                {
                    RequestObj reqObj = request.m_ReqObj;
                    if(reqObj != null)
                    {
                        if (reqObj.m_nSeqID == ReqObj.m_nSeqID)
                        {
                            delList.Add(request);
                        }
                    }
                }
                foreach (RequestObjTime del in delList)
                {
                    m_lstReqObjTime.Remove(del);
                }
            }
            finally
            {
                if (bLocked)
                    Monitor.Exit(m_lstReqObjTime);
            }
        }

        #endregion

        #endregion
        #endregion
    }
}
