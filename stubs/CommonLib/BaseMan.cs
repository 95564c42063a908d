// Stand-in for the outside CommonLib library: the manager base and the input interfaces through
// which a host and its managers reach each other.
using System.Collections.Generic;
using System.Threading;

namespace CommonLib.IManager
{
    /// <summary>The way into a manager, for a client of ManType.</summary>
    public interface IManInput
    {
        MAN_TYPE ManType { get; }
        int Request(RequestObj ReqObj);
        int OnResponse(RequestObj ReqObj);
        int OnEvent(EventObj EvtObj);
        int OnMedia(MediaObj MediaObject);
    }

    /// <summary>A manager's way out to one client of ManType, through the input that client handed in.</summary>
    public interface IManInputSink
    {
        MAN_TYPE ManType { get; }
        IManInput Input { get; }
        int AcceptInput(IManInput Input);
        int OnResponse(RequestObj ReqObj);
        int OnEvent(EventObj EvtObj);
        int OnMedia(MediaObj MediaObject);
    }

    public abstract class BaseMan
    {
        public MAN_TYPE m_nManType = MAN_TYPE.NA;
        public SERVICE_STATUS m_nStatus = SERVICE_STATUS.STOP;
        protected List<IManInput> m_lstInput = new List<IManInput>();
        protected List<IManInputSink> m_lstInputSink = new List<IManInputSink>();

        int m_nSeqID = 0;

        public SERVICE_STATUS Status { get { return m_nStatus; } }

        public abstract int StartService();
        public abstract int StopService();
        public abstract int PauseService();
        public abstract int ContinueService();
        public abstract int AcceptInput(IManInput Input);
        public abstract int Request(RequestObj ReqObj);
        public abstract int OnResponse(RequestObj ReqObj);
        public abstract int OnEvent(EventObj EvtObj);
        public abstract int OnMedia(MediaObj MediaObject);

        public uint GetNextSeqID()
        {
            return (uint)Interlocked.Increment(ref m_nSeqID);
        }

        /// <summary>This manager's own input for a client of the given type, for the host to call.</summary>
        public IManInput GetManInput(MAN_TYPE type)
        {
            lock (m_lstInput)
                return m_lstInput.Find(input => input.ManType == type);
        }

        public IManInputSink GetInputSink(MAN_TYPE type)
        {
            lock (m_lstInputSink)
                return m_lstInputSink.FindLast(sink => sink.ManType == type);
        }

        public IManInput GetInput(MAN_TYPE type)
        {
            IManInputSink sink = GetInputSink(type);
            return sink == null ? null : sink.Input;
        }
    }
}
