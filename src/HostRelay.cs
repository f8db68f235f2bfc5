using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace SimpleTeleportFix
{
    /// <summary>
    /// Routes a teleport of a remote character to the host, which runs WarpPlayerRPC on it for everyone.
    ///
    /// Capability is determined by HANDSHAKE, never by master-client alone: this plugin may be missing on the host.
    /// A client pings the room; peers that carry this plugin reply with a Pong. A Pong from the master client
    /// marks the host as Present. If no such Pong arrives within HandshakeTimeout, the host is Absent and
    /// teleports keep the fungus fallback.
    /// </summary>
    internal static class HostRelay
    {
        internal const byte ReqCode = 199;    // client -> host  : "run WarpPlayer for this character"
        internal const byte PingCode = 198;   // client -> room  : "does anyone here have the relay?"
        internal const byte PongCode = 197;   // peer  -> asker  : "I do"
        internal const byte PullCode = 195;   // mover -> target : "come to this point wherever you are"
        private const float HandshakeTimeout = 2f;
        private const float HandshakeCooldown = 5f;

        /// <summary>Unknown for the handshake window, then Present or Absent.</summary>
        private static HostCapability _capability = HostCapability.Unknown;
        private static float _handshakeAt = -1f;

        /// <summary>Actors that have pinged us or answered our ping with a Pong, i.e. peers whose plugin can be reached by event.</summary>
        private static readonly HashSet<int> ModdedActors = new HashSet<int>();
        private static float _lastHandshakeSentAt = -999f;

        /// <summary>True if `actor`'s plugin has proven itself by handshake. Lets a non-host client pull a player
        /// who installed this mod.</summary>
        internal static bool IsModded(int actor)
        {
            if (actor <= 0) return false;
            if (actor == PhotonNetwork.LocalPlayer?.ActorNumber) return true;   // we are our own peer
            return ModdedActors.Contains(actor);
        }

        internal static bool Available => _capability == HostCapability.Present;

        /// <summary>Kicks off capability detection.
        ///
        /// Called on room join, and again whenever a NEW master client appears
        /// (see Plugin.Update). The master-client handoff is the important case: a host can create the room with this mod loaded, then
        /// later pass mastership to a player who doesn't have it. Without the re-probe, every client would keep
        /// sending teleport requests to a machine that never answers them.</summary>
        internal static void BeginHandshake(bool force = false)
        {
            try
            {
                if (PhotonNetwork.InRoom == false) return;

                if (PhotonNetwork.IsMasterClient)
                {
                    // The host itself: it executes, so there is nothing to decide, and no Pong would ever
                    // come back (it does not ping itself).
                    Reset();
                    _capability = HostCapability.Present;
                    return;
                }

                if (force == false && Time.time - _lastHandshakeSentAt < HandshakeCooldown) return;
                _lastHandshakeSentAt = Time.time;

                Reset();
                _handshakeAt = Time.time;
                PhotonNetwork.RaiseEvent(
                    PingCode, new object[0],
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others },   // every other peer, host included, so we get a Pong BACK
                    SendOptions.SendReliable);
                Plugin.Log?.LogInfo(force ? "[stfix] 房主换人 → 重新握手探测所有人。" : "[stfix] 已向房间里所有人发出握手探测（房主 + 房客）。");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[stfix] 握手探测发送失败: " + e.Message);
            }
        }

        /// <summary>Resolves capability once the wait for the host's Pong has run out with no answer in that window.</summary>
        internal static void Tick()
        {
            if (_capability != HostCapability.Unknown) return;
            if (_handshakeAt < 0f) return;
            if (Time.time - _handshakeAt < HandshakeTimeout) return;

            // No Pong from the host: it does not carry this plugin, so teleports take the fungus path.
            _capability = HostCapability.Absent;
            Plugin.Log?.LogInfo($"[stfix] 房主 {HandshakeTimeout:F0}s 内没响应握手，判定它没装本模组，传送走曲迁菇。");
        }

        internal static void Reset()
        {
            _capability = HostCapability.Unknown;
            _handshakeAt = -1f;
        }

        /// <summary>Drops every handshake-verified peer (room change). Also cancels the re-probe cooldown
        /// so BeginHandshake will actually fire for the new room.</summary>
        internal static void ClearPeers() { ModdedActors.Clear(); _lastHandshakeSentAt = -999f; }

        /// <summary>Asks the host to run WarpPlayer on `mover` at `arrival`.
        ///
        /// Returns false when the caller must keep another path: capability undecided or negative,
        /// we are the host ourselves, or the mover has no network view.</summary>
        internal static bool TryRequest(Character mover, Vector3 arrival)
        {
            if (Available == false) return false;

            try
            {
                if (PhotonNetwork.InRoom == false || PhotonNetwork.IsMasterClient) return false;
                if (mover?.photonView == null) return false;
                if (mover.photonView.ViewID <= 0) return false;

                object[] payload = { mover.photonView.ViewID, arrival };
                RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };

                if (PhotonNetwork.RaiseEvent(ReqCode, payload, options, SendOptions.SendReliable) == false) return false;

                if (Plugin.Verbose.Value) Plugin.Log?.LogInfo($"[stfix] 已向房主请求代执行：{mover.characterName} → {arrival}");
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[stfix] 发送代执行请求失败: " + e.Message);
                return false;
            }
        }

        /// <summary>Asks a teammate who carries this plugin to warp themselves to `destination`.</summary>
        internal static bool RequestPull(Character target, Vector3 destination)
        {
            try
            {
                if (PhotonNetwork.InRoom == false || target?.photonView == null) return false;
                int actor = target.photonView.OwnerActorNr;
                if (actor <= 0) return false;
                if (actor == PhotonNetwork.LocalPlayer?.ActorNumber) return false;

                // Target exactly its owner — and ONLY its owner.
                object[] payload = new object[] { destination };
                RaiseEventOptions options = new RaiseEventOptions { TargetActors = new[] { actor } };
                bool sent = PhotonNetwork.RaiseEvent(PullCode, payload, options, SendOptions.SendReliable);
                if (sent && Plugin.Verbose.Value) Plugin.Log?.LogInfo($"[stfix] 已请 {target.characterName}(actor={actor}) 自己传送过来 → {destination}");
                return sent;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[stfix] 发送拉取请求失败: " + e.Message);
                return false;
            }
        }

        internal static void OnEvent(EventData photonEvent)
        {
            if (photonEvent == null) return;

            switch (photonEvent.Code)
            {
                case PingCode: HandlePing(photonEvent); break;
                case PongCode: HandlePong(photonEvent); break;
                case ReqCode: HandleRequest(photonEvent); break;
                case PullCode: HandlePull(photonEvent); break;
            }
        }

        private static void HandlePing(EventData e)
        {
            try
            {
                int asker = e.Sender;
                if (asker <= 0) return;

                ModdedActors.Add(asker);

                // Answer the asker only, telling it whether we are the host.
                object[] payload = new object[] { PhotonNetwork.IsMasterClient };
                RaiseEventOptions options = new RaiseEventOptions { TargetActors = new[] { asker } };
                PhotonNetwork.RaiseEvent(PongCode, payload, options, SendOptions.SendReliable);

                if (Plugin.Verbose.Value)
                    Plugin.Log?.LogInfo($"[stfix] 回应握手（actor={asker}，自己是房主={PhotonNetwork.IsMasterClient}）。");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[stfix] 回应握手失败: " + ex.Message);
            }
        }

        /// <summary>Someone in the room answered our handshake ping.</summary>
        private static void HandlePong(EventData e)
        {
            try
            {
                int responder = e.Sender;
                if (responder <= 0) return;

                bool added = ModdedActors.Add(responder);

                if (PhotonNetwork.MasterClient?.ActorNumber == responder)
                {
                    _capability = HostCapability.Present;
                    _handshakeAt = -1f;
                    Plugin.Log?.LogInfo("[stfix] 房主已确认装了本模组，拉队友走房主代执行（零延迟）。");
                }
                else if (added && Plugin.Verbose.Value)
                {
                    Plugin.Log?.LogInfo($"[stfix] 房客 actor={responder} 也装了本模组，拉他可以直接让他自己过来。");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[stfix] 处理握手应答失败: " + ex.Message);
            }
        }

        /// <summary>Target side: a teammate asks us to warp our own character to them.</summary>
        private static void HandlePull(EventData e)
        {
            try
            {
                if (!(e.CustomData is object[] payload) || payload.Length < 1) return;
                if (!(payload[0] is Vector3 destination)) return;
                Character me = Character.localCharacter;
                if (me == null || me.data == null) return;
                if (me.data.dead || me.IsGhost) return;   // dead players cannot be warped; host code would throw anyway
                Traverse.Create(me).Method("WarpPlayer", destination, true).GetValue();
                Plugin.Log?.LogInfo($"[stfix] 收到拉取请求 → 传送到 {destination}");
            }
            catch (Exception ex) { Plugin.Log?.LogError("[stfix] 处理拉取请求异常: " + ex); }
        }

        /// <summary>Host side: run WarpPlayer against the requesting player's character, here, on the host.</summary>
        private static void HandleRequest(EventData e)
        {
            if (PhotonNetwork.IsMasterClient == false) return;

            try
            {
                if (!(e.CustomData is object[] payload) || payload.Length < 2) return;

                int viewId = Convert.ToInt32(payload[0]);
                if (!(payload[1] is Vector3 arrival)) return;

                PhotonView photonView = PhotonNetwork.GetPhotonView(viewId);
                Character mover = photonView?.GetComponent<Character>();

                // FAIL CLOSED on a mover we cannot find.
                if (photonView == null || mover == null)
                {
                    Plugin.Log?.LogWarning($"[stfix] 代执行失败：viewId={viewId} 找不到角色。");
                    return;
                }

                photonView.RPC("WarpPlayerRPC", RpcTarget.All, arrival, true);

                if (Plugin.Verbose.Value) Plugin.Log?.LogInfo($"[stfix] 代房客执行传送：{mover.characterName} → {arrival}");
            }
            catch (Exception ex) { Plugin.Log?.LogError("[stfix] 处理代执行请求异常: " + ex); }
        }
    }
}
