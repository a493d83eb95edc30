// The example host: does what BepInEx's loader does (puts the plugin on a new object) and what the game does (an
// offline room, the characters, their inventory, the items on the ground), then runs the frames and the player's
// actions. It plays no other part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using DeathTunes;
using ExitGames.Client.Photon;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace EntitiesPlus.Example
{
    /// <summary>
    /// Builds the scene in its constructor, changes it only through Do and Wait, which run Engine
    /// frames, and reads it back with Report. Engine keeps every object in static lists, so
    /// creating a second Host resets them and destroys the first one's objects.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Local is owned by PhotonNetwork.LocalPlayer, so its view is the only one where IsMine
        /// holds. Modded's owner has the BadgeKey property set to true, and the third character's
        /// owner has none.
        /// </summary>
        public readonly Character Local, Modded;
        public readonly Plugin Plugin;
        private readonly Scoutmaster scoutmaster;

        public Host()
        {
            Engine.Reset();
            Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
            PhotonNetwork.InRoom = true;
            // Must be set before the local Spawn, because IsMine compares a view's Owner with this
            // exact instance.
            PhotonNetwork.LocalPlayer = new Photon.Realtime.Player();
            new GameObject("GUIManager", typeof(GUIManager));
            new GameObject("Main Camera", typeof(Camera)).transform.position = new Vector3(0, 2, -6);

            // Only this character gets CharacterInput and CharacterMovement, in that order, so
            // move drives it alone; the other characters' input field stays null.
            Local = Spawn("Scout", PhotonNetwork.LocalPlayer, Vector3.zero, typeof(CharacterInput), typeof(CharacterMovement));
            Character.localCharacter = Local;
            // Another player whose own copy of the plugin advertises it, and one without it.
            var modded = new Photon.Realtime.Player();
            modded.SetCustomProperties(new Hashtable { { BadgeKey, true } });
            Modded = Spawn("Modded scout", modded, new Vector3(3, 0, 4));
            Spawn("Plain scout", new Photon.Realtime.Player(), new Vector3(-3, 0, 4));

            // The local character holds an apple and wears a backpack with a rope inside.
            var apple = MakeItem("Apple", 1, Vector3.zero, ItemState.Held);
            // The character's currentItem and slot 0 share the apple's ItemInstanceData, which is
            // the value DestroyHeldItemRpc matches to free the slot.
            apple.holderCharacter = Local; Local.data.currentItem = apple;
            Local.player.itemSlots[0].SetItem(apple, apple.data);
            // Inactive because it is InBackpack, like the rope below, so neither Report nor pickup
            // finds either of them; the rope sits in the bag's slots, not the player's.
            var bag = MakeItem("Backpack", 9, Vector3.zero, ItemState.InBackpack);
            bag.data.backpack = new BackpackData();
            Local.player.backpackSlot.SetItem(bag, bag.data);
            var rope = MakeItem("Rope", 2, Vector3.zero, ItemState.InBackpack);
            bag.data.backpack.itemSlots[0].SetItem(rope, rope.data);
            // Six ground items, two each of Apple (id 1), Rope (id 2) and Lantern (id 3): copies
            // sit at x = 2 and 4, kind k at z = 3 + 3k, so the lanterns lie at (2, 0, 9) and (4,
            // 0, 9).
            var kinds = new[] { "Apple", "Rope", "Lantern" };
            for (int kind = 0; kind < kinds.Length; kind++)
                for (int copy = 0; copy < 2; copy++) MakeItem(kinds[kind], (ushort)(kind + 1), new Vector3(2 + 2 * copy, 0, 3 + 3 * kind), ItemState.Ground);

            scoutmaster = new GameObject("Scoutmaster", typeof(Scoutmaster)).GetComponent<Scoutmaster>();
            scoutmaster.currentTarget = Local;
            // Another mod's death music, as the DeathTunes mod plays it.
            var tunes = new GameObject("DeathTunes", typeof(AudioSource)).GetComponent<AudioSource>();
            tunes.clip = new AudioClip { name = "DeathTunes" }; tunes.Play();
            DeathTunesPlugin.AudioSource = tunes;

            // BepInEx's chainloader: the plugin's component on a new object, which runs its Awake.
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        /// <summary>
        /// Reads ModBadge's private static Key field by reflection on every call.
        /// </summary>
        public static string BadgeKey { get { return (string)typeof(ModBadge).GetField("Key", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); } }

        private static Character Spawn(string name, Photon.Realtime.Player owner, Vector3 at, params Type[] controls)
        {
            // Components are added in this order, each Awake running as it is added, so
            // Character's Awake puts it in AllCharacters before the references below are filled.
            var body = new GameObject(name, new[] { typeof(Character), typeof(CharacterAfflictions), typeof(CharacterItems), typeof(PhotonView), typeof(Player) }.Concat(controls).ToArray());
            body.transform.position = at;
            var head = new GameObject(name + " head");
            head.transform.SetParent(body.transform, false);
            // Set after parenting, to 1.6 above the given point, so Local's head is at (0, 1.6,
            // 0).
            head.transform.position = at + Vector3.up * 1.6f;
            var character = body.GetComponent<Character>();
            character.photonView = body.GetComponent<PhotonView>(); character.photonView.Owner = owner;
            character.player = body.GetComponent<Player>();
            character.input = body.GetComponent<CharacterInput>();
            character.refs.afflictions = body.GetComponent<CharacterAfflictions>();
            character.refs.items = body.GetComponent<CharacterItems>();
            character.refs.head = head.transform;
            return character;
        }

        private static Item MakeItem(string name, ushort id, Vector3 at, ItemState state)
        {
            var item = new GameObject(name, typeof(Item)).GetComponent<Item>();
            item.transform.position = at;
            item.itemID = id; item.displayName = name; item.itemState = state;
            item.gameObject.SetActive(state != ItemState.InBackpack);
            return item;
        }

        /// <summary>Runs one line of the player's actions; each but wait takes one frame.</summary>
        public void Do(string line)
        {
            // Repeated spaces are dropped, so "wait  2" gives two words; a blank line returns
            // before any frame runs.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            // The invariant culture makes "0.5" parse the same everywhere; a missing or
            // non-numeric word throws out of Do.
            float Number(int index) { return float.Parse(words[index], CultureInfo.InvariantCulture); }
            switch (words[0])
            {
                case "wait": Wait(Number(1)); return;
                case "g": Keyboard.current.gKey.Press(); break;
                // In that one frame Sample copies the input before movement reads it, moving Local
                // 4 × 1/60 ≈ 0.067 along +z. The input is released and Do returns without the
                // final frame.
                case "move": CharacterInput.HeldMovement = Vector2.up; Engine.Frame(); CharacterInput.HeldMovement = Vector2.zero; return;
                case "pickup":
                    // Takes the nearest active ground item with that name, ignoring case. With
                    // Local at the origin, "pickup apple" takes the one at (2, 0, 3), distance ≈
                    // 3.61, over the one at (4, 0, 3), distance 5.
                    var item = Item.ALL_ITEMS.Where(i => i.itemState == ItemState.Ground && i.gameObject.activeInHierarchy && string.Equals(i.GetName(), words[1], StringComparison.OrdinalIgnoreCase))
                        .OrderBy(i => Vector3.Distance(i.Center(), Local.Center)).FirstOrDefault();
                    // Pickup fails when the three hand slots and tempFullSlot are all taken; a
                    // frame runs either way.
                    if (item == null || !Local.refs.items.Pickup(item)) Console.WriteLine("Nothing picked up.");
                    break;
                case "fall": Local.GetComponent<CharacterMovement>().CheckFallDamage(Number(1)); break;
                // IThrow runs to its first yield at once; Wait(1) then runs 60 frames, more than
                // its 30-frame flight.
                case "throw": scoutmaster.StartCoroutine(scoutmaster.IThrow()); Wait(1); return;
                case "status": Local.refs.afflictions.AddStatus(Enum.Parse<CharacterAfflictions.STATUSTYPE>(words[1], true), Number(2), false, true, true, false, false); break;
                case "effect": Local.refs.afflictions.AddAffliction(new Affliction(Enum.Parse<Affliction.AfflictionType>(words[1], true))); break;
                case "passout": Local.RPCA_PassOut(); break;
                case "die": Local.data.dead = true; break;
                case "revive": Local.RPCA_Revive(); break;
                // The middle of the death screen's message box.
                case "click": Mouse.current.position.Set(new Vector2(960, 310)); Mouse.current.leftButton.Press(); break;
                default: Console.WriteLine("Unknown action: " + words[0]); return;
            }
            Engine.Frame();
        }

        public void Wait(float seconds)
        {
            // The frame count is seconds × 60, rounded with ties to even: 0.5 s gives 30 frames,
            // 0.01 s gives 1, and 0.375 s (22.5 frames) gives 22.
            for (int frame = 0; frame < Math.Round(seconds * Engine.FramesPerSecond); frame++) Engine.Frame();
        }

        /// <summary>What the player sees and hears: the overlay's texts and face, the music, the cursor and each logo over another player.</summary>
        public List<string> Report()
        {
            var seen = Object.FindObjectsOfType<Text>().Where(t => t.text.Length > 0).Select(t => t.name + ": " + t.text.Replace("\n", " ")).ToList();
            seen.AddRange(Object.FindObjectsOfType<RawImage>().Select(i => "face: " + i.name));
            seen.AddRange(Object.FindObjectsOfType<AudioSource>().Where(s => s.isPlaying).Select(s => "music: " + s.clip.name + (s.mute ? " (muted)" : "")));
            if (Cursor.visible) seen.Add("cursor: free");
            // The width is lossyScale.x, the renderer's own x scale times each parent's; each
            // renderer is named after its parent's object.
            seen.AddRange(Object.FindObjectsOfType<MeshRenderer>().Select(r => "logo over " + r.transform.parent.gameObject.name + " at " + r.transform.position + ", " + r.transform.lossyScale.x.ToString("0.00", CultureInfo.InvariantCulture) + " wide"));
            return seen;
        }

        public void Dispose() { Engine.Reset(); }
    }
}
