/*
 * Finds the game's warp fungus, the item prefab that carries a WarpOnLanding behaviour, caches it,
 * and exposes its name, its id and the minimum time and landing speed at which it warps its
 * thrower. Cast uses it to warp another character to a point. It first tries FungusReserve.
 * Otherwise it has the local character spawn a fungus and drop it above the point, marks the mover
 * as its thrower, holds it still, then releases it with a downward push and takes it back after a
 * timeout. The other helpers find reserve slots and newly dropped fungi by their Photon view ids.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SimpleTeleportFix
{
    /// <summary>
    /// 曲迁菇：游戏里落地就把投掷者传送过去的那个物品。
    ///
    /// 从游戏的物品 prefab 里找出它（带落地传送行为的那个），记下名字、id 和它触发传送的最短时间 / 最低速度；
    /// 房客传送队友的最后手段 Cast 先动用备用菇，没有就现场生成一个在落点上方放下。
    /// </summary>
    internal static class WarpFungus
    {
        private static Item _prefab;
        private static WarpOnLanding _warp;

        /// <summary>曲迁菇 prefab 名；没找到时为空。</summary>
        internal static string PrefabName => Resolve() ? _prefab.gameObject.name : "";

        /// <summary>曲迁菇 itemID；没找到时为 0。</summary>
        internal static int FungusItemId => Resolve() ? _prefab.itemID : 0;

        /// <summary>prefab 自带的：投出后至少过这么久落地才触发传送。</summary>
        internal static float WarpMinTime => Resolve() ? _warp.minTime : 0f;

        /// <summary>prefab 自带的：落地速度至少这么大才触发传送。</summary>
        internal static float WarpMinVelocity => Resolve() ? _warp.minVelocity : 0f;

        /// <summary>曲迁菇在落点上方多少米出现（FungusSpawnHeight 配置）。</summary>
        internal static float SpawnHeight => Plugin.FungusSpawnHeight.Value;

        /// <summary>在游戏的物品 prefab 里找带落地传送行为的那个，找到后一直沿用。</summary>
        private static bool Resolve()
        {
            // Only a prefab that was found is cached. While no prefab carries WarpOnLanding, every
            // property access searches again, and the properties fall back to an empty name, id 0
            // and thresholds of 0.
            if (_prefab != null) return true;
            _prefab = ItemDatabase.Prefabs.FirstOrDefault(p => p != null && p.GetComponent<WarpOnLanding>() != null);
            if (_prefab == null) return false;
            _warp = _prefab.GetComponent<WarpOnLanding>();
            if (Plugin.Verbose.Value)
                Plugin.Log?.LogInfo($"[stfix] 曲迁菇 prefab={_prefab.gameObject.name} id={_prefab.itemID} minTime={_warp.minTime} minVelocity={_warp.minVelocity}");
            return true;
        }

        /// <summary>房客把队友传送到 arrival 的最后手段：先动用备用菇；没有储备就让本机角色手里生成一个，
        /// 丢到落点上方，标记队友为投掷者后悬停、放下；FungusTimeout 秒内没触发传送就回收。</summary>
        internal static IEnumerator Cast(Character mover, Vector3 arrival)
        {
            // Each outcome of the reserve attempt is reported to FungusReserve. Success ends the
            // cast, and failure falls through to spawning a fresh fungus.
            if (FungusReserve.TryCast(mover, arrival))
            {
                FungusReserve.ReportRefillSuccess();
                yield break;
            }
            FungusReserve.ReportRefillFailure();   // 要用时没有储备

            // 客人不能 InstantiateItemRoom，只能手里生成再丢下去（同 CreateViaHost）
            Vector3 spawn = arrival + Vector3.up * SpawnHeight;
            PhotonView fresh = null;
            // The spawn point lies SpawnHeight metres above the arrival, so arrival (10, 0, 5)
            // with a height of 3 gives (10, 3, 5). Without a local character nothing is spawned
            // and fresh stays null.
            Character self = Character.localCharacter;
            if (self != null) yield return FungusReserve.SpawnAndDrop(self, spawn, pv => fresh = pv);
            if (fresh == null)
            {
                Plugin.Log?.LogWarning($"[stfix] 没有可用的曲迁菇（prefab 没解析出来或手里有东西），{mover.characterName} 这次传送不了。");
                yield break;
            }

            // The id is kept before the waits so the log lines can still name it after the fungus
            // is gone.
            int viewId = fresh.ViewID;
            // Giving the mover's view id as thrower makes the landing warp the mover rather than
            // this client's character. The kinematic call then pins the fungus at the spawn point.
            fresh.RPC("RPC_SetThrownData", RpcTarget.All, new object[] { mover.photonView.ViewID, 0f });
            fresh.RPC("SetKinematicRPC", RpcTarget.All, new object[] { true, spawn, Quaternion.identity });
            // The hover outlasts the prefab's minimum time by 0.05 s, with a floor of 0.15 s:
            // minTime 0.5 waits 0.55 s, and minTime 0 waits 0.15 s.
            yield return new WaitForSeconds(Mathf.Max(0.15f, WarpMinTime + 0.05f));
            // A fungus destroyed while hovering compares equal to null.
            if (fresh == null) yield break;

            // The push is the larger of the configured impulse and 40 times the minimum landing
            // speed: an impulse of 100 with minVelocity 4 gives 160.
            float impulse = Mathf.Max(Plugin.FungusImpulse.Value, WarpMinVelocity * 40f);
            fresh.RPC("SetKinematicRPC", RpcTarget.All, new object[] { false, spawn, Quaternion.identity });
            fresh.RPC("ApplyForceRPC", RpcTarget.All, new object[] { Vector3.down * impulse, Vector3.zero });
            if (Plugin.Verbose.Value)
                Plugin.Log?.LogInfo($"[stfix] 现场曲迁菇落下 → {mover.characterName} viewId={viewId} spawn={spawn} impulse={impulse}");

            // A fungus that still exists after FungusTimeout seconds has warped no one and is
            // taken back.
            yield return new WaitForSeconds(Plugin.FungusTimeout.Value);
            if (fresh != null && TryForceDestroy(fresh, fresh.gameObject))
                Plugin.Log?.LogInfo($"[stfix] 曲迁菇 viewId={viewId} {Plugin.FungusTimeout.Value:F1}s 内没有触发传送，已回收。");
        }

        /// <summary>房客删除不归自己的菇：先接管它的 PhotonView，再网络销毁。对象没了才算成功。</summary>
        internal static bool TryForceDestroy(PhotonView pv, GameObject go)
        {
            try
            {
                // Ownership is taken first because only the owner or the host may network-destroy
                // an object. An exception from either call is only logged, and the result is
                // judged by whether the object is gone.
                pv.TransferOwnership(PhotonNetwork.LocalPlayer);
                PhotonNetwork.Destroy(go);
            }
            catch (Exception e) { Plugin.Log?.LogDebug($"[stfix] 接管销毁曲迁菇异常: {e.Message}"); }
            if (go == null) return true;
            Plugin.Log?.LogDebug($"[stfix] 接管销毁曲迁菇 viewId={pv.ViewID} 失败，对象还在。");
            return false;
        }

        /// <summary>owner 背包里放着 prefab 这种物品的栏位；没有时返回 255。</summary>
        internal static byte FindReserveSlot(Character owner, string prefab)
        {
            // The items sit behind a non-public refs field and are read by reflection with
            // Harmony's Traverse. A missing value gives 255.
            CharacterItems items = Traverse.Create(owner).Field("refs").Field("items").GetValue<CharacterItems>();
            if (items == null) return 255;
            // Slots are matched by object name against the prefab name. 255 marks no match because
            // the result is a byte.
            for (int i = 0; i < items.slots.Length; i++)
                if (items.slots[i] != null && items.slots[i].gameObject.name == prefab) return (byte)i;
            return 255;
        }

        /// <summary>场景里（含未激活的）所有曲迁菇的 viewId。</summary>
        internal static HashSet<int> SnapshotFungusViews() =>
            new HashSet<int>(SceneFungi().Select(itm => itm.photonView.ViewID));

        /// <summary>viewId 不在 known 里、由 owner 丢出的曲迁菇；没有时返回 null。</summary>
        internal static Item FindFreshFungus(HashSet<int> known, Character owner) =>
            SceneFungi().FirstOrDefault(itm => !known.Contains(itm.photonView.ViewID)
                && Traverse.Create(itm).Field("lastThrownCharacter").GetValue<Character>() == owner);

        /// <summary>
        /// Takes every Item in the scene, inactive ones included, whose id is the fungus id and
        /// which has a PhotonView, so every result has a view id to snapshot or compare.
        /// </summary>
        private static IEnumerable<Item> SceneFungi()
        {
            int fungusId = FungusItemId;
            return UnityEngine.Object.FindObjectsByType<Item>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                              .Where(itm => itm != null && itm.itemID == fungusId && itm.photonView != null);
        }
    }
}
