// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon), the game's server, as
// this one client sees a room. What this client sends (events, RPCs) is recorded; events and RPCs reach this
// client's own targets when their receivers include it. Other players' clients are not run: their events are
// handed in with PhotonNetwork.Deliver by the host program or a test.
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class Player
    {
        public int ActorNumber { get; }
        public Player(int actorNumber) { ActorNumber = actorNumber; }
    }

    public class Room
    {
        public string Name { get; }
        public Room(string name) { Name = name; }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient }

    public class PhotonView : MonoBehaviour
    {
        private static int _lastViewId;
        public int ViewID { get; private set; }
        /// <summary>The owning actor; 0 for a room object, which the master client controls.</summary>
        public int OwnerActorNr;

        private void Awake() => ViewID = ++_lastViewId;

        public void TransferOwnership(Player newOwner) => OwnerActorNr = newOwner.ActorNumber;

        /// <summary>Records the call and runs the named method on this object's components when the target includes this client.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            PhotonNetwork.SentRpcs.Add(new PhotonNetwork.SentRpc(ViewID, methodName, target, parameters));
            if (target == RpcTarget.Others || (target == RpcTarget.MasterClient && !PhotonNetwork.IsMasterClient)) return;
            foreach (var c in gameObject.components.ToList())
            {
                var m = c.GetType().GetMethods().FirstOrDefault(x => x.Name == methodName && x.GetParameters().Length == parameters.Length);
                if (m != null) { m.Invoke(c, parameters); return; }
            }
        }
    }

    public static class PhotonNetwork
    {
        public readonly struct SentEvent
        {
            public readonly byte Code; public readonly object Content; public readonly RaiseEventOptions Options;
            public SentEvent(byte code, object content, RaiseEventOptions options) { Code = code; Content = content; Options = options; }
        }

        public readonly struct SentRpc
        {
            public readonly int ViewID; public readonly string Method; public readonly RpcTarget Target; public readonly object[] Parameters;
            public SentRpc(int viewId, string method, RpcTarget target, object[] parameters)
            { ViewID = viewId; Method = method; Target = target; Parameters = parameters; }
        }

        /// <summary>What this client has sent, oldest first.</summary>
        public static readonly List<SentEvent> SentEvents = new List<SentEvent>();
        public static readonly List<SentRpc> SentRpcs = new List<SentRpc>();
        private static readonly List<IOnEventCallback> Targets = new List<IOnEventCallback>();

        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; }
        public static Player MasterClient { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && MasterClient.ActorNumber == LocalPlayer.ActorNumber;

        /// <summary>Joins <paramref name="roomName"/> as actor <paramref name="localActor"/>; <paramref name="masterActor"/> is the host.</summary>
        public static void JoinRoom(string roomName, int localActor, int masterActor)
        {
            CurrentRoom = new Room(roomName);
            LocalPlayer = new Player(localActor);
            MasterClient = new Player(masterActor);
        }

        public static void SetMasterClient(int actor) => MasterClient = new Player(actor);

        /// <summary>A player leaves: the objects that player owns go with them.</summary>
        public static void RemovePlayer(int actor)
        {
            foreach (var pv in Object.FindObjectsByType<PhotonView>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (pv.OwnerActorNr == actor) Object.Destroy(pv.gameObject);
        }

        public static void LeaveRoom() { CurrentRoom = null; MasterClient = null; }

        /// <summary>Forgets the room, the callback targets and what was sent.</summary>
        public static void Reset()
        {
            LeaveRoom();
            LocalPlayer = null;
            Targets.Clear();
            SentEvents.Clear();
            SentRpcs.Clear();
        }

        public static void AddCallbackTarget(object target)
        {
            if (target is IOnEventCallback cb && !Targets.Contains(cb)) Targets.Add(cb);
        }

        public static void RemoveCallbackTarget(object target)
        {
            if (target is IOnEventCallback cb) Targets.Remove(cb);
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            SentEvents.Add(new SentEvent(eventCode, eventContent, raiseEventOptions));
            int me = LocalPlayer.ActorNumber;
            bool toMe = raiseEventOptions.TargetActors != null
                ? raiseEventOptions.TargetActors.Contains(me)
                : raiseEventOptions.Receivers == ReceiverGroup.All
                  || (raiseEventOptions.Receivers == ReceiverGroup.MasterClient && IsMasterClient);
            if (toMe) Deliver(me, eventCode, eventContent);
            return true;
        }

        /// <summary>An event from actor <paramref name="sender"/> reaches this client's callback targets.</summary>
        public static void Deliver(int sender, byte code, object content)
        {
            var ev = new EventData { Code = code, Sender = sender, CustomData = content };
            foreach (var cb in Targets.ToList()) cb.OnEvent(ev);
        }

        public static PhotonView GetPhotonView(int viewID) =>
            Object.FindObjectsByType<PhotonView>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                  .FirstOrDefault(v => v.ViewID == viewID);

        /// <summary>Network-destroys the object; only its owner or the master client may.</summary>
        public static void Destroy(GameObject targetGo)
        {
            var pv = targetGo.GetComponent<PhotonView>();
            if (pv != null && (IsMasterClient || pv.OwnerActorNr == LocalPlayer?.ActorNumber))
                Object.Destroy(targetGo);
        }

        /// <summary>The game's own call: network-creates an item from its prefabs as a room object.</summary>
        public static GameObject InstantiateItemRoom(string prefabName, Vector3 position, Quaternion rotation, bool kinematic)
        {
            var prefab = ItemDatabase.Prefabs.FirstOrDefault(p => p.gameObject.name == prefabName);
            if (prefab == null || !InRoom) return null;
            var go = Object.Instantiate(prefab.gameObject, position, rotation);
            go.AddComponent<PhotonView>();
            go.GetComponent<Item>().SetKinematicRPC(kinematic, position, rotation);
            return go;
        }
    }
}
