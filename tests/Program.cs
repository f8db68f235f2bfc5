using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using SimpleTeleportFix;

namespace Tests
{
    /// <summary>The load without the host teleport plug-in, in a process that never loads its assembly.</summary>
    public static class Program
    {
        public static void Main()
        {
            Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            PhotonNetwork.JoinRoom("room", 2, 1);
            Chainloader.LoadPlugins(typeof(Plugin).Assembly);
            Console.WriteLine("patched methods: " + Harmony.GetAllPatchedMethods().Count());
        }
    }
}
