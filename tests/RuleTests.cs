/*
 * Checks the unit and media registries, the media session and how the manager handles requests
 * without a working login. The UnitCenter and MediaCenter facts work on fresh instances directly,
 * and the MediaSession facts work on real loopback sockets. The last two bodies go through
 * Isolated.Run and a Rig, as the job tests do. Each registry is filled by AddUnit, which takes a
 * ref, and read back through ToList, GetUnit and GetUnits.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CommonLib;
using CommonLib.Control;
using CommonLib.Units;
using DllStrgRecordMan;
using NetServerLib;
using Xunit;
using MEDIA_SESSION_TYPE = NetServerLib.ObjectConvert.MEDIA_SESSION_TYPE;

namespace Tests
{
    /// <summary>The rules and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Camera adds nothing to Unit, so GetUnits can be shown to match the exact runtime type: a
        /// Camera is not returned for typeof(Unit).
        /// </summary>
        class Camera : Unit
        {
        }

        /// <summary>
        /// Builds a plain Unit with a UID and a type, VIDEO by default; UID 0 is the value the
        /// registries are expected to ignore.
        /// </summary>
        static Unit NewUnit(uint uid, UNIT_TYPE type = UNIT_TYPE.VIDEO)
        {
            return new Unit { m_nUID = uid, m_nType = type };
        }

        [Fact]
        public void UnitCenterKeepsHolidaysApartAndMatchesExactTypes()
        {
            UnitCenter center = new UnitCenter();
            // Both Holidays are kept although neither sets a UID, so holidays are held apart from
            // the UID-keyed units, four in all.
            Unit video = NewUnit(1), camera = new Camera { m_nUID = 2 }, holiday = new Holiday(), holiday2 = new Holiday();
            center.AddUnit(ref video);
            center.AddUnit(ref camera);
            center.AddUnit(ref holiday);
            center.AddUnit(ref holiday2);

            Assert.Equal(4, center.ToList().Count);
            // No unit has UID 0, and GetUnits(typeof(Unit)) returns only video, not the Camera or
            // the Holidays, though both derive from Unit.
            Assert.Null(center.GetUnit(0));
            Assert.Same(camera, Assert.Single(center.GetUnits(typeof(Camera))));
            Assert.Same(video, Assert.Single(center.GetUnits(typeof(Unit))));

            // Deleting by type removes both Holidays and leaves 2; deleting typeof(Unit) then
            // leaves just the Camera.
            center.DeleteUnits(typeof(Holiday));
            Assert.Equal(2, center.ToList().Count);
            center.DeleteUnits(typeof(Unit));
            Assert.Same(camera, Assert.Single(center.ToList()));
        }

        [Fact]
        public void UnitCenterIgnoresZeroUidsAndReplacesAnExistingUid()
        {
            UnitCenter center = new UnitCenter();
            Unit zero = NewUnit(0), first = NewUnit(7), second = NewUnit(7, UNIT_TYPE.CHANNEL);
            // A UID of 0 is ignored by both AddUnit and UpdateUnit.
            center.AddUnit(ref zero);
            center.UpdateUnit(NewUnit(0));
            Assert.Empty(center.ToList());

            center.AddUnit(ref first);
            // A second unit with UID 7 replaces the first instead of sitting beside it, and
            // UpdateUnit swaps it back; deleting the absent UID 8 passes without error before 7 is
            // removed.
            center.AddUnit(ref second);
            Assert.Same(second, Assert.Single(center.ToList()));
            center.UpdateUnit(first);
            Assert.Same(first, center.GetUnit(7));
            center.DeleteUnit(8);
            center.DeleteUnit(7);
            Assert.Empty(center.ToList());
        }

        [Fact]
        public void UnitCenterListsWhileAnotherThreadChangesTheUnits()
        {
            UnitCenter center = new UnitCenter();
            DateTime end = DateTime.Now.AddSeconds(1);
            // The writer adds a unit and a Holiday per turn for about one second and deletes all
            // Holidays every 100 UIDs, while this thread calls ToList in a loop; the fact fails if
            // ToList throws while the list changes.
            Thread writer = new Thread(() =>
            {
                for (uint uid = 1; DateTime.Now < end; uid++)
                {
                    Unit unit = NewUnit(uid), holiday = new Holiday();
                    center.AddUnit(ref unit);
                    center.AddUnit(ref holiday);
                    if (uid % 100 == 0)
                        center.DeleteUnits(typeof(Holiday));
                }
            });
            writer.Start();
            while (writer.IsAlive)
                center.ToList();
        }

        [Fact]
        public void MediaCenterKeysByVideoUidIgnoringZero()
        {
            MediaCenter center = new MediaCenter();
            // MediaReq entries are keyed by m_nVideoUID, not m_nUID: zero has m_nUID 3 but video
            // UID 0 and is ignored, while second replaces first under video UID 3.
            MediaReq zero = new MediaReq { m_nUID = 3 }, first = new MediaReq { m_nVideoUID = 3 }, second = new MediaReq { m_nVideoUID = 3, m_nUID = 9 };
            center.AddUnit(ref zero);
            Assert.Empty(center.ToList());

            center.AddUnit(ref first);
            center.AddUnit(ref second);
            Assert.Same(second, Assert.Single(center.ToList()));
            // DeleteUnit(4) finds nothing, so GetUnit(3) still returns second; DeleteUnitAll then
            // empties the center.
            center.DeleteUnit(4);
            Assert.Same(second, center.GetUnit(3));
            center.DeleteUnitAll();
            Assert.Empty(center.ToList());
        }

        [Fact]
        public void MediaSessionRefusesTheNoneType()
        {
            // Constructing a session with the NONE type throws MediaTypeException.
            Assert.Throws<MediaTypeException>(() => new MediaSession(null, MEDIA_SESSION_TYPE.NONE));
        }

        [Fact]
        public void CheckConnectDropsOnAMissingStateAndRedialsOnAConnectError()
        {
            // The probe takes a free port from the system and releases it, so the first dial meets
            // no listener and is refused.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            NetworkInfo info = new NetworkInfo();
            info.m_lstNicInfo.Add(new NicInfo { m_strIPAddress = "127.0.0.1" });
            MediaSession sess = new MediaSession(null, MEDIA_SESSION_TYPE.playback);
            sess.Connect(info, port);

            // Refused at first; the redial three seconds on finds the listener up.
            Thread.Sleep(500);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            try
            {
                // Socket.Poll takes microseconds, so this waits up to 10 s for the redial to
                // arrive.
                Assert.True(listener.Server.Poll(10000000, SelectMode.SelectRead));
                listener.AcceptSocket();
                DateTime end = DateTime.Now.AddSeconds(5);
                while (!sess.IsConnected && DateTime.Now < end)
                    Thread.Sleep(20);
                Assert.True(sess.IsConnected);

                // CheckConnect with a null state returns false and drops the link; a state that is
                // not a NetworkInfo also returns false.
                Assert.False(sess.CheckConnect(0, null));
                Assert.False(sess.IsConnected);
                Assert.False(sess.CheckConnect(0, "not a NetworkInfo"));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void RequestsWhileNotConnected() { Isolated.Run(RequestsWhileNotConnectedBody); }

        static void RequestsWhileNotConnectedBody()
        {
            Rig rig = new Rig();
            // With no connect, HEARTBEAT draws no host line, SEARCH and REC_FILE_DELETE fail with
            // ERR_RECORD_NOTCONNECT, and REC_FILE_EXPORT and REC_BACKUP_INFO are answered NOERR;
            // counted from SEARCH, the seqs run 2 to 5 in order.
            foreach (string line in new[] { "request HEARTBEAT", "request SEARCH", "request CHECK_VERSION REC_FILE_EXPORT", "request CHECK_VERSION REC_BACKUP_INFO", "request CHECK_VERSION REC_FILE_DELETE" })
                rig.Execute(line);
            rig.HostOut.WaitFor("response SEARCH NONE seq 2 result ERR_RECORD_NOTCONNECT");
            rig.HostOut.WaitFor("response CHECK_VERSION REC_FILE_EXPORT seq 3 result NOERR");
            rig.HostOut.WaitFor("response CHECK_VERSION REC_BACKUP_INFO seq 4 result NOERR");
            rig.HostOut.WaitFor("response CHECK_VERSION REC_FILE_DELETE seq 5 result ERR_RECORD_NOTCONNECT");
            Assert.Equal(0, rig.HostOut.Count("HEARTBEAT"));
        }

        [Fact]
        public void LoginRefusedForItsPassword() { Isolated.Run(LoginRefusedForItsPasswordBody); }

        static void LoginRefusedForItsPasswordBody()
        {
            Rig rig = new Rig("secret");
            rig.Execute("add 5 VIDEO");
            // Rig.Connect is not used because it waits for an answer to SEND_POLLING_INFO; the raw
            // connect command only waits for the control request.
            rig.Execute(String.Format("connect 127.0.0.1 {0} {1}", rig.Service.ControlPort, rig.Service.MediaPort));
            rig.ServiceOut.WaitFor("control requested");

            // The answer to a later request comes after the login on the same link.
            rig.Execute("request SEARCH");
            rig.HostOut.WaitFor("response SEARCH NONE seq 3 result NOERR");
            // The service never logs SEND_POLLING_INFO, so the unit list holding unit 5 is never
            // exchanged.
            Assert.Equal(0, rig.ServiceOut.Count("SEND_POLLING_INFO"));
        }
    }
}
