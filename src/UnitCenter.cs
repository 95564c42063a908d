/*
 * Stores units in a dictionary keyed by m_nUID, plus a separate list for Holiday units; each
 * collection is guarded by a lock on itself. Holidays always go to the list and are not looked up
 * by UID, so the lookups in GetUnit, GetUnits, DeleteUnit and UpdateUnit see only dictionary
 * units. Adding an existing UID turns into delete-then-add, and units with UID 0 that are not
 * holidays are not stored. Exceptions are traced and swallowed rather than thrown.
 */
using CommonLib;
using CommonLib.Control;
using CommonLib.Units;
using CommonUtil;
using NetServerLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace DllStrgRecordMan
{
    public class UnitCenter : BaseObj
    {
        /// <summary>
        /// Created once when the type is initialised; the constructor stays public, so other
        /// instances can also exist.
        /// </summary>
        protected static UnitCenter m_Instance = new UnitCenter();

        Dictionary<uint, Unit> m_lstUnit = null;
        /// <summary>
        /// A list, not a map, so equal holidays can be added more than once.
        /// </summary>
        List<Unit> m_lstHoliday = null;

        public UnitCenter()
        {
            m_lstUnit = new Dictionary<uint, Unit>();
            m_lstHoliday = new List<Unit>();
        }

        /// <summary>
        /// Returns keyed units followed by holidays, each read under its lock.
        /// </summary>
        public List<Unit> ToList()
        {
            List<Unit> list;
            lock (m_lstUnit)
                list = m_lstUnit.Values.ToList();
            // The two locks are taken one after the other, so the result can mix states from
            // slightly different moments.
            lock (m_lstHoliday)
                list.AddRange(m_lstHoliday);
            return list;
        }

        public Unit GetUnit(uint nUID)
        {
            try
            {
                lock (m_lstUnit)
                {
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

        public List<Unit> GetUnits(Type type)
        { 
            List<Unit> ret = null;

            lock (m_lstUnit)
            {
                ret = m_lstUnit.Where(kv =>
                {
                    // The comparison is on the exact type, so units of a subclass of the given
                    // type are not returned. When nothing matches, the result is an empty list,
                    // not null.
                    return kv.Value.GetType() == type;
                }).Select(kv =>
                {
                    return kv.Value;
                }).ToList();
            }

            return ret;
        }

        public virtual void UpdateUnit(Unit unit)
        {
            // A Holiday with a nonzero UID passes this check and, because the dictionary lookup
            // misses, is appended to the holiday list again.
            if (unit.m_nUID == 0)
                return;

            try
            {
                lock (m_lstUnit)
                {
                    Unit tmp = GetUnit(unit.m_nUID);
                    if (tmp == null)
                    {
                        AddUnit(ref unit);
                    }
                    else
                    {
                        DeleteUnit(unit.m_nUID);
                        AddUnit(ref unit);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[EXCEPTION] SystemMan.UpdateObject() " + e.Message);
            }
        }

        public void AddUnit(ref Unit unit)
        {
            try
            {
                // Holidays skip the UID check, so a holiday with UID 0 is still stored.
                if (unit.GetType() == typeof(Holiday))
                {
                    lock (m_lstHoliday)
                    {
                        m_lstHoliday.Add(unit);
                    }
                }
                else if (unit.m_nUID != 0)
                {
                    lock (m_lstUnit)
                    {
                        // For a UID already present, UpdateUnit removes the old entry and calls
                        // back into AddUnit, which then finds the key free and adds it. For
                        // example, two adds with UID 7 leave one entry holding the second unit.
                        if (GetUnit(unit.m_nUID) != null)
                        {
                            UpdateUnit(unit);
                            return;
                        }

                        m_lstUnit.Add(unit.m_nUID, unit);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[EXCEPTION] SystemMan.AddObject() " + e.Message);
            }
        }

        public virtual void DeleteUnit(uint nUID)
        {
            try
            {
                lock (m_lstUnit)
                {
                    Unit unit = GetUnit(nUID);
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

        /// <summary>
        /// The Holiday branch clears the list under its lock. Other types are collected
        /// first and then removed, so the dictionary is not modified while it is being enumerated.
        /// </summary>
        public virtual void DeleteUnits(Type type)
        {
            try
            {
                if (type == typeof(Holiday))
                {
                    lock (m_lstHoliday)
                        m_lstHoliday.Clear();
                }
                else
                {
                    lock (m_lstUnit)
                    {
                        // GetUnits and DeleteUnit re-enter the lock on the dictionary, which C#
                        // allows from the same thread.
                        List<Unit> list = GetUnits(type);
                        if (list != null)
                        {
                            foreach (Unit unit in list)
                            {
                                if (unit.m_nUID != 0)
                                    DeleteUnit(unit.m_nUID);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[EXCEPTION] UnitCenter.DeleteUnits() " + e.Message);
            }
        }
    }
}
