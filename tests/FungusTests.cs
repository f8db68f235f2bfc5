/*
 * Tests the warp-fungus side of the teleport fix: reserve fungi parked at a hideout far below the
 * map, fresh fungi made when no reserve is left, and the upkeep that refills, claims and prunes
 * reserves. Each test starts a three-player room through World.Start, advances simulated time with
 * Run and then checks reserve counts, fungus positions, throwers and log lines. A teammate's
 * reserve is faked with ReserveOf, and reserves are counted through FungusReserve.CountFor. The
 * waits, such as 3.1 s after start or one second after a trigger, are the timings the tests expect
 * the upkeep to keep.
 */
using System.Linq;
using Photon.Pun;
using SimpleTeleport;
using SimpleTeleportFix;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    public class FungusTests : World
    {
        /// <summary>
        /// Where reserves are parked; the assertions compare a reserve's position, or only its y,
        /// with this point.
        /// </summary>
        private static readonly Vector3 Hideout = new Vector3(0f, -3000f, 0f);
        private static readonly Vector3 Pit = new Vector3(0f, -20f, 0f);   // below the ground: a fungus dropped there never lands

        /// <summary>
        /// Gives the campfire trigger a fire for whoever stands at the given point.
        /// </summary>
        private static void CampfireAt(Vector3 position) => new GameObject("Campfire").AddComponent<Campfire>().transform.position = position;
        private static int Reserves(Character c) => FungusReserve.CountFor(c);
        /// <summary>
        /// Matches TeleportService.ResolveArrivalPoint, one metre along x: an anchor centred at
        /// (40, 0, 10) gives (41, 0, 10).
        /// </summary>
        private static Vector3 Beside(Character anchor) => anchor.Center + new Vector3(1f, 0f, 0f);

        /// <summary>What a teammate's own copy of the plug-in leaves for the room: a frozen fungus at the hideout, thrown by them.</summary>
        private static void ReserveOf(Character c) =>
            PhotonNetwork.InstantiateItemRoom(WarpFungus.PrefabName, Hideout, Quaternion.identity, true).GetComponent<Item>().lastThrownCharacter = c;

        [Fact]
        public void Teammate_ByReserveFungus_ThenByAFreshOneWhenNoReserveIsLeft()
        {
            Start();
            CampfireAt(Mate.Center);
            ReserveOf(Mate);
            Run(3.1f);
            Assert.Equal(1, Reserves(Mate));

            // Mate's reserve is used: the fungus is expected 3 m above the arrival point, the
            // FungusSpawnHeight that LoadTests expects after migration.
            Teleport(Mate, Me);
            Assert.Contains(Fungi(), f => Vector3.Distance(f.transform.position, Beside(Me) + Vector3.up * 3f) < 0.01f);
            Run(1f);
            AssertAt(Beside(Me), Mate);
            Assert.Equal(0, Reserves(Mate));

            // Past the cooldown and with no reserve left, a fresh fungus has to carry Mate to Me's
            // new position within 1.5 s.
            Run(TeleportService.Cooldown);
            Me.transform.position = new Vector3(10f, 0f, -20f);
            Teleport(Mate, Me);
            Run(1.5f);
            AssertAt(Beside(Me), Mate);
        }

        [Fact]
        public void FreshFungus_UnusedIsRemovedAfterFungusTimeout_BusyHandsWarn()
        {
            Start();
            // Waits past start-up, but not for the 3.1 s the other tests give the first upkeep
            // pass, and Mate has no reserve, so the teleport needs a fresh fungus.
            Run(2.5f);
            // Below the ground, the fungus thrown at the arrival never lands, so it stays unused.
            Me.transform.position = Pit;
            var from = Mate.Center;

            Teleport(Mate, Me);
            // Still present at 6 s and gone by 7 s: the fungus timeout ends between the two.
            Run(6f);
            Assert.Contains(Fungi(), f => f.lastThrownCharacter == Mate);
            Run(1f);
            Assert.DoesNotContain(Fungi(), f => f.lastThrownCharacter == Mate);

            // With a rope in Me's hands no fresh fungus can be made, so the warning is expected
            // and Mate stays where it was.
            Me.refs.items.SpawnItemInHand("Rope");
            Teleport(Mate, Me);
            Run(2f);
            Assert.Contains("没有可用的曲迁菇", Log);
            AssertAt(from, Mate);
        }

        [Fact]
        public void Upkeep_AsClient_FillsByHandOnceHandsAreFree_ClaimsOthersAndAfterANewHost_PrunesLeavers()
        {
            Start();
            // Busy hands hold back the refill; once they are free, the reserve appears within 2 s
            // and is parked at the hideout with Me as thrower a second later.
            Me.refs.items.SpawnItemInHand("Rope");
            Run(3.1f);
            Assert.Empty(Fungi());
            Me.data.currentItem = null;
            Run(2f);
            var reserve = Assert.Single(Fungi());
            Run(1f);
            Assert.Equal((Hideout, Me), (reserve.transform.position, reserve.lastThrownCharacter));
            Assert.Equal(1, Reserves(Me));

            // A newcomer gets no reserve from us, yet the one made for them is counted as theirs.
            var other = Character.Spawn("Other", 4, new Vector3(100f, 0f, 100f));
            Run(1f);
            Assert.Single(Fungi());
            ReserveOf(other);
            Run(1f);
            Assert.Equal(1, Reserves(other));
            // When actor 4 leaves, its single reserve is pruned and the log gives the count.
            PhotonNetwork.RemovePlayer(4);
            Run(1f);
            Assert.Single(Fungi());
            Assert.Contains("已离线，清除其 1 个备用菇", Log);

            // Under the new host Me's count first drops to 0; after the next scene the old reserve
            // is still marked reserved and Me counts two.
            PhotonNetwork.SetMasterClient(3);
            Run(0.1f);
            Assert.Equal(0, Reserves(Me));
            SceneManager.LoadScene("Next");
            Run(1f);
            Assert.True(FungusReserve.IsReserved(reserve.photonView));
            Assert.Equal(2, Reserves(Me));
        }

        [Fact]
        public void Upkeep_TriggerOnlyOff_PollsEveryone_OneRefillPer1_5s()
        {
            Start(config: "[Reserve]\nTriggerOnly = false\n");
            ReserveOf(Mate);
            Run(3.1f);
            // With polling, Me and Mate each count one after 3.1 s, while Host counts none.
            Assert.Equal((0, 1, 1), (Reserves(Host), Reserves(Me), Reserves(Mate)));
            Run(1f);
            Assert.Equal(1, Reserves(Me));
            // One refill per 1.5 s: Me's second reserve lands between 4.1 s and 5.1 s.
            Run(1f);
            Assert.Equal(2, Reserves(Me));
            Run(3f);
            Assert.Equal(3, Fungi().Length);
        }

        [Fact]
        public void Triggers_BaselineFirstScene_ReviveWake_CampfireOncePerEntry()
        {
            Start();
            ReserveOf(Mate);
            ReserveOf(Host);
            Run(3.1f);
            // The first scene's baseline counts only Me; the reserves put out for Mate and Host
            // stay at zero until a trigger of their own.
            Assert.Equal((1, 0, 0), (Reserves(Me), Reserves(Mate), Reserves(Host)));

            // Death drops Mate's count and revival brings it back; passing out and waking do the
            // same for Host.
            Mate.data.dead = true;
            Run(1f);
            Assert.Equal(0, Reserves(Mate));
            Mate.data.dead = false;
            Run(1f);
            Assert.Equal(1, Reserves(Mate));
            Host.data.passedOut = true;
            Run(2f);
            Assert.Equal(0, Reserves(Host));
            Host.data.passedOut = false;
            Run(1f);
            Assert.Equal(1, Reserves(Host));

            CampfireAt(Me.Center);
            Run(1f);
            Assert.Equal(2, Reserves(Me));
            // A destroyed reserve is not replaced while Me stays at the fire; leaving and coming
            // back counts as a new entry and refills it.
            UnityEngine.Object.Destroy(Fungi().First(f => f.lastThrownCharacter == Me).gameObject);
            Run(2f);
            Assert.Equal(1, Reserves(Me));
            Me.transform.position += new Vector3(50f, 0f, 50f);
            Run(1f);
            Me.transform.position -= new Vector3(50f, 0f, 50f);
            Run(1f);
            Assert.Equal(2, Reserves(Me));
        }

        [Fact]
        public void StatusRisk_WaitsRiskyDelayWithEmptyHands_GivesUpAfter5s()
        {
            Start(config: "[Reserve]\nRiskyDelay = 2.5\n");
            ReserveOf(Mate);
            ReserveOf(Host);
            Run(3.1f);
            // A status sum of 0.95 makes Mate's refill wait the configured 2.5 s, so it is still
            // missing at 3 s and present at 4 s.
            Mate.refs.afflictions.statusSum = 0.95f;
            Run(3f);
            Assert.Equal(0, Reserves(Mate));
            Run(1f);
            Assert.Equal(1, Reserves(Mate));

            // With busy hands the window is given up after 5 s, and freeing the hands later does
            // not reopen it.
            Host.refs.items.SpawnItemInHand("Rope");
            Host.refs.afflictions.statusSum = 0.95f;
            Run(7f);
            Assert.Contains("一直在忙，放弃本次窗口", Log);
            Host.data.currentItem = null;
            Run(4f);
            Assert.Equal(0, Reserves(Host));

            // Falling below the risk level and rising again opens a new window, and the refill
            // follows.
            Host.refs.afflictions.statusSum = 0.5f;
            Run(1f);
            Host.refs.afflictions.statusSum = 0.95f;
            Run(4f);
            Assert.Equal(1, Reserves(Host));
        }

        [Fact]
        public void TeleportsWithoutReserve_LowerTheRiskDelayByHalfASecondToZero_ANewRoomResetsIt()
        {
            Start();
            Run(2.5f);
            // Each teleport without a reserve lowers the delay by 0.5 from its default of 1,
            // stopping at zero: 1 becomes 0.5, then 0, then 0.
            foreach (var expected in new[] { 0.5f, 0f, 0f })
            {
                Teleport(Mate, Me);
                Assert.Equal(expected, FungusReserve.CurrentRiskyDelay);
                Run(TeleportService.Cooldown + 0.1f);
            }

            // A new room restores the default of 1.
            PhotonNetwork.JoinRoom("another room", 2, 1);
            Run(0.1f);
            Assert.Equal(1f, FungusReserve.CurrentRiskyDelay);
        }

        [Fact]
        public void UnusedReserveFungus_ComesBackAfter3s_OrANewHostDestroysIt()
        {
            Start();
            CampfireAt(Mate.Center);
            ReserveOf(Mate);
            Run(3.1f);
            // From the pit the reserve fungus never lands, so it goes unused and returns to the
            // hideout between 3 s and 4 s.
            Me.transform.position = Pit;

            Teleport(Mate, Me);
            Run(3f);
            Assert.Equal(0, Reserves(Mate));
            Run(1f);
            Assert.Equal(1, Reserves(Mate));
            Assert.Contains(Fungi(), f => f.lastThrownCharacter == Mate && f.transform.position.y == Hideout.y);

            Run(TeleportService.Cooldown);
            Teleport(Mate, Me);
            // Handing the host role to Me while the reserve is out makes it destroyed instead of
            // returned, with the log saying so.
            PhotonNetwork.SetMasterClient(2);
            Run(4f);
            Assert.DoesNotContain(Fungi(), f => f.lastThrownCharacter == Mate);
            Assert.Contains("无处归位，销毁", Log);
        }
    }
}
