// Stand-in for the game's own types: characters, their inventory and status, items with their physics
// on flat ground at height 0, the warp fungus that warps its thrower to where it lands, campfires and the
// game's item prefabs. Character.Spawn is for the host program or a test to put a player in the scene.
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Object = UnityEngine.Object;

public class CharacterData
{
    public bool dead, passedOut, fullyPassedOut, isClimbingAnything, isCarried;
    public bool fullyConscious = true;
    public Item currentItem;
}

public class CharacterRefs
{
    public CharacterAfflictions afflictions;
    public CharacterItems items;
}

public class Character : MonoBehaviour
{
    public static Character localCharacter;
    public static readonly List<Character> AllCharacters = new List<Character>();

    public CharacterData data = new CharacterData();
    public CharacterRefs refs;
    public string characterName;
    public bool warping;
    public bool IsPlayerControlled { get; set; } = true;
    public bool IsGhost { get; set; }

    public PhotonView photonView => GetComponent<PhotonView>();
    public bool IsLocal => photonView.OwnerActorNr == PhotonNetwork.LocalPlayer?.ActorNumber;
    public Vector3 Center => transform.position;
    public Vector3 VirtualCenter => transform.position;

    /// <summary>Puts player <paramref name="actor"/>'s character into the scene at <paramref name="position"/>.</summary>
    public static Character Spawn(string name, int actor, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<PhotonView>().OwnerActorNr = actor;
        go.AddComponent<CharacterAfflictions>();
        go.AddComponent<CharacterItems>();
        var c = go.AddComponent<Character>();
        c.characterName = name;
        return c;
    }

    private void Awake()
    {
        refs = new CharacterRefs { afflictions = GetComponent<CharacterAfflictions>(), items = GetComponent<CharacterItems>() };
        AllCharacters.Add(this);
        if (IsLocal) localCharacter = this;
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this) localCharacter = null;
    }

    public void WarpPlayer(Vector3 position, bool poof) => photonView.RPC("WarpPlayerRPC", RpcTarget.All, position, poof);

    public void WarpPlayerRPC(Vector3 position, bool poof) => transform.position = position;
}

public class CharacterAfflictions : MonoBehaviour
{
    /// <summary>Sum of the status bars; 1 means about to pass out.</summary>
    public float statusSum;
}

public class CharacterItems : MonoBehaviour
{
    public readonly Item[] slots = new Item[3];
    public Optionable<byte> currentSelectedSlot = Optionable<byte>.None;
    public PhotonView photonView => GetComponent<PhotonView>();
    private Character Owner => GetComponent<Character>();

    /// <summary>A new item of that prefab in a free slot and in hand; nothing when the hands or slots are full.</summary>
    public void SpawnItemInHand(string itemName)
    {
        var prefab = ItemDatabase.Prefabs.FirstOrDefault(p => p.gameObject.name == itemName);
        int slot = Array.FindIndex(slots, s => s == null);
        if (prefab == null || slot < 0 || Owner.data.currentItem != null) return;
        var item = Object.Instantiate(prefab.gameObject, transform.position, Quaternion.identity).GetComponent<Item>();
        item.itemState = ItemState.Held;
        item.data = new ItemInstanceData();
        slots[slot] = item;
        currentSelectedSlot = Optionable<byte>.Some((byte)slot);
        Owner.data.currentItem = item;
    }

    /// <summary>Drops the slot's item: it leaves the hand and comes back as a new networked item at the position.</summary>
    public void DropItemRpc(float throwCharge, byte slotID, Vector3 spawnPosition, Vector3 velocity, Quaternion rotation,
                            ItemInstanceData itemInstanceData, bool thrown)
    {
        var held = slots[slotID];
        if (held == null) return;
        slots[slotID] = null;
        if (Owner.data.currentItem == held) { Owner.data.currentItem = null; currentSelectedSlot = Optionable<byte>.None; }
        Object.Destroy(held.gameObject);
        var go = PhotonNetwork.InstantiateItemRoom(held.gameObject.name, spawnPosition, rotation, false);
        var dropped = go.GetComponent<Item>();
        dropped.data = itemInstanceData;
        dropped.velocity = velocity;
        dropped.lastThrownCharacter = Owner;
    }
}

public enum ItemState { Ground, Held }

public class ItemInstanceData { }

public class Item : MonoBehaviour
{
    private const float Gravity = 9.81f, PhysicsStep = 0.02f;

    public int itemID;
    public ItemState itemState;
    public ItemInstanceData data;
    public Character lastThrownCharacter;
    internal bool kinematic, grounded;
    internal Vector3 velocity;
    internal float thrownAt;

    public PhotonView photonView => GetComponent<PhotonView>();

    public void SetKinematicRPC(bool value, Vector3 position, Quaternion rotation)
    {
        kinematic = value;
        grounded = false;
        velocity = Vector3.zero;
        transform.position = position;
        transform.rotation = rotation;
    }

    /// <summary>Marks who threw the item, and when; the time counts towards the warp fungus's minimum time.</summary>
    public void RPC_SetThrownData(int throwerViewID, float throwCharge)
    {
        lastThrownCharacter = PhotonNetwork.GetPhotonView(throwerViewID)?.GetComponent<Character>();
        thrownAt = Time.time;
    }

    /// <summary>An acceleration applied for one physics step.</summary>
    public void ApplyForceRPC(Vector3 force, Vector3 position) => velocity += force * PhysicsStep;

    private void Update()
    {
        if (kinematic || grounded || itemState == ItemState.Held) return;
        velocity += Vector3.down * (Gravity * Time.deltaTime);
        var from = transform.position;
        var to = from + velocity * Time.deltaTime;
        if (from.y >= 0f && to.y <= 0f)
        {
            float speed = -velocity.y;
            transform.position = new Vector3(to.x, 0f, to.z);
            velocity = Vector3.zero;
            grounded = true;
            var warp = GetComponent<WarpOnLanding>();
            if (warp != null) warp.Landed(this, speed);
            return;
        }
        transform.position = to;
    }
}

/// <summary>The warp fungus's behaviour: landing at least minTime after it was thrown and at least
/// minVelocity fast warps the thrower to where it landed, and uses the fungus up.</summary>
public class WarpOnLanding : MonoBehaviour
{
    public float minTime;
    public float minVelocity;

    internal void Landed(Item item, float speed)
    {
        var thrower = item.lastThrownCharacter;
        if (thrower == null || Time.time - item.thrownAt < minTime || speed < minVelocity) return;
        thrower.WarpPlayer(item.transform.position, true);
        Object.Destroy(gameObject);
    }
}

public class Campfire : MonoBehaviour
{
    public static List<Campfire> ALL_CAMPFIRES = new List<Campfire>();
    private void Awake() => ALL_CAMPFIRES.Add(this);
    private void OnDestroy() => ALL_CAMPFIRES.Remove(this);
}

/// <summary>The game's item prefabs.</summary>
public static class ItemDatabase
{
    public static readonly List<Item> Prefabs = new List<Item>
    {
        Prefab("Rope", 3),
        Prefab("WarpShroom", 17, warp: true),
        Prefab("Apple", 21),
    };

    private static Item Prefab(string name, int id, bool warp = false)
    {
        var go = new GameObject(name).AsPrefab();
        var item = go.AddComponent<Item>();
        item.itemID = id;
        if (warp)
        {
            var w = go.AddComponent<WarpOnLanding>();
            w.minTime = 0.5f;
            w.minVelocity = 4f;
        }
        return item;
    }
}

namespace Zorro.Core
{
    public struct Optionable<T>
    {
        public bool IsSome { get; private set; }
        public T Value { get; private set; }
        public static Optionable<T> None => default;
        public static Optionable<T> Some(T value) => new Optionable<T> { IsSome = true, Value = value };
    }
}
