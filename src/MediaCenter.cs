/*
 * Keeps media requests in a dictionary keyed by m_nVideoUID, and every access takes a lock on that
 * dictionary. Add and update both end in a replace: adding a key that already exists calls
 * UpdateUnit, which deletes the old entry and adds the new one. Requests with a video UID of 0 are
 * not stored. Exceptions are written to Trace and swallowed, so callers see only null or no
 * change.
 */
using CommonLib;
using CommonLib.Control;
using CommonUtil;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace DllStrgRecordMan
{
    public class MediaCenter : BaseObj
    {
        /// <summary>
        /// The dictionary is also the lock object; C# locks are re-entrant, so the methods below
        /// can call each other while holding it.
        /// </summary>
        Dictionary<uint, MediaReq> m_lstUnit = null;

        public MediaCenter()
        {
            m_lstUnit = new Dictionary<uint, MediaReq>();
        }

        /// <summary>
        /// Snapshot of the values, taken under the lock.
        /// </summary>
        public List<MediaReq> ToList()
        {
            lock (m_lstUnit)
                return m_lstUnit.Values.ToList();
        }

        public MediaReq GetUnit(uint nUID)
        {
            try
            {
                lock (m_lstUnit)
                {
                    // Absent keys and exceptions both yield null, so null does not tell the two
                    // apart.
                    if (m_lstUnit.ContainsKey(nUID))
                    {
                        return m_lstUnit[nUID];
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[EXCEPTION] SystemMan.GetUnitWithUID() " + e.Message);
                return null;
            }

            return null;
        }

        public virtual void UpdateUnit(MediaReq unit)
        {
            if (unit.m_nVideoUID == 0)
                return;

            try
            {
                lock (m_lstUnit)
                {
                    // Example: with key 5 stored and a new request with key 5, the else branch
                    // removes the old entry before adding the new one, so Dictionary.Add does not
                    // throw on the duplicate key.
                    MediaReq tmp = GetUnit(unit.m_nVideoUID);
                    if (tmp == null)
                    {
                        AddUnit(ref unit);
                    }
                    else
                    {
                        DeleteUnit(unit.m_nVideoUID);
                        AddUnit(ref unit);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[EXCEPTION] SystemMan.UpdateObject() " + e.Message);
            }
        }

        public void AddUnit(ref MediaReq unit)
        {
            try
            {
                if (unit.m_nVideoUID != 0)
                {
                    lock (m_lstUnit)
                    {
                        // A duplicate key is routed to UpdateUnit, whose delete leaves the key
                        // free for the nested AddUnit, so the recursion ends after one round.
                        if (GetUnit(unit.m_nVideoUID) != null)
                        {
                            UpdateUnit(unit);
                            return;
                        }

                        m_lstUnit.Add(unit.m_nVideoUID, unit);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[EXCEPTION] SystemMan.AddObject() " + e.Message);
            }
        }

        public virtual void DeleteUnitAll()
        {
            try
            {
                lock (m_lstUnit)
                {
                    m_lstUnit.Clear();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[EXCEPTION] SystemMan.DeleteObject() " + e.Message);
            }
        }

        public virtual void DeleteUnit(uint nUID)
        {
            try
            {
                lock (m_lstUnit)
                {
                    MediaReq unit = GetUnit(nUID);
                    // Deleting an absent key does nothing.
                    if (unit == null)
                        return;

                    m_lstUnit.Remove(nUID);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[EXCEPTION] SystemMan.DeleteObject() " + e.Message);
            }
        }
    }
}
