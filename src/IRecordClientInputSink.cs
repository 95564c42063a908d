/*
 * Forwards responses, events and media from the manager to whichever client input was last handed
 * in through AcceptInput, and tags itself with the client type given at construction. Each
 * forwarding call returns what that input returns.
 */
using CommonLib;
using CommonLib.IManager;

namespace DllStrgRecordMan
{
    /// <summary>
    /// The manager's way out to a client of one type: through the input that client handed in.
    /// </summary>
    public class IRecordClientInputSink : IManInputSink
    {
        BaseMan m_Man = null;
        MAN_TYPE m_nManType;
        IManInput m_Input = null;

        public MAN_TYPE ManType { get { return m_nManType; } }

        public IManInput Input { get { return m_Input; } }

        public IRecordClientInputSink(BaseMan man, MAN_TYPE type)
        {
            m_Man = man;
            m_nManType = type;
        }

        /// <summary>
        /// A later call replaces the earlier input. This must come before any forwarding call,
        /// since all of them call through m_Input.
        /// </summary>
        public int AcceptInput(IManInput Input)
        {
            m_Input = Input;
            return 0;
        }

        public int OnResponse(RequestObj ReqObj)
        {
            return m_Input.OnResponse(ReqObj);
        }

        public int OnEvent(EventObj EvtObj)
        {
            return m_Input.OnEvent(EvtObj);
        }

        public int OnMedia(MediaObj MediaObject)
        {
            return m_Input.OnMedia(MediaObject);
        }
    }
}
