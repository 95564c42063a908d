using CommonLib;
using CommonLib.IManager;

namespace DllStrgRecordMan
{
    /// <summary>
    /// The manager's input for a client of one type: whatever the client calls goes to the manager.
    /// </summary>
    public class RecordClientInput : IManInput
    {
        BaseMan m_Man = null;
        MAN_TYPE m_nManType;

        public MAN_TYPE ManType { get { return m_nManType; } }

        public RecordClientInput(BaseMan man, MAN_TYPE type)
        {
            m_Man = man;
            m_nManType = type;
        }

        public int Request(RequestObj ReqObj)
        {
            return m_Man.Request(ReqObj);
        }

        public int OnResponse(RequestObj ReqObj)
        {
            return m_Man.OnResponse(ReqObj);
        }

        public int OnEvent(EventObj EvtObj)
        {
            return m_Man.OnEvent(EvtObj);
        }

        public int OnMedia(MediaObj MediaObject)
        {
            return m_Man.OnMedia(MediaObject);
        }
    }
}
