/*
 * Tests the relay between copies of the fix. A client pings, and the host's pong tells it whether
 * the host runs the fix. With the relay, a teammate's warp goes to the host as a request; a modded
 * teammate is pulled directly, and one's own character warps locally behind the guards. Incoming
 * events are fed in with PhotonNetwork.Deliver(sender actor, code, content), and the events sent
 * are read back through Sent.
 */
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using SimpleTeleport;
using SimpleTeleportFix;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class RelayTests : World
    {
        private Vector3 Beside(Character anchor) => anchor.Center + new Vector3(1f, 0f, 0f);

        [Fact]
        public void Handshake_PongFromHostEnablesRelay_NewMasterProbesAgain()
        {
            Start();
            Run(0.1f);
            // Once started, the client sends one ping to all other players.
            Assert.Equal(ReceiverGroup.Others, Assert.Single(Sent(HostRelay.PingCode)).Options.Receivers);

            // A pong of true from actor 1, the host, enables the relay.
            PhotonNetwork.Deliver(1, HostRelay.PongCode, new object[] { true });
            Run(3f);
            Assert.True(HostRelay.Available);

            // A new host gets a second ping, and the relay is off until that host answers.
            PhotonNetwork.SetMasterClient(3);
            Run(0.1f);
            Assert.Equal(2, Sent(HostRelay.PingCode).Count);
            Assert.False(HostRelay.Available);
        }

        [Fact]
        public void Handshake_NoPongWithinTwoSeconds_FallsBack_LeavingResets_HostIsPresent()
        {
            Start();
            Run(0.1f);
            // Actor 3 is modded but the host stays silent: the fallback is not logged at 1.9 s,
            // but is by 2.1 s.
            PhotonNetwork.Deliver(3, HostRelay.PingCode, new object[0]);
            Run(1.8f);
            Assert.DoesNotContain("判定它没装本模组", Log);
            Run(0.2f);
            Assert.Contains("判定它没装本模组", Log);
            Assert.False(HostRelay.Available);

            // Leaving drops the modded marks; in the next room Me is host, so the relay counts as
            // available.
            PhotonNetwork.LeaveRoom();
            Run(0.1f);
            Assert.False(HostRelay.IsModded(3));
            PhotonNetwork.JoinRoom("room 2", 2, 2);
            Run(0.1f);
            Assert.True(HostRelay.Available);
            Assert.Single(Sent(HostRelay.PingCode));
        }

        [Fact]
        public void Ping_IsAnsweredToTheAsker_PongsMarkModdedTeammates()
        {
            Start();
            Run(0.1f);
            PhotonNetwork.Deliver(3, HostRelay.PingCode, new object[0]);

            var pong = Assert.Single(Sent(HostRelay.PongCode));
            // The pong goes only to the asker and carries false, since Me is not the host; the
            // ping alone marks actor 3 as modded.
            Assert.Equal(new[] { 3 }, pong.Options.TargetActors);
            Assert.Equal(false, ((object[])pong.Content)[0]);
            Assert.True(HostRelay.IsModded(3));

            Spawn4();
            // A pong of false marks actor 4 as modded but does not enable the relay.
            PhotonNetwork.Deliver(4, HostRelay.PongCode, new object[] { false });
            Assert.True(HostRelay.IsModded(4));
            Assert.False(HostRelay.Available);
        }

        private static void Spawn4() => Character.Spawn("Other", 4, Vector3.zero);

        [Fact]
        public void OnTheHost_OriginalTeleportRuns()
        {
            Start(local: 1, master: 1);

            Assert.True(Teleport(Mate, Me));
            AssertAt(Beside(Me), Mate);
        }

        [Fact]
        public void OwnCharacter_WarpsToArrival_StampsCooldown_GuardsGiveTheirMessages()
        {
            Start();

            // False with a null message, yet Me is already beside Mate: the patched call warps Me
            // itself.
            Assert.False(TeleportService.Teleport(Me, Mate, out string message));
            Assert.Null(message);
            AssertAt(Beside(Mate), Me);

            TeleportService.Teleport(Me, Host, out message);
            Assert.Equal("Teleport is cooling down", message);
            AssertAt(Beside(Mate), Me);

            // A dead anchor gets the fix's own message, not the host plug-in's text.
            Run(TeleportService.Cooldown + 0.1f);
            Host.data.dead = true;
            TeleportService.Teleport(Me, Host, out message);
            Assert.Equal("目标位置未知", message);
            AssertAt(Beside(Mate), Me);
        }

        [Fact]
        public void Teammate_ThroughTheHost_RequestGoesToTheHost()
        {
            Start();
            PhotonNetwork.Deliver(1, HostRelay.PongCode, new object[] { true });
            var from = Mate.Center;

            // Over the relay, the request carries Mate's view ID and the arrival point, and Mate
            // is not moved locally.
            Teleport(Mate, Me);

            var req = Assert.Single(Sent(HostRelay.ReqCode));
            Assert.Equal(ReceiverGroup.MasterClient, req.Options.Receivers);
            Assert.Equal(new object[] { Mate.photonView.ViewID, Beside(Me) }, (object[])req.Content);
            AssertAt(from, Mate);
        }

        [Fact]
        public void Host_RunsRequestedWarpForEveryone_RefusesUnknownView()
        {
            Start(local: 1, master: 1);
            var to = new Vector3(5f, 0f, 5f);

            // An unknown view ID sends no RPC and is only logged.
            PhotonNetwork.Deliver(2, HostRelay.ReqCode, new object[] { 9999, to });
            Assert.Empty(PhotonNetwork.SentRpcs);
            Assert.Contains("找不到角色", Log);

            PhotonNetwork.Deliver(2, HostRelay.ReqCode, new object[] { Mate.photonView.ViewID, to });
            var rpc = Assert.Single(PhotonNetwork.SentRpcs);
            Assert.Equal(("WarpPlayerRPC", RpcTarget.All), (rpc.Method, rpc.Target));
            AssertAt(to, Mate);
        }

        [Fact]
        public void ModdedTeammate_IsPulledToTheAnchor_AndWarpsItself_NotWhenDead()
        {
            Start();
            Run(0.1f);
            // The ping marks actor 3 as modded, so Mate gets a pull addressed to it alone.
            PhotonNetwork.Deliver(3, HostRelay.PingCode, new object[0]);

            Teleport(Mate, Host);

            var pull = Assert.Single(Sent(HostRelay.PullCode));
            Assert.Equal(new[] { 3 }, pull.Options.TargetActors);
            Assert.Equal(Beside(Host), (Vector3)((object[])pull.Content)[0]);

            var to = new Vector3(7f, 0f, 7f);
            PhotonNetwork.Deliver(3, HostRelay.PullCode, new object[] { to });
            AssertAt(to, Me);

            // A dead local character ignores a pull.
            Me.data.dead = true;
            PhotonNetwork.Deliver(3, HostRelay.PullCode, new object[] { Vector3.zero });
            AssertAt(to, Me);
        }
    }
}
