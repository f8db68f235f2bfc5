/*
 * Keeps a per-player reserve of frozen teleport mushrooms parked at a hidden point and hands one
 * out when that player teleports. Maintain wakes once a second, reads every character, and detects
 * edges such as a join, scene change, campfire entry, revive, wake-up or a rising status sum. Each
 * edge marks an actor in WantRefill, after which Maintain calls RefillFor for each marked actor
 * and then prunes actors who have left. The master spawns reserves with InstantiateItemRoom; other
 * clients spawn one in their own player's hand and drop it at the hidden point through CreateViaHost,
 * and only claim other players' reserves. TryCast takes a
 * reserve out of Pool and hovers it above the landing point; ReleaseRoutine drops it, and
 * ReapAfterTimeout later returns it or disposes of it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace SimpleTeleportFix
{
    /// <summary>
    /// 保险菇（曲迁菇）备用储备。
    ///
    /// 在隐藏点为每个玩家保留 2 个已冻结的曲迁菇。维护协程按触发条件
    /// （新玩家加入、场景切换、进入篝火范围、复活、苏醒、状态临界）标记玩家，
    /// 再逐个补满储备；房主直接生成，客人委托房主生成（见 CreateViaHost）。
    /// 传送时 TryCast 取出一个备用菇悬停在落点上方，随后放下；超时没用掉就送回隐藏点。
    ///
    /// 冻结状态全程用 SetKinematicRPC 切换。
    /// </summary>
    internal static class FungusReserve
    {
        /// <summary>
        /// Cap on each actor's list in Pool: RefillFor stops spawning once a list reaches it,
        /// DiscoverExisting stops claiming at it, and ReapAfterTimeout only puts a mushroom back
        /// while the list is below it.
        /// </summary>
        internal const int ReservePerPlayer = 2;

        // 下一次补菇距上一次至少这么久（防止连锁触发刷爆）
        private const float RefillInterval = 1.5f;

        // 送回隐藏点后，超过这么久仍没进储备就销毁（防止传送丢包时菇永久残留在隐藏点）
        private const float ReapTimeout = 3f;

        // 场景切换检测：记录上一个场景名
        private static string _lastScene;

        /// <summary>
        /// False until DetectSceneChange sees its first scene name; that first change counts as an
        /// initial entry and marks only the local player.
        /// </summary>
        private static bool _sceneSeen;

        // 玩家基线是否已建立（首次扫描只建基线，不触发）
        private static bool _actorsInitialized;

        /// <summary>
        /// Spawning, freezing and returning all use this point, and DiscoverExisting treats any
        /// mushroom within 50 units of it as a reserve candidate.
        /// </summary>
        private static readonly Vector3 HidePos = new Vector3(0f, -3000f, 0f);

        /// <summary>冻结储备：actor -> 2 个曲迁菇 PhotonView</summary>
        private static readonly Dictionary<int, List<PhotonView>> Pool =
            new Dictionary<int, List<PhotonView>>();

        /// <summary>
        /// Time.time of each actor's last spawn attempt, checked against RefillInterval in
        /// RefillFor. For example, an attempt at 10.0 blocks the next one until 11.5.
        /// PromoteRiskyActors removes the entry so that an early refill is not throttled.
        /// </summary>
        private static readonly Dictionary<int, float> LastRefill =
            new Dictionary<int, float>();

        /// <summary>viewId -> 触发者 actor：TryCast 动用时记下，
        /// ReapAfterTimeout 据此把没用掉的菇归位。</summary>
        private static readonly Dictionary<int, int> InFlight =
            new Dictionary<int, int>();

        /// <summary>正在请求房主补菇的 actor，防止维护轮询重入重复委托。</summary>
        private static readonly HashSet<int> Syncing = new HashSet<int>();

        /// <summary>本轮维护要补菇的玩家 actor 集合。
        /// 由触发检测写入，维护时逐个处理后清除。</summary>
        private static readonly HashSet<int> WantRefill = new HashSet<int>();

        /// <summary>上一轮维护扫描时在篝火范围内的玩家 actor，用于检测"刚进入"的边沿。</summary>
        private static readonly HashSet<int> NearCampfireActors = new HashSet<int>();

        /// <summary>记录已知玩家 actor（场景换张地图/新加入的检测基线）。</summary>
        private static readonly HashSet<int> KnownActors = new HashSet<int>();

        /// <summary>记录玩家死亡状态，用于检测复活边沿。</summary>
        private static readonly Dictionary<int, bool> LastDead = new Dictionary<int, bool>();

        /// <summary>记录玩家昏迷状态，用于检测苏醒边沿（苏醒 = 福音，要把昏迷时本该补的备用菇补回来）。</summary>
        private static readonly Dictionary<int, bool> LastDowned = new Dictionary<int, bool>();

        // ---------- 状态临界前置补菇 ----------
        // 背景：昏倒检测（IsDowned）唯一的局限是"发生之后"才知道。低体温/饥饿/中毒属性
        // 破 100 的瞬间人还站着、还能捡菇，那一窗口我们可以抢上去；掉出冻伤之类的一击倒地
        // 速度比维护扫描还快，检测必然先到"已经倒了"那一步，救不了 ——
        // 这属救不了的那拨，不归这条链路管。
        // 实现：读 CharacterAfflictions.statusSum，达到 PassOutRisk 阈值后开始计时，
        // 过了 RiskyDelay 且玩家"空手"时（避免挡拾取）补菇。
        // 字段读不到时 GetPassOutRisk 吞掉异常返回 0，功能等于关闭，不会崩。

        /// <summary>当前处于状态临界、等待提前补菇的玩家 actor。</summary>
        private static readonly HashSet<int> RiskyActors = new HashSet<int>();

        /// <summary>首次进入临界的时间（Time.time）。</summary>
        private static readonly Dictionary<int, float> RiskySince = new Dictionary<int, float>();
        /// <summary>
        /// Actors whose current risk window has already been used, either by promotion or by giving
        /// up after RiskyGiveUp. While an actor is listed, DetectPlayerEvents starts no new timer
        /// for them. The entry is cleared only when the status sum falls below the threshold, the
        /// actor is downed, the feature is turned off, or Prune drops the actor.
        /// </summary>
        private static readonly HashSet<int> RiskyConsumed = new HashSet<int>();

        /// <summary>
        /// 临界持续这么久说明这个人在忙（拿着东西/在爬/被扛），
        /// 放弃提前补菇交给常规补货兜底——永远不现场刷新菇，因为落地的绝对时序无法保证。
        /// </summary>
        private const float RiskyGiveUp = 5f;

        /// <summary>
        /// 运行时前置量（动态版的 RiskyDelay 配置）。
        /// 初始等于配置值；每次补备用菇全部失败（无可用菇+储备为空）时被调小一档
        /// → 越倒越难补、越倒越要提前，正是想要的反馈。玩家改 RiskyDelay 配置时
        /// 重置回配置值（_lastConfiguredDelay 做变化检测）。
        /// 辅助玩家手动提前补在曲迁菇场景下可能来不及（补出的菇在打开的背包里/
        /// 加入房主后从隐藏点收集的菇不能用作逃生代币），此方法仅在最后兜底。
        /// </summary>
        private static float _dynamicDelay = -1f;
        /// <summary>
        /// Starts at -1 so that the first read of CurrentRiskyDelay sees a change for any
        /// non-negative config value and loads it into _dynamicDelay.
        /// </summary>
        private static float _lastConfiguredDelay = -1f;
        /// <summary>
        /// Returns the dynamic delay and resyncs it to the RiskyDelay config whenever the
        /// configured value changes. A lowered dynamic value therefore lasts until the setting is
        /// edited or ResetDynamicDelay runs.
        /// </summary>
        internal static float CurrentRiskyDelay
        {
            get
            {
                float cfg = Plugin.RiskyDelay.Value;
                if (!Mathf.Approximately(cfg, _lastConfiguredDelay))
                {
                    _lastConfiguredDelay = cfg;
                    _dynamicDelay = cfg;   // 玩家重新配置 → 动态值清零
                    if (Plugin.Verbose.Value)
                        Plugin.Log?.LogInfo($"[stfix] RiskyDelay 配置变化 → 动态前置量重置为 {cfg:F1}s。");
                }
                return _dynamicDelay;
            }
        }

        /// <summary>
        /// 房主报告"备用菇全部补失败"（无菇可用 + 储备为空）。
        /// 动态前置量调小一档（最小 0s），让玩家在下一次临界时更早达到补菇信号。
        /// </summary>
        internal static void ReportRefillFailure()
        {
            // Reads through the property so that a pending config change is applied first.
            // Example: a dynamic delay of 1.2 s drops to 0.7, then 0.2, then 0. At 0, newVal
            // equals cur, so nothing is written or logged.
            float cur = CurrentRiskyDelay;
            float newVal = Mathf.Max(0f, cur - 0.5f);
            if (newVal < cur)
            {
                _dynamicDelay = newVal;
                Plugin.Log?.LogWarning($"[stfix] 备用菇没赶上（昏迷时无菇可用）→ 本房间标记提前到 {newVal:F1}s。");
            }
        }

        /// <summary>补成功时的回调（目前不做任何调整）。</summary>
        internal static void ReportRefillSuccess()
        {
        }

        /// <summary>
        /// Sets both fields back to -1, so the next CurrentRiskyDelay read sees a config change and
        /// reloads the configured value.
        /// </summary>
        internal static void ResetDynamicDelay()
        {
            _dynamicDelay = -1f;
            _lastConfiguredDelay = -1f;
        }

        /// <summary>隐藏点坐标。</summary>
        internal static Vector3 Hideout => HidePos;

        // ============================================================
        //  触发检测：统一扫描玩家集合（维护轮询每 1s 调用一次）
        // ============================================================

        /// <summary>扫描所有玩家，检测：①新加入 ②场景切换 ③篝火范围边沿 ④复活 ⑤苏醒
        /// ⑥状态临界（statusSum 达到 PassOutRisk）。
        /// 有变化则标记 WantRefill。</summary>
        private static void DetectRefillTriggers(Character[] all)
        {
            // All three detectors only add actors to WantRefill, so their order does not change
            // which actors get marked in a pass.
            DetectPlayerEvents(all);
            DetectSceneChange(all);
            DetectCampfireProximity(all);
        }

        /// <summary>检测场景切换（如龙后地图结束进入补给站）。
        /// 换张地图不会创建/销毁玩家，故靠这里兜底。</summary>
        private static void DetectSceneChange(Character[] all)
        {
            try
            {
                string cur = SceneManager.GetActiveScene().name;
                // _lastScene starts null, so the first name read counts as a change; after that,
                // only a different active scene name gets past this check.
                if (cur == _lastScene) return;
                _lastScene = cur;
                bool isFirst = !_sceneSeen;
                _sceneSeen = true;

                // 读本机玩家 actor（用于过滤：首轮场景检测只补本机，不动其他人）
                int localActor = 0;
                // Falls back to 0 when there is no local character or view. A value of 0 disables
                // the local-only filter below, so a first scene seen without a local character
                // marks every player.
                try { localActor = Character.localCharacter?.photonView?.OwnerActorNr ?? 0; }
                catch { }

                int lit = 0;
                foreach (var c in all)
                {
                    if (c == null || c.data == null || !c.IsPlayerControlled) continue;
                    if (c.photonView == null) continue;
                    int actor = c.photonView.OwnerActorNr;
                    if (actor <= 0) continue;
                    // 首轮场景检测只标记本机（避免中途加入时把别人的菇也补掉）
                    if (isFirst && localActor > 0 && actor != localActor) continue;
                    WantRefill.Add(actor);
                    lit++;
                }
                Plugin.Log?.LogInfo(isFirst
                    ? $"[stfix] 首次进入场景（{cur}）→ 只标记本机玩家备货（中途加入时不打扰其他人）。"
                    : $"[stfix] 场景切换（{cur}）→ 标记 {lit} 名玩家备货。");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogDebug($"[stfix] 读取场景名失败: {ex.Message}");
            }
        }

        /// <summary>
        /// An actor is marked only on the pass where they enter the radius: currentlyNear is
        /// rebuilt every pass, and actors already in last pass's NearCampfireActors snapshot are
        /// skipped. Dead characters are excluded, so they drop out of the snapshot, and approaching
        /// again after a revive counts as a new entry.
        /// </summary>
        private static void DetectCampfireProximity(Character[] all)
        {
            try
            {
                var currentlyNear = new HashSet<int>();
                foreach (var c in all)
                {
                    if (c == null || c.data == null || !c.IsPlayerControlled) continue;
                    if (c.photonView == null || c.data.dead) continue;
                    int actor = c.photonView.OwnerActorNr;
                    if (actor <= 0) continue;
                    float nearest;
                    if (IsNearCampfire(c, out nearest))
                    {
                        currentlyNear.Add(actor);
                        bool newEntry = !NearCampfireActors.Contains(actor);
                        if (newEntry)
                        {
                            WantRefill.Add(actor);
                            Plugin.Log?.LogInfo(
                                $"[stfix] {c.characterName}(actor={actor}) 进入篝火范围"
                                + $"（最近 {nearest:F1} 米，阈值 {Plugin.CampfireRadius.Value:F0}）→ 标记备货。");
                        }
                    }
                }
                // 更新快照
                NearCampfireActors.Clear();
                // Replacing the snapshot wholesale forgets actors who left the radius or were
                // skipped this pass, so their next approach triggers a refill again.
                NearCampfireActors.UnionWith(currentlyNear);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogDebug($"[stfix] 篝火范围检测失败: {ex.Message}");
            }
        }

        /// <summary>检测玩家事件：新玩家加入、死亡↔复活、昏迷↔苏醒边沿。</summary>
        private static void DetectPlayerEvents(Character[] all)
        {
            try
            {
                // 首次扫描（只建基线，不触发）
                if (!_actorsInitialized)
                {
                    // The first pass only records who exists and their dead and downed flags.
                    // Without this baseline, every player present at start would look like a new
                    // join and be marked.
                    foreach (var c in all)
                    {
                        if (c == null || c.data == null || !c.IsPlayerControlled) continue;
                        var pv = c.photonView;
                        if (pv == null) continue;
                        int actor = pv.OwnerActorNr;
                        if (actor <= 0) continue;
                        KnownActors.Add(actor);
                        LastDead[actor] = c.data.dead;
                        LastDowned[actor] = IsDowned(c.data);
                    }
                    _actorsInitialized = true;
                    return;
                }

                foreach (var c in all)
                {
                    if (c == null || c.data == null || !c.IsPlayerControlled) continue;
                    var pv = c.photonView;
                    if (pv == null) continue;
                    int actor = pv.OwnerActorNr;
                    if (actor <= 0) continue;

                    // ---- 新玩家加入 ----
                    if (KnownActors.Add(actor))
                    {
                        // Reached only when KnownActors.Add returned true, so the same call both
                        // detects a join and records the actor for later passes.
                        WantRefill.Add(actor);
                        Plugin.Log?.LogInfo(
                            $"[stfix] 新玩家 {c.characterName}(actor={actor}) 加入 → 标记备货。");
                    }

                    // ---- 复活检测 ----
                    bool isDead = c.data.dead;
                    // Fires only on a dead-to-alive transition; an actor with no stored entry
                    // cannot fire here on the first pass that sees them.
                    if (LastDead.TryGetValue(actor, out bool wasDead) && wasDead && !isDead)
                    {
                        WantRefill.Add(actor);
                        Plugin.Log?.LogInfo(
                            $"[stfix] {c.characterName}(actor={actor}) 已复活 → 标记备货。");
                    }
                    LastDead[actor] = isDead;

                    // ---- 苏醒（昏迷边沿）检测 ----
                    bool downed = IsDowned(c.data);
                    // Same edge rule as the revive check: only a downed-to-awake transition with a
                    // stored previous value marks the actor.
                    if (LastDowned.TryGetValue(actor, out bool wasDowned) && wasDowned && !downed)
                    {
                        WantRefill.Add(actor);
                        Plugin.Log?.LogInfo(
                            $"[stfix] {c.characterName}(actor={actor}) 已苏醒 → 标记备货。");
                    }
                    LastDowned[actor] = downed;

                    // ---- 状态临界前置补菇（rising-edge detection）----
                    float risk = Plugin.PassOutRisk.Value;
                    // A PassOutRisk of 0 or less turns the early refill off. Downed players also
                    // take the else branch, which clears their timer and consumed flag, because
                    // the wake-up edge handles them.
                    if (risk > 0f && !downed)
                    {
                        float stat = GetPassOutRisk(c);
                        // Example: with PassOutRisk at 0.9, a status sum of 0.95 starts a timer
                        // once per window. A later drop to 0.5 clears the timer and the consumed
                        // flag, so the next rise can start another window.
                        bool atRisk = stat >= risk;
                        if (atRisk)
                        {
                            // RiskyActors.Add returns false for an actor already timing, so
                            // RiskySince keeps the time of the first crossing rather than being
                            // reset every pass.
                            if (!RiskyConsumed.Contains(actor) && RiskyActors.Add(actor))
                            {
                                RiskySince[actor] = Time.time;
                                Plugin.Log?.LogInfo(
                                    $"[stfix] {c.characterName}(actor={actor}) 状态 {stat:F2} 达临界，"
                                    + $"等 {CurrentRiskyDelay:F1}s、确认能插进去后立即备货。");
                            }
                        }
                        else
                        {
                            RiskyActors.Remove(actor);
                            RiskySince.Remove(actor);
                            RiskyConsumed.Remove(actor);
                        }
                    }
                    else
                    {
                        RiskyActors.Remove(actor);
                        RiskySince.Remove(actor);
                        RiskyConsumed.Remove(actor);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogDebug($"[stfix] 检测玩家事件失败: {ex.Message}");
            }
        }

        /// <summary>读 CharacterAfflictions.statusSum（破 1 = 即将昏迷/死亡）。
        /// 读不到时返回 0（=功能无效但不崩）。</summary>
        private static float GetPassOutRisk(Character c)
        {
            try
            {
                // Reaches the afflictions object through the refs field with Harmony's Traverse.
                // Any missing field or exception yields 0, which can never meet the positive
                // threshold checked by the caller, so the feature stays idle.
                var aff = Traverse.Create(c).Field("refs").Field("afflictions").GetValue<CharacterAfflictions>();
                return aff?.statusSum ?? 0f;
            }
            catch { return 0f; }
        }

        /// <summary>判断角色是否昏迷（含半昏迷），但排除死亡。
        /// 排除死亡的原因：死人不需要补菇，复活后边沿检测会触发补。</summary>
        private static bool IsDowned(CharacterData d)
        {
            // Dead characters return false even if their other flags are set; otherwise being
            // passed out, fully passed out or not fully conscious each count as downed.
            if (d == null) return false;
            if (d.dead) return false;
            return d.passedOut || d.fullyPassedOut || !d.fullyConscious;
        }

        /// <summary>状态临界计时器晋升（无视距离）：临界已达 RiskyDelay 且玩家空手 → 立即补菇。
        /// 超过 RiskyGiveUp 仍没空手就放弃本次窗口。
        /// 状态回落（statusSum 降到阈值下）会在 DetectPlayerEvents 里清零计时器。</summary>
        private static void PromoteRiskyActors(Character[] all)
        {
            // Loops over characters rather than over RiskyActors so it can check their hands. Each
            // pending actor gives up, waits or is promoted. Example: with a 1.0 s delay and a
            // timer started at 20.0, the pass at 21.0 promotes the actor if their hand is empty.
            // If the hand stays full, the first pass after 25.0 gives up. Either way,
            // RiskyConsumed blocks a second timer in the same window.
            if (RiskyActors.Count == 0) return;
            float now = Time.time;
            foreach (var c in all)
            {
                if (c == null || c.data == null || !c.IsPlayerControlled) continue;
                var pv = c.photonView;
                if (pv == null) continue;
                int actor = pv.OwnerActorNr;
                if (actor <= 0) continue;
                if (!RiskyActors.Contains(actor)) continue;
                if (!RiskySince.TryGetValue(actor, out float since)) continue;
                float sinceElapsed = now - since;
                if (sinceElapsed > RiskyGiveUp)
                {
                    RiskyActors.Remove(actor);
                    RiskySince.Remove(actor);
                    RiskyConsumed.Add(actor);
                    Plugin.Log?.LogInfo(
                        $"[stfix] {c.characterName}(actor={actor}) 临界 {sinceElapsed:F1}s 一直在忙，放弃本次窗口。");
                    continue;
                }
                // Promotion needs both the elapsed delay and an empty hand; a full hand just waits
                // for a later pass.
                if (sinceElapsed < CurrentRiskyDelay || !IsHandsFree(c)) continue;
                WantRefill.Add(actor);
                // Removing the throttle entry lets RefillFor spawn immediately even if a spawn
                // happened within the last RefillInterval.
                LastRefill.Remove(actor);   // 提前补绕过节流
                RiskyActors.Remove(actor);
                RiskySince.Remove(actor);
                RiskyConsumed.Add(actor);
                Plugin.Log?.LogInfo(
                    $"[stfix] {c.characterName}(actor={actor}) 状态临界已 {sinceElapsed:F1}s 且空手 → 立即备货。");
            }
        }

        /// <summary>队友/自己手上是不是空手（currentItem 为空）。
        /// 手里拿着东西就不在"还有空闲时机"里，避免挡拾取/挡当前操作。
        /// 读取失败视为不空手（跳过更安全）。</summary>
        private static bool IsHandsFree(Character c)
        {
            // A null data also reads as hands free through the null-conditional; only an exception
            // returns false.
            try { return c.data?.currentItem == null; }
            catch { return false; }
        }

        // ---------- 篝火判定 ----------

        /// <summary>角色中心到最近一个 Campfire 的距离是否在 CampfireRadius 之内。</summary>
        private static bool IsNearCampfire(Character c, out float nearest)
        {
            // nearest stays at float.MaxValue, and the method returns false, when no campfire list
            // is available or the character's centre cannot be read; null entries are skipped. The
            // radius check is inclusive, so with a radius of 10 a distance of exactly 10 counts as
            // near.
            nearest = float.MaxValue;
            var list = FindAllCampfires();
            if (list == null || list.Count == 0) return false;

            Vector3 pos;
            try { pos = c.VirtualCenter; }
            catch { return false; }

            foreach (var cf in list)
            {
                if (cf == null) continue;
                float d = Vector3.Distance(pos, cf.transform.position);
                if (d < nearest) nearest = d;
            }
            return nearest <= Plugin.CampfireRadius.Value;
        }

        /// <summary>取静态成员 Campfire.ALL_CAMPFIRES。</summary>
        private static List<Campfire> FindAllCampfires()
        {
            try
            {
                // Reads the static field again on every call; any failure returns null, which
                // IsNearCampfire treats as having no campfires.
                return Traverse.Create(typeof(Campfire))
                               .Field("ALL_CAMPFIRES")
                               .GetValue<List<Campfire>>();
            }
            catch { return null; }
        }

        // ---------- 储备 ----------

        private static string DescribePool()
        {
            // Formats each actor's count of live views, for example actor1:2, actor3:1, with fixed
            // text for an empty pool or a read failure.
            try
            {
                if (Pool.Count == 0) return "(空)";
                return string.Join(", ", Pool.Select(
                    kv => $"actor{kv.Key}:{kv.Value.Count(v => v != null)}"));
            }
            catch { return "(读取失败)"; }
        }

        /// <summary>
        /// 把"也许已经存在的"备用菇认领进池。
        ///
        /// 房主先生成并冻结备用菇（存在隐藏点），后加入的客人冻结回调在其本地返回
        /// 空指针、从未把它纳入 WantRefill，于是永不补满池（实机上只有 1/2）。
        /// 判据：隐藏点附近、曲迁菇 itemID、lastThrownCharacter = 属主；这个查询只走本地 item 缓存，房主/客人
        /// 只要收到过同一份初始数据就一致。所以无需任何协议，只是"按需扫描认领"。
        /// </summary>
        private static void DiscoverExisting(Character owner, int actor, List<PhotonView> list)
        {
            try
            {
                // Returns early when the fungus id is not resolved. Otherwise it scans every Item
                // in the scene, inactive ones included, on each call, keeping only mushrooms
                // within 50 units of HidePos.
                int fungusId = WarpFungus.FungusItemId;
                if (fungusId <= 0) return;

                foreach (Item itm in UnityEngine.Object.FindObjectsByType<Item>(
                             FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (itm == null || itm.itemID != fungusId) continue;
                    // 只认隐藏点附近的菇（不吃别处刚被扔出来的菇当备用）
                    if (Vector3.Distance(itm.transform.position, HidePos) > 50f) continue;

                    Character thrower;
                    try
                    {
                        thrower = Traverse.Create(itm)
                                          .Field("lastThrownCharacter")
                                          .GetValue<Character>();
                    }
                    catch { continue; }
                    if (thrower == null || thrower.photonView == null) continue;
                    // Ownership is judged by lastThrownCharacter, which CreateOne and
                    // CreateViaHost set through RPC_SetThrownData, compared against the actor
                    // number.
                    if (thrower.photonView.OwnerActorNr != actor) continue;

                    var pv = itm.photonView;
                    if (pv == null || list.Contains(pv)) continue;
                    list.Add(pv);
                    if (Plugin.Verbose.Value)
                        Plugin.Log?.LogInfo(
                            $"[stfix] 认领房主预置的备用菇 {owner.characterName}(actor={actor}) "
                            + $"viewId={pv.ViewID}（{list.Count}/{ReservePerPlayer}）");
                    // Stops once the list is full. Views already in the list are skipped above, so
                    // repeated scans add no duplicates.
                    if (list.Count >= ReservePerPlayer) return;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogDebug($"[stfix] 认领既有备用菇失败: {ex.Message}");
            }
        }

        /// <summary>为 actor 补一个备用菇（储备上限 ReservePerPlayer）。先认领既有菇再补缺口。</summary>
        private static bool RefillFor(Character owner, int actor)
        {
            // Returns true when the list is already full or the master spawned one, and false
            // otherwise; Maintain keeps the actor in WantRefill on false and unmarks it on true.
            // A guest's own refill is unmarked by CreateViaHost once the mushroom is in the list.
            // Each call adds at most one mushroom, so one mark adds one mushroom unless the list
            // is already full.
            if (!Pool.TryGetValue(actor, out var list))
            {
                list = new List<PhotonView>();
                Pool[actor] = list;
            }
            // PhotonView is a Unity object, so a destroyed view compares equal to null here and is
            // dropped before the list is counted.
            list.RemoveAll(v => v == null);

            // 先认领场上已有的菇（如房主预置的），缺口才由本机去补
            DiscoverExisting(owner, actor, list);
            if (list.Count >= ReservePerPlayer) return true;   // 不消耗冷却——这次只是认领不是补菇

            // 冷却只约束"补菇"动作，不约束"认领"，
            // 避免认领发生在 LastRefill 刚被写的那一帧被吞掉
            float now = Time.time;
            // Example: an attempt at 30.0 sets LastRefill, a call at 31.0 returns false because
            // 1.0 is less than 1.5, and a call at 31.5 or later proceeds. The timestamp is written
            // before the spawn, so a failed CreateOne still starts the cooldown.
            if (LastRefill.TryGetValue(actor, out float last) &&
                now - last < RefillInterval) return false;
            LastRefill[actor] = now;

            // 房主直接生成 + 冻结；客人环境下 InstantiateItemRoom 会命中 Photon 的本地旁路
            // （不发网络事件），所以客人只能走委托路径。
            //
            // 锁存（进 WantRefill）只在本次确实补了菇时才清（下面房主的 true 分支；客人由 CreateViaHost 补成后清）。
            // 客人只能用本机角色的背包补菇，别人的备用菇由他们自己补，这里只认领。
            // 三个返回 false 的情形 —— 正在同步 / 本机不在房间 / 补菇被节流 —— 锁存都要保留，
            // 否则会在"备用菇已冻结"但"曲迁菇还没补回来"的窗口里解锁。
            bool issued = false;
            // On the master, the returned view goes straight into the list. A null from CreateOne
            // leaves issued false, so the actor stays marked for the next pass.
            if (PhotonNetwork.IsMasterClient)
            {
                var pv = CreateOne(owner, actor);
                if (pv != null)
                {
                    list.Add(pv);
                    issued = true;
                    if (Plugin.Verbose.Value)
                        Plugin.Log?.LogInfo(
                            $"[stfix] 备用菇 {owner.characterName}(actor={actor}) "
                            + $"补齐 {list.Count}/{ReservePerPlayer}  viewId={pv.ViewID}");
                }
            }
            else if (owner.IsLocal && !Syncing.Contains(actor))
            {
                // Syncing stops a second CreateViaHost from starting for the same actor while one
                // is still running, and the coroutine clears it in its finally block. issued
                // stays false, so a failed attempt keeps the mark and is tried again.
                Syncing.Add(actor);
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.StartCoroutine(CreateViaHost(owner, actor, list));
                }
                else
                    Syncing.Remove(actor);
            }
            return issued;
        }

        /// <summary>真正生成一个新的备用曲迁菇并冻结在隐藏点（仅房主）。</summary>
        private static PhotonView CreateOne(Character owner, int actor)
        {
            // Checks the master role again, so it returns null on other clients even if it is
            // called directly.
            if (!PhotonNetwork.IsMasterClient)
            {
                Plugin.Log?.LogDebug("[stfix] 生成备用菇：本机不是房主，跳过。");
                return null;
            }

            string prefab = WarpFungus.PrefabName;
            if (string.IsNullOrEmpty(prefab))
            {
                Plugin.Log?.LogWarning("[stfix] 生成备用菇失败：曲迁菇 prefab 没解析出来。");
                return null;
            }

            GameObject go = null;
            try
            {
                // 地图物品走网络实例化（房主执行即可，客人自动收到生成消息）
                go = PhotonNetwork.InstantiateItemRoom(
                        prefab, HidePos, Quaternion.identity, true);
                if (go == null)
                {
                    Plugin.Log?.LogWarning(
                        $"[stfix] 生成备用菇失败：InstantiateItemRoom(\"{prefab}\") 返回 null。");
                    return null;
                }

                var pv = go.GetComponent<PhotonView>();
                var item = go.GetComponent<Item>();
                if (pv == null || item == null)
                {
                    Plugin.Log?.LogWarning(
                        $"[stfix] 生成备用菇失败：组件缺失 view={pv != null} item={item != null}。");
                    PhotonNetwork.Destroy(go);
                    return null;
                }

                // 冻结 + 脱离物品系统（和原版丢弃路径处理投掷物的顺序一致）
                // SetKinematicRPC 必须发给全房间（Others 不够）：
                // 源头：SetKinematicRPC handler 将 canBePlacedOn/groundedOutOfBounds 设 false，
                // 这是客人侧的硬编码副作用，对 A 改 B 物品的情形无法本地复现，只靠 RPC。
                // 两条命令（SetKinematicRPC + RPC_SetThrownData）全员收到才不会漂。
                pv.RPC("SetKinematicRPC", RpcTarget.All,
                       new object[] { true, HidePos, Quaternion.identity });
                pv.RPC("RPC_SetThrownData", RpcTarget.All,
                       new object[] { owner.photonView.ViewID, 0f });
                item.itemState = ItemState.Ground;

                return pv;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[stfix] 生成备用菇失败: {ex}");
                // If an exception occurs after instantiation, the partly set-up object is
                // destroyed, and any failure of that destroy is ignored.
                if (go != null) { try { PhotonNetwork.Destroy(go); } catch { } }
                return null;
            }
        }

        // ---------- 维护 ----------

        /// <summary>清掉离线玩家（角色已不在场）的备用菇和相关记录。</summary>
        private static void Prune(Character[] all)
        {
            // Loops over a copy of the keys because entries are removed inside the loop. An actor
            // counts as present if any character, player-controlled or not, has a view owned by
            // that actor number.
            foreach (int actor in Pool.Keys.ToList())
            {
                var list = Pool[actor];
                list.RemoveAll(v => v == null);         // 先清空悬空引用再判断

                bool everPresent = all.Any(c =>
                    c != null && c.photonView != null &&
                    c.photonView.OwnerActorNr == actor);
                if (!everPresent)
                {
                    // 该 actor 的角色已离线：销毁其名下残留菇
                    int stale = 0;
                    foreach (var pv in list)
                    {
                        if (pv == null || pv.gameObject == null) continue;
                        try
                        {
                            // The master destroys through PhotonNetwork.Destroy and other clients
                            // go through WarpFungus.TryForceDestroy; only successful destroys are
                            // counted for the log line.
                            if (PhotonNetwork.IsMasterClient ? DestroyAsMaster(pv.gameObject)
                                                             : WarpFungus.TryForceDestroy(pv, pv.gameObject))
                                stale++;
                        }
                        catch (Exception ex)
                        {
                            Plugin.Log?.LogDebug($"[stfix] 销毁离线玩家 actor={actor} 的备用菇失败: {ex.Message}");
                        }
                    }
                    if (stale > 0)
                        Plugin.Log?.LogInfo($"[stfix] 玩家 actor={actor} 已离线，清除其 {stale} 个备用菇。");
                    // Every per-actor record is dropped, so if the same actor number appears
                    // again, DetectPlayerEvents treats it as a new join.
                    Pool.Remove(actor);
                    LastRefill.Remove(actor);
                    LastDead.Remove(actor);
                    LastDowned.Remove(actor);
                    KnownActors.Remove(actor);
                    WantRefill.Remove(actor);
                    NearCampfireActors.Remove(actor);
                    RiskyActors.Remove(actor);
                    RiskySince.Remove(actor);
                    RiskyConsumed.Remove(actor);
                }
            }
        }

        /// <summary>供 Patch_TakeFromContainer 判断"蘑菇是不是保险菇"。</summary>
        internal static bool IsReserved(PhotonView view)
        {
            // A linear scan over every actor's list. A view that TryCast has taken out is no
            // longer in Pool, so it reads as not reserved while in flight.
            if (view == null) return false;
            foreach (var list in Pool.Values)
                if (list.Contains(view)) return true;
            return false;
        }

        /// <summary>当前储备里属于这个角色的备用菇数。</summary>
        internal static int CountFor(Character owner)
        {
            if (owner?.photonView == null) return 0;
            int actor = owner.photonView.OwnerActorNr;
            if (actor <= 0) return 0;
            // Counts only views that still exist; an actor with no Pool entry counts as 0.
            return Pool.TryGetValue(actor, out var list)
                ? list.Count(v => v != null) : 0;
        }

        /// <summary>按需换出一个备用菇用于传送（客户端乐观操作）。</summary>
        internal static bool TryCast(Character mover, Vector3 landing)
        {
            // Returns false with no side effects when the mover has no view, no valid actor number
            // or no Pool entry. If the list holds only destroyed views, it is cleared and false is
            // returned.
            if (mover?.photonView == null) return false;
            int actor = mover.photonView.OwnerActorNr;
            if (actor <= 0) return false;
            if (!Pool.TryGetValue(actor, out var list)) return false;

            var pv = list.FirstOrDefault(v => v != null);
            if (pv == null) { list.Clear(); return false; }

            list.Remove(pv);                        // 先从池里摘掉，防本地重复取用
            try
            {
                // 标记投掷者为传送者，再把菇冻结在落点上方悬停
                pv.RPC("RPC_SetThrownData", RpcTarget.All,
                       new object[] { mover.photonView.ViewID, 0f });
                // Example: a landing point at height 10 with a SpawnHeight of 2 freezes the
                // mushroom at height 12 until ReleaseRoutine lets it fall.
                Vector3 spawn = landing + Vector3.up * WarpFungus.SpawnHeight;
                pv.RPC("SetKinematicRPC", RpcTarget.All,
                       new object[] { true, spawn, Quaternion.identity });
                // Recorded before ReleaseRoutine starts, so that ReapAfterTimeout knows whose
                // reserve to return the mushroom to.
                InFlight[pv.ViewID] = actor;        // 触发者 actor，超时归位时用

                if (Plugin.Verbose.Value)
                    Plugin.Log?.LogInfo(
                        $"[stfix] 动用备用菇 → {mover.characterName} viewId={pv.ViewID} " +
                        $"悬停 spawn={spawn}（剩余 {CountFor(mover)} 个）");

                if (Plugin.Instance != null)
                    Plugin.Instance.StartCoroutine(ReleaseRoutine(pv.ViewID, landing));
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[stfix] 备用菇触发失败: {ex}");
                return false;
            }
        }

        /// <summary>房主销毁备用菇；失败时返回 false。</summary>
        private static bool DestroyAsMaster(GameObject go)
        {
            // PhotonNetwork.Destroy is wrapped so that a failure is logged and reported as false
            // instead of stopping Prune's loop.
            try { PhotonNetwork.Destroy(go); return true; }
            catch (Exception ex) { Plugin.Log?.LogDebug($"[stfix] 房主销毁备用菇失败: {ex.Message}"); return false; }
        }

        /// <summary>切换阶段发现 MasterClient 已变，立刻归零本地备用菇账本。
        /// Pool 只保存本机认为可用的对象；换房主只是清理数据，不在这里批量销毁。</summary>
        internal static void ClearAll()
        {
            // Only Pool and LastRefill are emptied. Trigger baselines and risk timers keep their
            // state, and the mushrooms stay in the scene, where DiscoverExisting can claim them
            // again if lastThrownCharacter still matches.
            Pool.Clear();
            LastRefill.Clear();
        }

        // ============================================================
        //  生成路径的房主委托
        //
        //  客人环境下 InstantiateItemRoom 走"本地旁路"——不发网络事件，
        //  所以客人不能像房主那样直接生成。客人改为让角色在手里生成一个曲迁菇，
        //  再把它丢到隐藏点、找到同步过来的新菇后冻结并收进储备。
        // ============================================================

        /// <summary>客人补菇：手里生成曲迁菇 → 丢到隐藏点 → 找到新菇 → 冻结并入池。
        /// 无论成功与否，结束时都解除 Syncing 标记。</summary>
        private static IEnumerator CreateViaHost(Character owner, int actor, List<PhotonView> list)
        {
            // Every early yield break still runs the finally block, so Syncing is always cleared.
            try
            {
                PhotonView fresh = null;
                yield return SpawnAndDrop(owner, HidePos, pv => fresh = pv);
                if (fresh == null) yield break;

                // Applies the same marks as CreateOne, frozen at HidePos for everyone with the
                // owner as thrower, so DiscoverExisting on any client can attribute the copy to
                // this actor.
                fresh.RPC("SetKinematicRPC", RpcTarget.All,
                          new object[] { true, HidePos, Quaternion.identity });
                var freshItem = fresh.GetComponent<Item>();
                if (freshItem != null) freshItem.itemState = ItemState.Ground;
                fresh.RPC("RPC_SetThrownData", RpcTarget.All,
                          new object[] { owner.photonView.ViewID, 0f });

                // list is the same object Pool holds for this actor, so adding to it here fills
                // the actor's reserve directly.
                list.RemoveAll(v => v == null);
                if (!list.Contains(fresh)) list.Add(fresh);
                WantRefill.Remove(actor);
                if (Plugin.Verbose.Value)
                    Plugin.Log?.LogInfo(
                        $"[stfix] 备用菇 {owner.characterName}(actor={actor}) "
                        + $"补齐 {list.Count}/{ReservePerPlayer} viewId={fresh.ViewID}（委托房主生成）");
            }
            finally
            {
                Syncing.Remove(actor);
            }
        }

        /// <summary>本机让 owner 手里生成一个曲迁菇，丢到 dropAt，找到同步过来的新菇后交给 onFound。
        /// 备用菇（丢到隐藏点）和现场曲迁菇（丢到落点上方，见 WarpFungus.Cast）共用。</summary>
        internal static IEnumerator SpawnAndDrop(Character owner, Vector3 dropAt, Action<PhotonView> onFound)
        {
            // The owner must be idle: holding an item, climbing, being carried or warping ends the
            // attempt, after RefillFor has already started the cooldown.
            string prefab = WarpFungus.PrefabName;
            int fungusId = WarpFungus.FungusItemId;
            if (string.IsNullOrEmpty(prefab) || fungusId <= 0) yield break;

            var data = owner.data;
            if (data == null) yield break;
            // 手里有东西/在爬/被扛/正在传送时不插手
            if (data.currentItem != null || data.isClimbingAnything || data.isCarried || owner.warping)
                yield break;

            CharacterItems items = null;
            try
            {
                items = Traverse.Create(owner).Field("refs").Field("items").GetValue<CharacterItems>();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[stfix] 备用菇委托：读 CharacterItems 失败: {ex.Message}");
            }
            if (items == null) yield break;

            // previous is always null here because currentItem was checked above, so
            // previousId is -1 and only decides which log level the failure branch uses.
            Item previous = data.currentItem;
            int previousId = previous != null ? previous.itemID : -1;
            // SpawnItemInHand is called by name through Traverse. The loop below polls each
            // frame, for up to 2 seconds of frame time, until the held item carries the
            // mushroom id.
            Traverse.Create(items).Method("SpawnItemInHand", new object[] { prefab }).GetValue();

            // 等菇出现在手里（最多 2s）
            float waited = 0f;
            Item held = null;
            while (waited < 2f)
            {
                waited += Time.deltaTime;
                held = owner.data?.currentItem;
                if (held != null && held.itemID == fungusId) break;
                yield return null;
            }

            if (held == null || held.itemID != fungusId)
            {
                int gotId = held != null ? held.itemID : -1;
                if (gotId != previousId)
                    Plugin.Log?.LogWarning($"[stfix] 备用菇委托：手里冒出来的是别的东西（id={gotId}），放弃本轮。");
                else
                    Plugin.Log?.LogDebug("[stfix] 备用菇委托：目标没接住，跳过本轮。");
                yield break;
            }

            // 255 is treated as no slot found: WarpFungus.FindReserveSlot is asked first, then
            // the currently selected slot is used if one exists.
            byte slot = WarpFungus.FindReserveSlot(owner, prefab);
            if (slot == 255)
            {
                try
                {
                    Optionable<byte> selected = items.currentSelectedSlot;
                    if (selected.IsSome) slot = selected.Value;
                }
                catch { }
            }
            if (slot == 255)
            {
                Plugin.Log?.LogWarning("[stfix] 备用菇委托：找不到菅位，放弃本轮。");
                yield break;
            }

            ItemInstanceData instanceData = held.data;
            if (instanceData == null)
            {
                Plugin.Log?.LogWarning("[stfix] 备用菇委托：曲迁菇缺少 ItemInstanceData，放弃本轮。");
                yield break;
            }

            // 丢到 dropAt（备用菇是隐藏点），之后按快照找出新出现的菇
            HashSet<int> knownViews = WarpFungus.SnapshotFungusViews();
            // The set of mushroom views taken just before the drop lets FindFreshFungus pick
            // out the copy that appears afterwards. DropItemRpc goes to everyone with dropAt
            // as the position, so the copy lands there (the hidden point for a reserve).
            items.photonView.RPC("DropItemRpc", RpcTarget.All,
                new object[] { 0f, slot, dropAt, Vector3.zero, held.transform.rotation, instanceData, false });

            PhotonView fresh = null;
            float searched = 0f;
            // The search is capped at RefillInterval seconds of frame time; if no new mushroom
            // shows up in that time, the round is abandoned.
            while (searched < RefillInterval)
            {
                Item found = WarpFungus.FindFreshFungus(knownViews, owner);
                if (found != null && found.photonView != null)
                {
                    fresh = found.photonView;
                    break;
                }
                searched += Time.deltaTime;
                yield return null;
            }

            if (fresh == null)
            {
                Plugin.Log?.LogWarning("[stfix] 备用菇委托：新菇没有同步过来，放弃本轮。");
                yield break;
            }
            onFound(fresh);
        }

        /// <summary>
        /// Runs forever once started: it waits 3 seconds first and then 1 second between passes,
        /// and an exception inside a pass is logged without ending the loop. While
        /// HostRelay.Available is true, it only clears WantRefill, so any marks are discarded and
        /// no refill or prune happens here.
        /// </summary>
        internal static IEnumerator Maintain()
        {
            Plugin.Log?.LogInfo("[stfix] 备用菇维护协程已启动（按玩家标记备货）。");
            yield return new WaitForSeconds(3f);

            float lastIdleLog = -999f;
            while (true)
            {
                try
                {
                    if (!PhotonNetwork.InRoom)
                    {
                        // The idle message is limited to one every 10 seconds; lastIdleLog starts
                        // at -999 so the first one prints at once.
                        if (Plugin.Verbose.Value && Time.time - lastIdleLog > 10f)
                        {
                            lastIdleLog = Time.time;
                            Plugin.Log?.LogInfo("[stfix] 备用菇暂停：当前不在房间。");
                        }
                    }
                    else if (HostRelay.Available)
                    {
                        WantRefill.Clear();
                    }
                    else
                    {
                        Character[] all = Character.AllCharacters.ToArray();

                        // With TriggerOnly off, every player is marked on every pass, so RefillFor
                        // keeps adding one mushroom per cooldown until lists are full. Trigger
                        // detection and risk timers do not run in that mode.
                        if (!Plugin.TriggerOnly.Value)
                        {
                            // 测试模式：纯轮询，把每个玩家都标记备货
                            foreach (var c in all)
                            {
                                if (c == null || c.data == null || !c.IsPlayerControlled) continue;
                                if (c.photonView == null) continue;
                                int a = c.photonView.OwnerActorNr;
                                if (a > 0) WantRefill.Add(a);
                            }
                        }
                        else
                        {
                            // 独立触发模式：依次检查各触发条件
                            DetectRefillTriggers(all);
                            PromoteRiskyActors(all);
                        }

                        // 处理待补菇列表
                        if (WantRefill.Count > 0)
                        {
                            foreach (var c in all)
                            {
                                if (c == null || c.data == null || !c.IsPlayerControlled) continue;
                                if (c.photonView == null) continue;
                                int actor = c.photonView.OwnerActorNr;
                                if (actor <= 0) continue;
                                if (!WantRefill.Contains(actor)) continue;

                                // 补菇有数量上限的自然约束；单次状态消失
                                // 遍历 TakeFromContainer 等短暂 pending，
                                // 不能当成真实消耗后立刻把玩家永久摘出名单。
                                if (RefillFor(c, actor))
                                    WantRefill.Remove(actor);
                            }
                        }

                        // Runs after the refills on every pass while in a room and while HostRelay
                        // is unavailable.
                        Prune(all);
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning($"[stfix] 备用菇维护异常: {ex.Message}");
                }
                yield return new WaitForSeconds(1f);
            }
        }

        /// <summary>超时兜底：放下后 ~3s 还在就送回隐藏点重新冻结。
        /// 属主的储备没满就放回储备；否则房主销毁，客人保留在隐藏点等下次认领。</summary>
        private static IEnumerator ReapAfterTimeout(int viewId)
        {
            // The in-flight entry is read and removed first, so it is cleared even when the view
            // no longer exists. A missing entry leaves inFlightActor at 0, which skips the
            // return-to-pool branch.
            yield return new WaitForSeconds(ReapTimeout);
            InFlight.TryGetValue(viewId, out int inFlightActor);
            InFlight.Remove(viewId);
            var pv = PhotonNetwork.GetPhotonView(viewId);
            if (pv == null || pv.gameObject == null) yield break;
            Plugin.Log?.LogWarning($"[stfix] 备用菇 viewId={viewId} {ReapTimeout:F0}s 内没有触发传送，送回隐藏点重新冻结。");
            try
            {
                var itm = pv.gameObject.GetComponent<Item>();
                pv.RPC("SetKinematicRPC", RpcTarget.All,
                       new object[] { true, HidePos, Quaternion.identity });
                if (itm != null) itm.itemState = ItemState.Ground;
                // 菇还在（当初动用时把它摘出了 Pool，本身实例仍完好）→ 送回隐藏点后放回储备，而不是销毁走
                if (inFlightActor > 0 && Pool.TryGetValue(inFlightActor, out var list))
                {
                    list.RemoveAll(v => v == null);
                    // Example: if the owner's list was refilled to 2 while this mushroom was out,
                    // it is not added back. The master then destroys it, and other clients leave
                    // it frozen at HidePos.
                    if (list.Count < ReservePerPlayer)
                    {
                        if (!list.Contains(pv)) list.Add(pv);
                        Plugin.Log?.LogInfo($"[stfix] 备用菇 viewId={viewId} 已归位到 actor={inFlightActor}（{list.Count}/{ReservePerPlayer}）");
                        yield break;
                    }
                }
                if (PhotonNetwork.IsMasterClient)
                {
                    // 房主：无处归位时才销毁
                    Plugin.Log?.LogInfo($"[stfix] 备用菇 viewId={viewId} 无处归位，销毁。");
                    PhotonNetwork.Destroy(pv.gameObject);
                }
                else
                {
                    Plugin.Log?.LogInfo($"[stfix] 备用菇 viewId={viewId} 无处归位，保留在隐藏点等下次认领（客人端不销毁）。");
                }
            }
            catch (Exception ex) { Plugin.Log?.LogWarning($"[stfix] 归位备用菇 viewId={viewId} 异常: {ex.Message}"); }
        }

        /// <summary>动用备用菇后的释放链：落点上方悬停 → 撤悬停 → 真实落下 → 超时兜底。</summary>
        private static IEnumerator ReleaseRoutine(int viewId, Vector3 landing)
        {
            // Hovers for at least 0.15 s, or for WarpMinTime plus 0.05 s if that is longer.
            // Example: a WarpMinTime of 0.3 gives 0.35 s.
            float hover = Mathf.Max(0.15f, WarpFungus.WarpMinTime + 0.05f);
            yield return new WaitForSeconds(hover);

            // The view is looked up again by id because it may have been destroyed during the
            // hover wait.
            var pv = PhotonNetwork.GetPhotonView(viewId);
            if (pv == null || pv.gameObject == null) yield break;
            try
            {
                // 撤悬停：落地参考点上方 0.4m
                Vector3 dropAt = landing + Vector3.up * 0.4f;
                pv.RPC("SetKinematicRPC", RpcTarget.All,
                       new object[] { false, dropAt, Quaternion.identity });

                // 施加向下冲量（取 max(config, WarpMinVelocity*40)），
                // 避免低重力/可调重力下下落过慢。
                float impulse = Mathf.Max(Plugin.FungusImpulse.Value, WarpFungus.WarpMinVelocity * 40f);
                // Example: with FungusImpulse at 5 and WarpMinVelocity at 0.2, 0.2 × 40 = 8 is
                // larger, so a downward force of 8 is sent to all clients.
                pv.RPC("ApplyForceRPC", RpcTarget.All,
                       new object[] { Vector3.down * impulse, Vector3.zero });
                if (Plugin.Verbose.Value)
                    Plugin.Log?.LogInfo(
                        $"[stfix] 备用菇落下 dropAt={dropAt} impulse={impulse}（悬停 {hover:F2}s 后）");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[stfix] 备用菇落下失败: {ex.Message}");
                yield break;
            }

            // 超时兜底
            yield return ReapAfterTimeout(viewId);
        }
    }
}
