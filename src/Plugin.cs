using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace SimpleTeleportFix
{
    /// <summary>
    /// 宿主传送修复器。
    ///
    /// 加载 Harmony 补丁、读配置、注册 Photon 事件回调，
    /// 并在进房 / 房主换人时发起握手，探测房主与房客是否装了本模组。
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(HostGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInProcess("PEAK.exe")]
    public class Plugin : BaseUnityPlugin, IOnEventCallback
    {
        public const string Guid = "com.meow.simpleteleportfix";
        public const string Name = "Simple Teleport Fix";
        public const string Version = "1.0.3"; // display text is from the assembly
        public const string HostGuid = "zalnoro.SimpleTeleport";

        internal static ManualLogSource Log;
        internal static Plugin Instance;
        internal static Harmony HarmonyInstance;
        /// <summary>Whatever <c>InformationalVersion</c> the build wrote, shown in the load log.
        /// Falls back to the literal only if the attribute is missing.</summary>
        internal static readonly string DisplayVersion = ResolveDisplayVersion();

        private static string ResolveDisplayVersion()
        {
            try
            {
                object[] attrs = typeof(Plugin).Assembly
                                                 .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false);
                if (attrs.Length > 0 && attrs[0] is System.Reflection.AssemblyInformationalVersionAttribute a
                    && string.IsNullOrWhiteSpace(a.InformationalVersion) == false)
                    return a.InformationalVersion;
            }
            catch { /* fall through to the literal */ }
            return Version;
        }
        internal static ConfigEntry<float> FungusSpawnHeight;
        internal static ConfigEntry<float> FungusImpulse;
        internal static ConfigEntry<float> FungusTimeout;
        internal static ConfigEntry<bool> Verbose;
        internal static ConfigEntry<bool> UseHostRelay;
        internal static ConfigEntry<float> RiskyDelay;
        internal static ConfigEntry<float> PassOutRisk;
        internal static ConfigEntry<float> CampfireRadius;
        internal static ConfigEntry<bool> TriggerOnly;

        private string _lastRoomName;
        private int _lastMasterActor;

        /// <summary>Hot-reload tracking: last observed write time of the BepInEx config file.</summary>
        private DateTime _lastConfigWrite;
        private float _nextConfigCheck;
        private const float ConfigCheckInterval = 2f;   // seconds between file-timestamp polls

        /// <summary>Real Photon event callback target. We register ourselves via
        /// PhotonNetwork.AddCallbackTarget(this) and hand every event to HostRelay.</summary>
        public void OnEvent(EventData photonEvent) => HostRelay.OnEvent(photonEvent);

        /// <summary>Polls the main BepInEx config file's LastWriteTime on a throttled timer (file-timestamp polling).
        /// On change we call ConfigFile.Reload(); ConfigEntry.Value updates immediately afterwards.</summary>
        private void CheckConfigReload()
        {
            if (Time.time < _nextConfigCheck) return;
            _nextConfigCheck = Time.time + ConfigCheckInterval;
            try
            {
                ConfigFile cf = Config;
                if (cf == null) return;
                string path = cf.ConfigFilePath;
                if (string.IsNullOrEmpty(path) || File.Exists(path) == false) return;

                DateTime ts = File.GetLastWriteTimeUtc(path);
                if (_lastConfigWrite == default(DateTime)) { _lastConfigWrite = ts; return; }   // first sample, just record
                if (ts == _lastConfigWrite) return;     // no change
                _lastConfigWrite = ts;
                cf.Reload();
                Log?.LogInfo("[config] 检测到配置文件变化，已热重载。");
            }
            catch (Exception e) { Log?.LogDebug("[config] 热重载失败: " + e.Message); }
        }

        private void Update()
        {
            try
            {
                HostRelay.Tick();
                CheckConfigReload();

                if (PhotonNetwork.InRoom == false)
                {
                    if (_lastRoomName != null) { _lastRoomName = null; _lastMasterActor = 0; HostRelay.Reset(); HostRelay.ClearPeers(); }
                    return;
                }

                string roomName = PhotonNetwork.CurrentRoom?.Name;
                int masterActor = PhotonNetwork.MasterClient?.ActorNumber ?? 0;

                bool roomChanged = (roomName != _lastRoomName);
                if (roomChanged) _lastRoomName = roomName;

                // The master client changed. Either we just joined, or the master left and mastership moved
                // to someone else. Both need a capability re-probe, and the second one is the correctness case:
                // a client caches Available==true from the room's original host, the new master never answers,
                // and every teleport request goes to a player that cannot run it.
                bool masterChanged = masterActor > 0 && masterActor != _lastMasterActor;
                if (masterChanged) _lastMasterActor = masterActor;
                if (masterChanged) FungusReserve.ClearAll();
                if (roomChanged) FungusReserve.ResetDynamicDelay();

                if (roomChanged || masterChanged)
                {
                    if (roomChanged) HostRelay.ClearPeers();
                    HostRelay.BeginHandshake(force: masterChanged);
                }
            }
            catch (Exception e) { Log?.LogDebug("Update 异常: " + e.Message); }
        }

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            FungusSpawnHeight = Config.Bind("Teleport", "FungusSpawnHeight", 3.0f,
                "曲迁菇在落点上方多少米生成。太低容易在冻结前就蹭到地面，建议 2~4。");
            FungusImpulse = Config.Bind("Teleport", "FungusImpulse", 1500.0f,
                "恢复物理时施加的向下冲量（ForceMode.Acceleration）。与曲迁菇 prefab 的 minVelocity 自适应，取二者较大值。");
            FungusTimeout = Config.Bind("Teleport", "FungusTimeout", 6.0f,
                "曲迁菇生成后超过这个秒数仍未触发传送，就自动回收。斜坡会让菇滚一阵，建议留 5~8 秒余量。");
            Verbose = Config.Bind("Diagnostics", "Verbose", true,
                "输出 [stfix] 诊断日志。");
            UseHostRelay = Config.Bind("Teleport", "UseHostRelay", true,
                "房主也装了本模组时，让房客把传送请求发给房主代执行（无延迟、不借曲迁菇）；房主没装则 0.6 秒后自动回退到曲迁菇。");
            RiskyDelay = Config.Bind("Reserve", "RiskyDelay", 1.0f,
                "状态达到临界（PassOutRisk）后等多少秒、且手里空着时，提前补备用菇。补菇失败时本房间会自动再提前 0.5 秒。");
            PassOutRisk = Config.Bind("Reserve", "PassOutRisk", 0.9f,
                "状态总和达到这个值（1 = 即将昏倒）就开始提前补备用菇的计时；0 或更小关闭此功能。");
            CampfireRadius = Config.Bind("Reserve", "CampfireRadius", 10.0f,
                "玩家走进离篝火多少米以内时补备用菇。");
            TriggerOnly = Config.Bind("Reserve", "TriggerOnly", true,
                "只在触发条件（加入、换场景、进篝火范围、复活、苏醒、状态临界）出现时补备用菇；关掉则每轮维护都给所有人补（测试用的纯轮询）。");

            // Migrate the old default 0.3 to 3.0.
            if (Mathf.Approximately(FungusSpawnHeight.Value, 0.3f))
            {
                FungusSpawnHeight.Value = 3.0f;
                Log.LogInfo("[migrate] FungusSpawnHeight 从旧默认值 0.3 自动迁移到 3。");
            }

            Config.Save();

            HarmonyInstance = new Harmony(Guid);
            HarmonyInstance.PatchAll(typeof(Plugin).Assembly);

            // Must register so OnEvent is invoked. We unregister in OnDestroy.
            try { PhotonNetwork.AddCallbackTarget(this); }
            catch (Exception e) { Log.LogWarning("注册 Photon 事件回调失败，房主代执行通道不可用: " + e.Message); }

            StartCoroutine(FungusReserve.Maintain());

            bool hostPresent = AccessTools.TypeByName("SimpleTeleport.TeleportService") != null;
            Log.LogInfo(
                $"{Name} {DisplayVersion} loaded. host(SimpleTeleport)={hostPresent}; " +
                $"spawnHeight={FungusSpawnHeight.Value:F1}; impulse={FungusImpulse.Value:F0}; " +
                $"timeout={FungusTimeout.Value:F1}; verbose={Verbose.Value}.");

            if (hostPresent == false)
                Log.LogWarning("未找到 SimpleTeleport.TeleportService，补丁不会生效。");
        }

        private void OnDestroy()
        {
            try { PhotonNetwork.RemoveCallbackTarget(this); }
            catch (Exception e) { Log?.LogDebug("移除 Photon 事件回调失败: " + e.Message); }

            try { HarmonyInstance?.UnpatchSelf(); }
            catch (Exception e) { Log?.LogWarning("UnpatchSelf failed: " + e.Message); }
        }
    }
}
