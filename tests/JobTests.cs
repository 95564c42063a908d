/*
 * Drives the record manager end to end. Each Fact hands a static body to Isolated.Run, which runs
 * it in a fresh application domain. The body builds a Rig, sends host commands through Execute and
 * recording-service commands through rig.Service.Execute, and then asserts on the lines each side
 * printed. Count and WaitFor treat their text as a regular expression, and WaitFor polls until the
 * count is reached or its bound in seconds passes. The expected sequence numbers rise by one with
 * each request issued, so adding or reordering a request shifts every later one.
 */
using System;
using System.Threading;
using CommonLib;
using DllStrgRecordMan;
using Xunit;

namespace Tests
{
    /// <summary>One test a job, through the manager as the example host wires it, the stand-in as the peer.</summary>
    public class JobTests
    {
        [Fact]
        public void ServiceLife() { Isolated.Run(ServiceLifeBody); }

        static void ServiceLifeBody()
        {
            Rig rig = new Rig();
            StrgRecordMan man = rig.Host.Man;
            // The manager is expected to return -1 for an input typed RECORD_SERVICE and to report
            // RUN afterwards; pause and continue then move it to PAUSE and back to RUN.
            Assert.Equal(-1, man.AcceptInput(new RecordClientInput(man, MAN_TYPE.RECORD_SERVICE)));
            Assert.Equal(SERVICE_STATUS.RUN, man.Status);
            rig.Execute("pause");
            Assert.Equal(SERVICE_STATUS.PAUSE, man.Status);
            rig.Execute("continue");
            Assert.Equal(SERVICE_STATUS.RUN, man.Status);

            rig.Connect();
            // After mute the service answers nothing, so the CHECK_VERSION reaches it but is still
            // pending when the stop event arrives.
            rig.Service.Execute("mute");
            rig.Execute("request CHECK_VERSION");
            rig.ServiceOut.WaitFor("request CHECK_VERSION");
            rig.Execute("event SERVICE_STOP");
            // The stop event sets STOP at once and closes the control link and both media links,
            // as the three closed lines show.
            Assert.Equal(SERVICE_STATUS.STOP, man.Status);
            rig.ServiceOut.WaitFor("control connection closed");
            rig.ServiceOut.WaitFor("playback media connection closed");
            rig.ServiceOut.WaitFor("backup media connection closed");

            // Closed here, so no redial follows and the pending request times out no more; a
            // request now finds no link.
            Thread.Sleep(7500);
            // One control connection in all shows that no redial followed the stop, and no
            // SERVICE_STOP line at the service shows that the event was not passed on to it.
            Assert.Equal(1, rig.ServiceOut.Count("control connection from"));
            Assert.Equal(0, rig.ServiceOut.Count("SERVICE_STOP"));
            Assert.Equal(0, rig.HostOut.Count("response CHECK_VERSION"));
            rig.Execute("request SEARCH");
            // The later SEARCH is numbered 3 and fails with ERR_RECORD_NOTCONNECT.
            rig.HostOut.WaitFor("response SEARCH NONE seq 3 result ERR_RECORD_NOTCONNECT");
        }

        [Fact]
        public void UnitList() { Isolated.Run(UnitListBody); }

        static void UnitListBody()
        {
            Rig rig = new Rig();
            // After login the service is expected to list exactly three units: 5 as VIDEO, 6 as
            // DEVICE after its update, and 8 as an SGROUP Holiday; 7, the NONE-typed 9 and the
            // deleted 10 appear in no unit line.
            foreach (string line in new[] { "add 5 VIDEO", "add 6 CHANNEL", "add 7 SGROUP", "add 8 SGROUP", "add 9 NONE", "update 6 DEVICE", "add 10 BACKUP", "delete 10 BACKUP" })
                rig.Execute(line);
            rig.Connect();

            rig.ServiceOut.WaitFor("unit 5 VIDEO Unit");
            rig.ServiceOut.WaitFor("unit 6 DEVICE Unit");
            rig.ServiceOut.WaitFor("unit 8 SGROUP Holiday");
            // The two leading spaces in the pattern count only the indented unit lines.
            Assert.Equal(3, rig.ServiceOut.Count("  unit "));
        }

        [Fact]
        public void Connect() { Isolated.Run(ConnectBody); }

        static void ConnectBody()
        {
            Rig rig = new Rig();
            rig.Connect();
            // The first connect is expected to open one control connection and two media
            // connections, playback and backup.
            rig.ServiceOut.WaitFor("control requested");
            Assert.Equal(1, rig.ServiceOut.Count("control connection from"));
            Assert.Equal(2, rig.ServiceOut.Count("media connection from"));

            // A second connect replaces the heartbeat timer: one heartbeat each 5 s, not two.
            rig.Connect();
            // The baseline is taken a second after the reconnect, and the next 5.5 s span one 5 s
            // period, so a second live timer would add two lines instead of one.
            Thread.Sleep(1000);
            int heartbeats = rig.ServiceOut.Count("request HEARTBEAT");
            Thread.Sleep(5500);
            Assert.Equal(heartbeats + 1, rig.ServiceOut.Count("request HEARTBEAT"));
        }

        [Fact]
        public void Login() { Isolated.Run(LoginBody); }

        static void LoginBody()
        {
            Rig rig = new Rig();
            rig.Connect();
            // The service starts unit 5 before the second login, so unit 5 is active when that
            // login runs.
            rig.Service.Execute("start 5");
            rig.ServiceOut.WaitFor("answer VIDEO_START result NOERR");

            // A second login stops the active media at the application before the unit list goes back.
            rig.Connect();
            rig.HostOut.WaitFor("event UNIT_DEL_LOCK uid 5 param -1");
            rig.HostOut.WaitFor("request VIDEO_STOP NONE seq 0 uid 5");
        }

        [Fact]
        public void Requests() { Isolated.Run(RequestsBody); }

        static void RequestsBody()
        {
            Rig rig = new Rig();
            rig.Connect();
            rig.Execute("request SEARCH");
            // The SEARCH reaches the service under the host's seq 2 and comes back to the host as
            // NOERR under the same seq.
            rig.ServiceOut.WaitFor("request SEARCH NONE seq 2");
            rig.HostOut.WaitFor("response SEARCH NONE seq 2 result NOERR");

            // Answered VIDEO_START and VIDEO_STOP keep the active list: only unit 5 stays to be stopped at the next login.
            rig.Execute("request VIDEO_START NONE 5");
            rig.Execute("request VIDEO_START NONE 6");
            rig.Execute("request VIDEO_STOP NONE 6");
            // Traced: start 5 is seq 3, start 6 is seq 4 and stop 6 is seq 5, so unit 6 leaves the
            // active list and the next login stops only unit 5.
            rig.HostOut.WaitFor("response VIDEO_START NONE seq 3 uid 5 result NOERR");
            rig.HostOut.WaitFor("response VIDEO_STOP NONE seq 5 uid 6 result NOERR");
            rig.Connect();
            rig.HostOut.WaitFor("request VIDEO_STOP NONE seq 0 uid 5");
            // Exactly one VIDEO_STOP request on the host means unit 6 got none.
            Assert.Equal(1, rig.HostOut.Count("request VIDEO_STOP"));
        }

        [Fact]
        public void ServiceRequests() { Isolated.Run(ServiceRequestsBody); }

        static void ServiceRequestsBody()
        {
            Rig rig = new Rig();
            rig.Connect();
            rig.Service.Execute("start 5");
            // A start from the service reaches the host as VIDEO_START seq 2, and the service's
            // answer carries that same seq; the stop follows as seq 3.
            rig.HostOut.WaitFor("request VIDEO_START NONE seq 2 uid 5");
            rig.ServiceOut.WaitFor("answer VIDEO_START result NOERR seq 2");
            rig.Service.Execute("stop 5");
            rig.HostOut.WaitFor("request VIDEO_STOP NONE seq 3 uid 5");
            rig.ServiceOut.WaitFor("answer VIDEO_STOP result NOERR seq 3");

            // Stopped by the service, unit 5 is no longer active at the next login.
            rig.Connect();
            // The single VIDEO_STOP counted is the one the service itself asked for, so the login
            // adds none for unit 5.
            Assert.Equal(1, rig.HostOut.Count("request VIDEO_STOP"));
        }

        [Fact]
        public void Events() { Isolated.Run(EventsBody); }

        static void EventsBody()
        {
            Rig rig = new Rig();
            rig.Connect();
            // Events pass both ways with param 0, from the service to the host and from the host
            // to the service.
            rig.Service.Execute("event UNIT_STATUS_MODIFIED 5");
            rig.HostOut.WaitFor("event UNIT_STATUS_MODIFIED uid 5 param 0");
            rig.Execute("event UNIT_DEL_LOCK 6");
            rig.ServiceOut.WaitFor("event UNIT_DEL_LOCK uid 6 param 0");
        }

        [Fact]
        public void MediaOut() { Isolated.Run(MediaOutBody); }

        static void MediaOutBody()
        {
            Rig rig = new Rig();
            rig.Connect();
            // Host media is routed by type: VIDEO and EVENT go to the playback session, the three
            // backup types to the backup session, and PLAYBACK_VIDEO is not expected at the
            // service at all.
            foreach (string line in new[] { "media 1 VIDEO", "media 2 EVENT", "media 3 BACKUP_VIDEO", "media 4 BACKUP_EVENT", "media 5 FROMBACCAMEVENT", "media 6 PLAYBACK_VIDEO" })
                rig.Execute(line);
            rig.ServiceOut.WaitFor("media playback VIDEO uid 1 64 bytes");
            rig.ServiceOut.WaitFor("media playback EVENT uid 2");
            rig.ServiceOut.WaitFor("media backup BACKUP_VIDEO uid 3");
            rig.ServiceOut.WaitFor("media backup BACKUP_EVENT uid 4");
            rig.ServiceOut.WaitFor("media backup FROMBACCAMEVENT uid 5");
            Assert.Equal(0, rig.ServiceOut.Count("uid 6"));
        }

        [Fact]
        public void MediaIn() { Isolated.Run(MediaInBody); }

        static void MediaInBody()
        {
            Rig rig = new Rig();
            rig.Connect();
            // Media the service sends on playback reaches the host as PLAYBACK_VIDEO, and media on
            // backup arrives as BACKUP_VIDEO, each 64 bytes.
            rig.Service.Execute("play 5");
            rig.HostOut.WaitFor("media PLAYBACK_VIDEO uid 5 64 bytes");
            rig.Service.Execute("backup 6");
            rig.HostOut.WaitFor("media BACKUP_VIDEO uid 6 64 bytes");
        }
    }

    /// <summary>
    /// With the service muted, CHECK_VERSION REC_FILE_EXPORT is still answered NOERR, a plain
    /// CHECK_VERSION fails with ERR_RECORD_TIMEOUT within 10 s, and SEARCH fails the same way
    /// within 15 s.
    /// </summary>
    public class TimeoutJobTests
    {
        [Fact]
        public void Timeouts() { Isolated.Run(TimeoutsBody); }

        static void TimeoutsBody()
        {
            Rig rig = new Rig();
            rig.Connect();
            rig.Service.Execute("mute");
            rig.Execute("request SEARCH");
            rig.Execute("request CHECK_VERSION REC_FILE_EXPORT");
            rig.Execute("request CHECK_VERSION");
            rig.HostOut.WaitFor("response CHECK_VERSION REC_FILE_EXPORT seq 3 result NOERR", 1, 10);
            rig.HostOut.WaitFor("response CHECK_VERSION NONE seq 4 result ERR_RECORD_TIMEOUT", 1, 10);
            // SEARCH is still unanswered after the CHECK_VERSION timeout, so it is held to a
            // longer wait.
            Assert.Equal(0, rig.HostOut.Count("response SEARCH"));
            rig.HostOut.WaitFor("response SEARCH NONE seq 2 result ERR_RECORD_TIMEOUT", 1, 15);
        }
    }

    public class HeartbeatJobTests
    {
        [Fact]
        public void Heartbeat() { Isolated.Run(HeartbeatBody); }

        static void HeartbeatBody()
        {
            Rig rig = new Rig();
            rig.Connect();
            // The first HEARTBEAT is awaited for up to 10 s; unit 5 is then started and the
            // service muted, so later heartbeats go unanswered.
            rig.ServiceOut.WaitFor("request HEARTBEAT", 1, 10);
            rig.Service.Execute("start 5");
            rig.ServiceOut.WaitFor("answer VIDEO_START");
            rig.Service.Execute("mute");

            // Some of these are always pending when the link expires; the clear answers them NOERR.
            DateTime end = DateTime.Now.AddSeconds(45);
            // A CHECK_VERSION REC_FILE_DELETE is sent every 500 ms until the host sees
            // RECORD_SERCVICE_CONNECT_STOP or 45 s pass; in the second case the WaitFor after the
            // loop fails the test.
            while (rig.HostOut.Count("request RECORD_SERCVICE_CONNECT_STOP") == 0 && DateTime.Now < end)
            {
                rig.Execute("request CHECK_VERSION REC_FILE_DELETE");
                Thread.Sleep(500);
            }
            rig.HostOut.WaitFor("request RECORD_SERCVICE_CONNECT_STOP");
            // The seq is matched by \d+ because it is not fixed which request was pending at
            // expiry; unit 5 then gets UNIT_DEL_LOCK with param -1 and a VIDEO_STOP, as at a
            // second login.
            rig.HostOut.WaitFor(@"response CHECK_VERSION REC_FILE_DELETE seq \d+ result NOERR");
            rig.HostOut.WaitFor("event UNIT_DEL_LOCK uid 5 param -1");
            rig.HostOut.WaitFor("request VIDEO_STOP NONE");
        }
    }

    public class DropJobTests
    {
        [Fact]
        public void DropAndReconnect() { Isolated.Run(DropAndReconnectBody); }

        static void DropAndReconnectBody()
        {
            Rig rig = new Rig();
            rig.Connect();
            rig.Service.Execute("start 5");
            rig.ServiceOut.WaitFor("answer VIDEO_START");
            rig.Service.Execute("drop");

            // After the drop the host stops the unit, and both media sessions open a second time;
            // within 40 s unit 5 is reported with param -1, and a second VIDEO_START reaches the
            // host, the first having come from the service's start.
            rig.HostOut.WaitFor("request VIDEO_STOP NONE");
            rig.ServiceOut.WaitFor("media session playback", 2);
            rig.ServiceOut.WaitFor("media session backup", 2);
            rig.HostOut.WaitFor("event UNIT_STATUS_MODIFIED uid 5 param -1", 1, 40);
            rig.HostOut.WaitFor("request VIDEO_START", 2);
        }
    }
}
