using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Example;
using RecordServiceStub;
using Xunit.Sdk;

namespace Tests
{
    /// <summary>
    /// Runs a test body in an application domain of its own, so that each gets a fresh manager
    /// singleton and a stop in one cannot break another.
    /// </summary>
    public static class Isolated
    {
        // Mono can fail to create or unload domains on several threads at once.
        static readonly object m_Lock = new object();

        public static void Run(Action body)
        {
            AppDomain domain;
            lock (m_Lock)
                domain = AppDomain.CreateDomain(body.Method.Name, null, AppDomain.CurrentDomain.SetupInformation);
            string error;
            try
            {
                Runner runner = (Runner)domain.CreateInstanceAndUnwrap(typeof(Runner).Assembly.FullName, typeof(Runner).FullName);
                error = runner.Invoke(body.Method.DeclaringType.AssemblyQualifiedName, body.Method.Name);
            }
            finally
            {
                lock (m_Lock)
                    try { AppDomain.Unload(domain); } catch (CannotUnloadAppDomainException) { }
            }
            if (error != null)
                throw new XunitException(error);
        }

        public class Runner : MarshalByRefObject
        {
            public string Invoke(string type, string method)
            {
                try
                {
                    Type.GetType(type).GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, null);
                    return null;
                }
                catch (TargetInvocationException e)
                {
                    return e.InnerException.ToString();
                }
            }
        }
    }

    /// <summary>The lines a program printed, with bounded waits for the ones that match a pattern.</summary>
    public class Lines : TextWriter
    {
        readonly List<string> m_lstLine = new List<string>();
        readonly StringBuilder m_Line = new StringBuilder();

        public override Encoding Encoding { get { return Encoding.UTF8; } }

        public override void Write(char value)
        {
            lock (m_lstLine)
            {
                if (value == '\n')
                {
                    m_lstLine.Add(m_Line.ToString());
                    m_Line.Clear();
                }
                else if (value != '\r')
                    m_Line.Append(value);
            }
        }

        public int Count(string text)
        {
            lock (m_lstLine)
                return m_lstLine.Count(line => Regex.IsMatch(line, text));
        }

        /// <summary>Waits until at least count lines hold the text; fails past the bound.</summary>
        public void WaitFor(string text, int count = 1, int seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (Count(text) < count)
            {
                if (DateTime.Now > end)
                    lock (m_lstLine)
                        throw new XunitException(String.Format("no {0} line with '{1}' in {2} s; printed:\n{3}", count, text, seconds, String.Join("\n", m_lstLine)));
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>The example host wired to the manager, and the recording-service stand-in on free loopback ports.</summary>
    public class Rig
    {
        public readonly Lines HostOut = new Lines();
        public readonly Lines ServiceOut = new Lines();
        public readonly RecordService Service;
        public readonly Host Host;

        public Rig(string password = "")
        {
            Service = new RecordService(0, 0, password, ServiceOut);
            Service.Start();
            Host = new Host(HostOut);
        }

        public void Execute(string line)
        {
            Host.Execute(line);
        }

        /// <summary>Links the manager to the stand-in and waits for the login's unit list and both media sessions.</summary>
        public void Connect()
        {
            int logins = ServiceOut.Count("answer SEND_POLLING_INFO");
            int playback = ServiceOut.Count("media session playback");
            int backup = ServiceOut.Count("media session backup");
            Execute(String.Format("connect 127.0.0.1 {0} {1}", Service.ControlPort, Service.MediaPort));
            ServiceOut.WaitFor("answer SEND_POLLING_INFO", logins + 1);
            ServiceOut.WaitFor("media session playback", playback + 1);
            ServiceOut.WaitFor("media session backup", backup + 1);
        }
    }
}
