// The hosts' part: the loader stand-in loads the host teleport plug-in and this plug-in, a room is set up in
// which this client is not the host (the host and a teammate are other players), the world runs, and the host
// teleport plug-in teleports the teammate to this client's player, as its own command would.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using SimpleTeleport;
using UnityEngine;
using UnityEngine.SceneManagement;

Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "simple-teleport-fix-example");
PhotonNetwork.JoinRoom("Example room", localActor: 2, masterActor: 1);
SceneManager.LoadScene("Mountain");
Character.Spawn("Host", 1, new Vector3(0f, 0f, 0f));
Character me = Character.Spawn("Me", 2, new Vector3(40f, 0f, 10f));
Character mate = Character.Spawn("Mate", 3, new Vector3(-30f, 0f, 5f));
new GameObject("Campfire").AddComponent<Campfire>().transform.position = new Vector3(-28f, 0f, 5f);

Chainloader.LoadPlugins(typeof(TeleportService).Assembly, typeof(SimpleTeleportFix.Plugin).Assembly);
Engine.Run(6f);

TeleportService.Teleport(mate, me, out string message);
Engine.Run(4f);

Console.WriteLine($"{mate.characterName} is at {mate.transform.position}; {me.characterName} is at {me.transform.position}"
                  + (message != null ? $"; message: {message}" : ""));
