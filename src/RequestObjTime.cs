/*
 * Pairs a RequestObj with a DateTime in a plain holder whose two fields are public.
 */
using CommonLib;
using System;

namespace DllStrgRecordMan
{
    public class RequestObjTime
    {
        public RequestObj m_ReqObj = null;
        public DateTime m_nTime;

        public RequestObjTime(RequestObj ReqObj, DateTime nTime)
        {
            m_ReqObj = ReqObj;
            m_nTime = nTime;
        }
    }
}
