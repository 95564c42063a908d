// Stand-in for the outside CommonLib library: the serializable messages and units, with the
// fields that the manager, the example and the recording-service stand-in read.
using System;
using System.Collections.Generic;
using CommonLib.Control;

namespace CommonLib
{
    [Serializable]
    public class BaseObj
    {
        public BASE_OBJ_TYPE m_nBaseType = BASE_OBJ_TYPE.NONE;
    }

    [Serializable]
    public class RequestObj : BaseObj
    {
        public REQ_TYPE m_nCommand = REQ_TYPE.NONE;
        public SUB_REQ_TYPE m_nSubCommand = SUB_REQ_TYPE.NONE;
        public RES_CODE m_nResCode = RES_CODE.NOERR;
        public uint m_nSeqID = 0;
        public List<BaseObj> m_lstData = new List<BaseObj>();

        // Who asked, innermost first: each hop pushes itself and the answer pops it again.
        List<KeyValuePair<MAN_TYPE, uint>> m_lstRequestor = new List<KeyValuePair<MAN_TYPE, uint>>();

        public RequestObj()
        {
            m_nBaseType = BASE_OBJ_TYPE.REQUEST_OBJ;
        }

        public void PushRequestor(MAN_TYPE manType, uint nSeqID)
        {
            m_lstRequestor.Add(new KeyValuePair<MAN_TYPE, uint>(manType, nSeqID));
        }

        /// <summary>Takes the last requestor off; -1 when there is none, else how many remain.</summary>
        public int PopRequestor(ref MAN_TYPE manType, ref uint nSeqID)
        {
            if (m_lstRequestor.Count == 0)
                return -1;

            KeyValuePair<MAN_TYPE, uint> last = m_lstRequestor[m_lstRequestor.Count - 1];
            m_lstRequestor.RemoveAt(m_lstRequestor.Count - 1);
            manType = last.Key;
            nSeqID = last.Value;
            return m_lstRequestor.Count;
        }

        public MAN_TYPE PeekLastManType()
        {
            return m_lstRequestor.Count == 0 ? MAN_TYPE.NA : m_lstRequestor[m_lstRequestor.Count - 1].Key;
        }

        public RequestObj Copy()
        {
            RequestObj copy = (RequestObj)MemberwiseClone();
            copy.m_lstData = new List<BaseObj>(m_lstData);
            copy.m_lstRequestor = new List<KeyValuePair<MAN_TYPE, uint>>(m_lstRequestor);
            return copy;
        }
    }

    [Serializable]
    public class EventObj : BaseObj
    {
        public EVENT_TYPE m_nCommand = EVENT_TYPE.NONE;
        public uint m_nUID = 0;
        public int m_nParam = 0;

        public EventObj()
        {
            m_nBaseType = BASE_OBJ_TYPE.EVENT_OBJ;
        }
    }

    [Serializable]
    public class MediaObj : BaseObj
    {
        public STREAM_TYPE m_nStreamType = STREAM_TYPE.VIDEO;
        public MEDIA_TYPE m_nMediaType = MEDIA_TYPE.NONE;
        public FRAME_TYPE m_nFrameType = FRAME_TYPE.NONE;
        public uint m_nUID = 0;
        public byte[] m_Data = new byte[0];

        public MediaObj()
        {
            m_nBaseType = BASE_OBJ_TYPE.MEDIA_OBJ;
        }
    }
}

namespace CommonLib.Control
{
    [Serializable]
    public class MediaReq : BaseObj
    {
        public STREAM_TYPE m_nStreamType = STREAM_TYPE.VIDEO;
        public uint m_nUID = 0;
        public uint m_nParentUID = 0;
        public uint m_nVideoUID = 0;
        public uint m_nMediaID = 0;
    }

    [Serializable]
    public class NicInfo
    {
        public string m_strIPAddress = "";
    }

    [Serializable]
    public class NetworkInfo : BaseObj
    {
        public List<NicInfo> m_lstNicInfo = new List<NicInfo>();
        public int m_nRecordControlPort = 0;
        public int m_nRecordMediaPort = 0;

        public NetworkInfo Copy()
        {
            NetworkInfo copy = (NetworkInfo)MemberwiseClone();
            copy.m_lstNicInfo = m_lstNicInfo.ConvertAll(nic => new NicInfo { m_strIPAddress = nic.m_strIPAddress });
            return copy;
        }
    }

    [Serializable]
    public class User : BaseObj
    {
        public string m_strPassword = "";

        public User Copy()
        {
            return (User)MemberwiseClone();
        }
    }
}

namespace CommonLib.Units
{
    [Serializable]
    public class Unit : BaseObj
    {
        public uint m_nUID = 0;
        public UNIT_TYPE m_nType = UNIT_TYPE.NONE;
    }

    [Serializable]
    public class Holiday : Unit
    {
        public Holiday()
        {
            m_nType = UNIT_TYPE.SGROUP;
        }
    }
}
