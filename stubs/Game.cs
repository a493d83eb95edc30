// Stand-in for the game's own code (the characters, their afflictions, input and inventory, the Scoutmaster,
// the GUI manager), with only what the plugin and the host call. Methods that the plugin hooks with Harmony are
// kept from inlining so the patches hold.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public class Character : MonoBehaviour
{
    public static Character localCharacter;
    public static List<Character> AllCharacters = new List<Character>();
    public bool isBot;
    public PhotonView photonView;
    public Player player;
    public CharacterInput input;
    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();
    public bool IsLocal { get { return photonView.IsMine; } }
    public Vector3 Center { get { return transform.position; } }

    private void Awake() { AllCharacters.Add(this); }
    private void OnDestroy() { AllCharacters.Remove(this); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_PassOut() { data.passedOut = true; data.fullyConscious = false; }

    /// <summary>Alive, conscious and unharmed again.</summary>
    public void RPCA_Revive() { data.dead = data.passedOut = false; data.fullyConscious = true; refs.afflictions.ClearAllStatus(); }
}

public class CharacterData
{
    public bool dead, passedOut, shouldPetrify, fullyConscious = true, isGrounded = true;
    public Item currentItem;
}

public class CharacterRefs
{
    public CharacterAfflictions afflictions;
    public CharacterItems items;
    public Transform head;
}

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury, Hunger, Cold, Poison, Crab, Curse, Drowsy, Weight, Hot, Thorns, Spores, Web, Arrow, Petrify, FlyTrap }
    private const float WeightPerItem = .05f;
    private readonly float[] currentStatuses = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];
    private List<Affliction> afflictionList = new List<Affliction>();
#pragma warning disable CS0169 // read by the plugin through reflection
    private bool m_inAirport;
#pragma warning restore CS0169

    public float statusSum { get { return currentStatuses.Sum(); } }
    public float GetCurrentStatus(STATUSTYPE type) { return currentStatuses[(int)type]; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddStatus(STATUSTYPE statusType, float amount, bool fromRPC, bool playEffects, bool notify, bool fromHost, bool ignoreLimits)
    {
        currentStatuses[(int)statusType] = Mathf.Clamp01(currentStatuses[(int)statusType] + amount);
        return true;
    }

    public void AddAffliction(Affliction affliction) { afflictionList.Add(affliction); }
    public void ClearAllStatus() { Array.Clear(currentStatuses); afflictionList.Clear(); }

    /// <summary>Weight follows what the player still carries: the slots, and the bag's contents.</summary>
    private void UpdateWeight()
    {
        var character = GetComponent<Character>();
        var bag = BackpackReference.GetFromEquippedBackpack(character).GetData();
        var slots = character.player.AllSlots.Concat(bag == null ? new ItemSlot[0] : bag.itemSlots);
        currentStatuses[(int)STATUSTYPE.Weight] = Mathf.Clamp01(WeightPerItem * slots.Count(slot => !slot.IsEmpty()));
    }
}

public class CharacterInput : MonoBehaviour
{
    /// <summary>What the host's player is doing; Sample reads it each frame.</summary>
    public static Vector2 HeldMovement, HeldLook;
    public static bool HeldJump, HeldPause;

    public bool jumpWasPressed, pauseWasPressed;
    public Vector2 movementInput, lookInput;
    public float scrollInput;

    private void Update() { Sample(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Sample() { movementInput = HeldMovement; lookInput = HeldLook; jumpWasPressed = HeldJump; pauseWasPressed = HeldPause; }
}

public class CharacterMovement : MonoBehaviour
{
    public float movementSpeed = 4f;

    private void Update()
    {
        var input = GetComponent<Character>().input.movementInput;
        transform.position += new Vector3(input.x, 0, input.y) * (movementSpeed * Time.deltaTime);
    }

    /// <summary>On landing, the fall's injury is applied as a status.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckFallDamage(float injury)
    {
        GetComponent<Character>().refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, injury, false, true, true, false, false);
    }
}

public class CharacterItems : MonoBehaviour
{
    /// <summary>The game's pickup flow: the item leaves the ground for a free slot, the pickup is accepted, the inventory synced.</summary>
    public bool Pickup(Item item)
    {
        var player = GetComponent<Character>().player;
        var slot = player.itemSlots.Append(player.tempFullSlot).FirstOrDefault(s => s.IsEmpty());
        if (slot == null) return false;
        item.itemState = ItemState.InBackpack;
        item.gameObject.SetActive(false);
        slot.SetItem(item, item.data);
        OnPickupAccepted();
        player.SyncInventoryRPC();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPickupAccepted() { }

    /// <summary>Destroys the item in the character's hands and frees its slot.</summary>
    public void DestroyHeldItemRpc()
    {
        var character = GetComponent<Character>();
        var held = character.data.currentItem;
        if (!held) return;
        foreach (var slot in character.player.itemSlots) if (slot.data == held.data) slot.EmptyOut();
        character.data.currentItem = null;
        Destroy(held.gameObject);
    }
}

public class Player : MonoBehaviour
{
    public ItemSlot[] itemSlots = { new ItemSlot(0), new ItemSlot(1), new ItemSlot(2) };
    public ItemSlot tempFullSlot = new ItemSlot(250);
    public ItemSlot backpackSlot = new ItemSlot(3);
    internal IEnumerable<ItemSlot> AllSlots { get { return itemSlots.Append(tempFullSlot).Append(backpackSlot); } }

    /// <summary>Empties the slot with that id; the backpack slot takes the bag with its contents.</summary>
    public void EmptySlot(Optionable<byte> slot, bool sync)
    {
        foreach (var itemSlot in AllSlots) if (itemSlot.itemSlotID == slot.Value) itemSlot.EmptyOut();
    }

    /// <summary>Sends the inventory to the other players; in the offline room there is no one to send it to.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncInventoryRPC() { }
}

public class ItemInstanceData
{
    public Guid guid = Guid.NewGuid();
    /// <summary>A bag's contents.</summary>
    public BackpackData backpack;
}

public class ItemSlot
{
    public byte itemSlotID;
    public Item prefab;
    public ItemInstanceData data;
    public ItemSlot(byte slotID) { itemSlotID = slotID; }
    public bool IsEmpty() { return prefab == null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetItem(Item itemPrefab, ItemInstanceData itemData) { prefab = itemPrefab; data = itemData; }
    public void EmptyOut() { prefab = null; data = null; }
}

public class BackpackData
{
    public ItemSlot[] itemSlots = { new ItemSlot(0), new ItemSlot(1), new ItemSlot(2), new ItemSlot(3) };
}

public struct BackpackReference
{
    private Character owner;
    public static BackpackReference GetFromEquippedBackpack(Character character) { return new BackpackReference { owner = character }; }
    public BackpackData GetData() { return owner.player.backpackSlot.data?.backpack; }
}

public enum ItemState { Ground, Held, InBackpack }

public class Item : MonoBehaviour
{
    public static List<Item> ALL_ITEMS = new List<Item>();
    public ushort itemID;
    public string displayName;
    public ItemInstanceData data = new ItemInstanceData();
    public ItemState itemState;
    public Character holderCharacter;
    public bool blockInteraction;
    public Item isSecretlyOtherItemPrefab;

    private void Awake() { ALL_ITEMS.Add(this); }
    private void OnDestroy() { ALL_ITEMS.Remove(this); }
    public Vector3 Center() { return transform.position; }
    public bool IsInteractible(Character interactor) { return !blockInteraction; }
    public string GetName() { return displayName; }
}

public class Scoutmaster : MonoBehaviour
{
    public Character currentTarget;

    /// <summary>Throws the target: it leaves the ground, flies for half a second and lands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator IThrow()
    {
        currentTarget.data.isGrounded = false;
        for (int frame = 0; frame < 30; frame++) yield return null;
        currentTarget.data.isGrounded = true;
    }
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public bool windowBlockingInput, wheelActive;
    private void Awake() { instance = this; }
}

namespace Zorro.Core
{
    public struct Optionable<T>
    {
        public T Value { get; private set; }
        public static Optionable<T> Some(T value) { return new Optionable<T> { Value = value }; }
    }
}

namespace Peak.Afflictions
{
    public class Affliction
    {
        public enum AfflictionType
        {
            PoisonOverTime, InfiniteStamina, FasterBoi, Exhausted, Glowing, ColdOverTime, Chaos, AdjustStatus, ClearAllStatus,
            PreventPoisonHealing, AddBonusStamina, DrowsyOverTime, AdjustStatusOverTime, Sunscreen, BingBongShield, ZombieBite,
            Invincibility, LowGravity, Blind, Numb, ClimbingChalk, NoHunger, HealAll, DoubleJumpAmulet, RadiateInfiniteStam, MassSuperJump,
        }
        private readonly AfflictionType type;
        public Affliction(AfflictionType type) { this.type = type; }
        public AfflictionType GetAfflictionType() { return type; }
    }
}
