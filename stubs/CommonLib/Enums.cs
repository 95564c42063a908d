// Stand-in for the outside CommonLib library: the enums and constants with the members that the
// manager, the example and the recording-service stand-in name.
namespace CommonLib
{
    public enum REQ_TYPE
    {
        NONE, HEARTBEAT, ADD_UNIT, DELETE_UNIT, UPDATE_UNIT, CHECK_VERSION, SEARCH, ADD_SCHEDULE,
        VIDEO_START, VIDEO_STOP, VIDEO_START_WITHTIME, VIDEO_STOP_WITHTIME,
        RECORD_SERVICE_CONNECT, RECORD_SERCVICE_CONNECT_STOP, RECORD_SERCVICE_SERVER_LOGIN,
        REQ_RCV_CONTROL, SEND_POLLING_INFO, STORAGE_CLEANUP_START, STORAGE_CLEANUP_STOP,
        DEL_DISKINFO_NTELMEDIA_RESP, ADD_MEDIAMGRINFO_ALLRESET_RESP
    }

    public enum SUB_REQ_TYPE { NONE, REC_FILE_EXPORT, REC_BACKUP_INFO, REC_FILE_DELETE }

    public enum RES_CODE { NOERR, ERR_RECORD_NOTCONNECT, ERR_RECORD_TIMEOUT, ERR_APPSERVER_PARAM }

    public enum EVENT_TYPE { NONE, SERVICE_STOP, UNIT_STATUS_MODIFIED, UNIT_DEL_LOCK, UNIT_DEL_UNLOCK }

    public enum STREAM_TYPE
    {
        VIDEO, EVENT, BACKUP_VIDEO, BACKUP_EVENT, FROMBACCAMEVENT,
        PLAYBACK_VIDEO, PLAYBACK_EVENT, PLAYBACK_EXPORT
    }

    public enum MEDIA_TYPE { NONE, VIDEO_IFRAME }

    public enum FRAME_TYPE { NONE, END }

    public enum MAN_TYPE { NA, DEFAULT, APPLICATION, RECORD_MAN_IF, RECORD_SERVICE }

    public enum UNIT_TYPE { NONE, DEVICE, CHANNEL, VIDEO, BACKUP, BACKUPED, SGROUP }

    public enum BASE_OBJ_TYPE { NONE, REQUEST_OBJ, EVENT_OBJ, MEDIA_OBJ }

    public enum SERVICE_STATUS { STOP, RUN, PAUSE }

    public enum RECORD_SUB_FAIL { SRVR_STOP }

    public enum SESSION_STAT { STAT_INIT, STAT_CONNECTING, STAT_CONNECTED, STAT_DISCONNECTING, STAT_DISCONNECTED }

    public enum ERROR_CODE { ERR_THREAD_FORCE_STOP = -1 }

    public static class DEF_NETWORK
    {
        public const uint DEF_SEND_BUFFER_SIZE = 1024 * 1024;
        public const uint DEF_RECV_BUFFER_SIZE = 1024 * 1024;
        // ms; the control link counts as expired after ten of these without a packet
        public const uint HEARTBEAT_TIME = 1000;
        // seconds
        public const int RECORD_REQ_TIMEOUT_DURATION = 2;
        public const int RECORD_REQ_TIMEOUT_DURATION_LONG = 8;
    }
}
