/*
 * Intercepts the host mod's Teleport method, found by name through reflection, and does the move
 * itself while reusing the host's own Validate, anchor lookup and arrival resolution. On the
 * master client, when helpers are missing, or when any step throws, Prefix returns true and the
 * original runs. On a client, a local mover is warped directly. A remote mover tries
 * HostRelay.TryRequest first, then HostRelay.RequestPull if its owner has answered the handshake,
 * and finally a WarpFungus coroutine started on the Plugin instance.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SimpleTeleportFix
{
    /// <summary>
    /// 拦截 SimpleTeleport.TeleportService.Teleport(mover, anchor, out message) 并在方法前就地完成传送。
    ///
    /// Patch 的关键：null 守卫、原版校验 (Validate)、解析锚点 (TryGetAnchorPosition)。
    /// 这些守卫原样保留。
    ///
    /// 房主走原版逻辑；房客传送本机角色时直接 WarpPlayer，传送别人时依次尝试：房主代执行、
    /// 请装了本模组的队友自己过来、最后起曲迁菇蹭过去完成传送。
    /// </summary>
    [HarmonyPatch]
    internal static class TeleportPatch
    {
        // 用字符串查宿主类型，本项目不直接引用宿主程序集。
        private static readonly Type HostType =
            AccessTools.TypeByName("SimpleTeleport.TeleportService");
        /// <summary>
        /// Matches only the overload taking two Characters and a by-ref string; if it is absent,
        /// Target is null and Prepare turns the patch off.
        /// </summary>
        private static readonly MethodBase Target = AccessTools.Method(
            HostType, "Teleport",
            new Type[] { typeof(Character), typeof(Character), typeof(string).MakeByRefType() });

        private static readonly MethodInfo ValidateMethod = AccessTools.Method(HostType, "Validate");
        private static readonly MethodInfo DescribeMethod = AccessTools.Method(HostType, "Describe");
        private static readonly MethodInfo TryAnchorMethod =
            AccessTools.Method(HostType, "TryGetAnchorPosition");
        private static readonly MethodInfo ArrivalMethod =
            AccessTools.Method(HostType, "ResolveArrivalPoint");
        private static readonly FieldInfo LastTeleportTimeField =
            AccessTools.Field(HostType, "_lastTeleportTime");

        /// <summary>
        /// Harmony calls Prepare before patching; false means this class patches nothing.
        /// </summary>
        private static bool Prepare() => Target != null;

        private static MethodBase TargetMethod() => Target;

        /// <summary>返回 false 跳过原方法，返回 true 执行原方法。</summary>
        private static bool Prefix(Character mover, Character anchor, ref string message)
        {
            // Null movers, null anchors and self-teleports fall through to the original untouched.
            if (mover == null || anchor == null || mover == anchor) return true;
            if (ValidateMethod == null || TryAnchorMethod == null) return true;

            // 房主本来就是宿主真正跑 WarpPlayer 的那台机器，必须保留原版传送结算链路。
            if (PhotonNetwork.IsMasterClient)
            {
                if (Plugin.Verbose.Value)
                    Plugin.Log?.LogInfo($"[stfix] 本机是房主，走原版逻辑：{mover.characterName} -> {anchor.characterName}");
                return true;
            }

            try
            {
                // ---- 守卫：全部照抄宿主原方法 ----
                object errEnum = ValidateMethod.Invoke(null, new object[] { mover, anchor });
                string errName = errEnum?.ToString();
                // Validate's result is judged by its enum name: a null result or "None" passes,
                // and anything else becomes a refusal whose text comes from Describe or a fixed
                // fallback.
                if (errName != null && errName != "None")
                {
                    message = DescribeMethod?.Invoke(null, new object[] { errEnum, mover }) as string
                           ?? "暂时无法传送";
                    return false;   // 宿主原方法也是这么处理的（false -> MessageToPlayer -> return）
                }

                // The second slot receives TryGetAnchorPosition's out parameter; reflection writes
                // it back into this array after Invoke.
                object[] anchorArgs = new object[] { anchor, null };
                object posRes = TryAnchorMethod.Invoke(null, anchorArgs);
                // `is not true` also rejects null or non-bool results.
                if (posRes is not true)
                {
                    message = "目标位置未知";
                    return false;
                }
                // If the out slot did not come back as a Vector3, the anchor's Center is used
                // instead.
                Vector3 finalPosition = anchorArgs[1] is Vector3 p ? p : anchor.Center;

                Vector3 arrival = finalPosition;
                if (ArrivalMethod != null)
                {
                    object safeArrival = ArrivalMethod.Invoke(null, new object[] { mover, anchor, finalPosition });
                    // A non-Vector3 result leaves arrival at the raw anchor position.
                    if (safeArrival is Vector3 safe) arrival = safe;
                }

                // 原方法成功路径末尾会写这个时间戳（冷却起点）。我们绕过了原方法，
                // 这里要替它写上，否则冷却计时就是错的。
                try { LastTeleportTimeField?.SetValue(null, Time.unscaledTime); }
                catch (Exception e) { Plugin.Log?.LogDebug($"[stfix] 更新 _lastTeleportTime 失败: {e.Message}"); }

                // The cooldown timestamp above is already written at this point, so it counts even
                // if a later route fails to deliver.
                if (mover.IsLocal)
                {
                    // 没有要代执行的队友，直接传送本机角色。
                    Traverse.Create(mover).Method("WarpPlayer", arrival, true).GetValue();
                    message = null;
                    if (Plugin.Verbose.Value)
                        Plugin.Log?.LogInfo($"[stfix] 本地直传 {mover.characterName} -> {arrival}");
                    return false;
                }

                if (!mover.IsLocal)
                {
                    // Relay ONLY on positive proof that the host carries this mod.
                    // Unverified hosts (undecided/absent) take the paths below.
                    if (Plugin.UseHostRelay.Value && HostRelay.TryRequest(mover, arrival)) { message = null; return false; }

                    // Host unavailable: ask a teammate who carries this mod to come to the arrival point.
                    Character localPlayer = Character.localCharacter;
                    // Asking a teammate to come here is only tried while the local player is alive
                    // and not a ghost.
                    if (localPlayer != null && localPlayer.data != null && !localPlayer.data.dead && !localPlayer.IsGhost)
                    {
                        // A mover with no view or owner yields actor 0, which IsModded rejects.
                        int moverActor = mover.photonView?.OwnerActorNr ?? 0;
                        if (HostRelay.IsModded(moverActor) && HostRelay.RequestPull(mover, arrival)) { message = null; return false; }
                    }

                    // Last resort: the fungus.
                    if (Plugin.Instance != null)
                    {
                        Plugin.Instance.StartCoroutine(WarpFungus.Cast(mover, arrival));
                        message = null;
                        return false;
                    }
                    // With no Plugin instance to host the coroutine, the original method runs
                    // instead.
                    return true;
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError($"[stfix] Teleport Prefix 异常，回退宿主原逻辑: {e}");
                return true;
            }
            return true;
        }
    }
}
