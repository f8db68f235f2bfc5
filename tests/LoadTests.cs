/*
 * Tests how the fix plug-in loads and unloads: binding and migrating its settings, patching
 * TeleportService, starting the upkeep, hot-reloading the config, and loading without the host
 * plug-in. That last case runs Program in a child process, which never loads the host assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using HarmonyLib;
using SimpleTeleport;
using SimpleTeleportFix;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LoadTests : World
    {
        [Fact]
        public void Load_BindsEverySettingMigratesPatchesAndStartsUpkeep()
        {
            // The old default of 0.3 in the file is expected to be rewritten as 3.
            Start(config: "[Teleport]\nFungusSpawnHeight = 0.3\n");

            string file = File.ReadAllText(ConfigFile);
            foreach (var key in new[] { "FungusSpawnHeight = 3", "FungusImpulse", "FungusTimeout", "Verbose", "UseHostRelay",
                                        "RiskyDelay", "PassOutRisk", "CampfireRadius", "TriggerOnly = true" })
                Assert.Contains(key, file);
            Assert.Contains("FungusSpawnHeight 从旧默认值 0.3 自动迁移到 3", Log);
            Assert.Contains("备用菇维护协程已启动", Log);
            Assert.Contains("host(SimpleTeleport)=True", Log);

            // The prefix takes the call over: the original would have returned true.
            Assert.False(Teleport(Me, Mate));
            // Although the patched call returns false, Me still ends beside Mate.
            AssertAt(Mate.Center + new Vector3(1f, 0f, 0f), Me);
        }

        [Fact]
        public void Load_WithoutHostPlugin_WarnsAndPatchesNothing()
        {
            // Runs this test assembly as its own process, so Main loads only the fix; stdout is
            // redirected to read the log.
            var run = Process.Start(new ProcessStartInfo("dotnet", $"\"{typeof(Program).Assembly.Location}\"")
                                    { RedirectStandardOutput = true });
            string output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();

            Assert.Contains("host(SimpleTeleport)=False", output);
            Assert.Contains("[Warning:Simple Teleport Fix] 未找到 SimpleTeleport.TeleportService，补丁不会生效。", output);
            Assert.Contains("patched methods: 0", output);
        }

        [Fact]
        public void ConfigEditOnDisk_ReachesSettingsWithinTwoSeconds()
        {
            Start();
            Run(0.1f);
            File.WriteAllText(ConfigFile, File.ReadAllText(ConfigFile).Replace("Verbose = true", "Verbose = false"));
            // Moves the write stamp ahead, so a check on the file's last write time sees it as
            // changed.
            File.SetLastWriteTimeUtc(ConfigFile, DateTime.UtcNow.AddSeconds(5));

            // Just over the two seconds the test allows for the reload.
            Run(2.1f);

            Assert.False(Plugin.Verbose.Value);
            Assert.Contains("已热重载", Log);
        }

        [Fact]
        public void Unload_RemovesPatchesAndEventCallback()
        {
            Start();
            // Destroying the plug-in's GameObject unloads it; afterwards teleport returns true
            // again and a ping gets no pong.
            UnityEngine.Object.Destroy(((Component)BepInEx.Bootstrap.Chainloader.Plugins[Plugin.Guid]).gameObject);

            Assert.True(Teleport(Me, Mate));   // the original again
            Photon.Pun.PhotonNetwork.Deliver(3, HostRelay.PingCode, new object[0]);
            Assert.Empty(Sent(HostRelay.PongCode));
        }
    }
}
