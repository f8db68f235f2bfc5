/*
 * Base class for all the test classes. xUnit makes a new instance for each test, so the
 * constructor resets the engine and network, restores the static fields of both plug-in
 * assemblies, gives each test a new config folder and sends Console output into a log buffer;
 * Dispose undoes the engine, network and Console parts. Start joins a room, spawns Host, Me and
 * Mate and loads the plug-ins; Run advances simulated time. Tests run one at a time because they
 * share this static state and Console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using SimpleTeleport;
using SimpleTeleportFix;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A fresh world for each test: the stand-ins emptied, the plug-ins' static state as at start,
    /// a config folder of its own and the log captured. Start does the hosts' part.</summary>
    public abstract class World : IDisposable
    {
        private static readonly TextWriter Stdout = Console.Out;
        /// <summary>
        /// Taken once, before any test loads a plug-in, so these are start-up values.
        /// </summary>
        private static readonly Dictionary<FieldInfo, object> Initial = Snapshot(typeof(Plugin).Assembly, typeof(TeleportService).Assembly);
        private readonly StringWriter _log = new StringWriter();
        protected readonly string ConfigFile;
        protected Character Host, Me, Mate;

        protected World()
        {
            Engine.Reset();
            PhotonNetwork.Reset();
            // Plain statics are reset by value. Readonly ones keep their object but are emptied in
            // place when their type has a parameterless Clear; other readonly fields keep their
            // state.
            foreach (var (field, value) in Initial)
            {
                if (!field.IsInitOnly) field.SetValue(null, value);
                else field.FieldType.GetMethod("Clear", Type.EmptyTypes)?.Invoke(value, null);
            }
            Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            // The file is named after the plug-in GUID, so tests can read and edit the config
            // there.
            ConfigFile = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
            Console.SetOut(_log);
        }

        public void Dispose()
        {
            Engine.Reset();
            PhotonNetwork.Reset();
            Console.SetOut(Stdout);
        }

        private static Dictionary<FieldInfo, object> Snapshot(params Assembly[] assemblies)
        {
            var fields = new Dictionary<FieldInfo, object>();
            foreach (var t in assemblies.SelectMany(a => a.GetTypes()).Where(t => !t.ContainsGenericParameters))
            {
                // Runs the static constructors first, so the snapshot holds initialised values.
                RuntimeHelpers.RunClassConstructor(t.TypeHandle);
                // Consts are skipped; they have no storage to reset.
                foreach (var f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(f => !f.IsLiteral))
                    fields[f] = f.GetValue(null);
            }
            return fields;
        }

        protected string Log => _log.ToString();

        /// <summary>Joins a room as actor <paramref name="local"/> with <paramref name="master"/> as host, with
        /// Host (1), Me (2) and Mate (3) in it, and loads the plug-ins as the loader does.</summary>
        protected void Start(int local = 2, int master = 1, string config = null)
        {
            if (config != null) File.WriteAllText(ConfigFile, config);
            PhotonNetwork.JoinRoom("room", local, master);
            Host = Character.Spawn("Host", 1, new Vector3(0f, 0f, 0f));
            Me = Character.Spawn("Me", 2, new Vector3(40f, 0f, 10f));
            Mate = Character.Spawn("Mate", 3, new Vector3(-30f, 0f, 5f));
            // The host assembly is loaded first, so the fix can find TeleportService while it
            // loads.
            Chainloader.LoadPlugins(typeof(TeleportService).Assembly, typeof(Plugin).Assembly);
        }

        protected static void Run(float seconds) => Engine.Run(seconds);

        protected static List<PhotonNetwork.SentEvent> Sent(byte code) =>
            PhotonNetwork.SentEvents.Where(e => e.Code == code).ToList();

        protected static Item[] Fungi() =>
            UnityEngine.Object.FindObjectsByType<Item>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                              .Where(i => i.itemID == WarpFungus.FungusItemId && i.photonView != null).ToArray();

        protected static bool Teleport(Character mover, Character anchor) => TeleportService.Teleport(mover, anchor, out _);

        /// <summary>
        /// Positions count as equal within 1 cm.
        /// </summary>
        protected static void AssertAt(Vector3 expected, Character c) =>
            Assert.True(Vector3.Distance(expected, c.transform.position) < 0.01f, $"{c.characterName} at {c.transform.position}, expected {expected}");
    }
}
