// Stand-in for the outside CommonUtil library: only the members that the manager, the example
// and the recording-service stand-in call.
using System;

namespace CommonUtil
{
    public enum LIB_LEVEL { INFO, GOOD, WARN, ERR, PERF }

    public enum ILevel { LV_INFO, LV_ERROR }

    public static class NVRUtil
    {
        static readonly object m_Lock = new object();

        public static void OutputDebugString(string msg)
        {
            Write("INFO", null, msg);
        }

        public static void OutputDebugString(LIB_LEVEL level, object sender, string msg)
        {
            Write(level.ToString(), sender, msg);
        }

        public static void OutputDebugString(ILevel level, object sender, string msg)
        {
            Write(level.ToString(), sender, msg);
        }

        // One line a call on standard error, so that a host's own output stays apart.
        static void Write(string level, object sender, string msg)
        {
            string line = String.Format("[{0:HH:mm:ss.fff}] {1} {2}: {3}", DateTime.Now, level,
                sender == null ? "-" : sender.GetType().Name, (msg ?? "").TrimEnd('\n'));
            lock (m_Lock)
            {
                Console.Error.WriteLine(line);
            }
        }
    }

    public static class Win32API
    {
        /// <summary>Milliseconds from one tick count to a later one, across wraparound.</summary>
        public static uint GetTickDiff(uint start, uint end)
        {
            return unchecked(end - start);
        }
    }
}
