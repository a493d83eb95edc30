/*
 * Harmony patches forward game events to the plugin. Item-slot changes, accepted pickups and
 * inventory syncs go to Plugin.Instance, and exceptions they throw go to PickupHookError. Fall
 * checks are bracketed by a depth counter so that any status added during CheckFallDamage is
 * reported with the injury level from before it. Scoutmaster throws are reported once the throw
 * coroutine finishes, pass-outs are captured, and the local player's sampled input is blanked
 * while the death screen shows.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace EntitiesPlus
{
    // Accepts up to two new pickups of the target item before the deadline,
    // ignoring items that were already owned when the window opened.
    public sealed class PickupLedger
    {
        /// <summary>
        /// Ids captured at Reset; they are refused for the rest of the window even if picked up
        /// again.
        /// </summary>
        readonly HashSet<Guid> oldItems = new HashSet<Guid>();
        /// <summary>
        /// A set, so repeated reports of the same item id count once toward the limit of two.
        /// </summary>
        readonly HashSet<Guid> picked = new HashSet<Guid>();
        ushort target;
        float deadline;

        public int Count { get { return picked.Count; } }

        /// <summary>
        /// Call this before TryPickup. Until then target and deadline are zero, so any pickup with
        /// now at or above zero is refused.
        /// </summary>
        public void Reset(ushort item, float end, IEnumerable<Guid> alreadyOwned)
        {
            target = item;
            deadline = end;
            oldItems.Clear();
            picked.Clear();
            foreach (Guid id in alreadyOwned) oldItems.Add(id);
        }

        public bool TryPickup(ushort item, Guid id, float now)
        {
            // The deadline is exclusive: with deadline 30, a pickup at now 30 fails. Guid.Empty is
            // refused so that id-less items cannot fill a slot.
            if (now >= deadline || Count >= 2 || item != target || id == Guid.Empty || oldItems.Contains(id)) return false;
            // Add returns false for an id already accepted, so a duplicate reports failure without
            // raising Count.
            return picked.Add(id);
        }
    }

    [HarmonyPatch(typeof(ItemSlot), "SetItem")]
    internal static class RansomSlotPickup
    {
        /// <summary>
        /// Runs after SetItem. The catch keeps plugin errors from escaping into the game's call.
        /// </summary>
        static void Postfix(ItemSlot __instance)
        {
            if (Plugin.Instance == null) return;
            try { Plugin.Instance.InventorySlotChanged(__instance); }
            catch (Exception ex) { Plugin.Instance.PickupHookError(ex); }
        }
    }

    [HarmonyPatch(typeof(CharacterItems), "OnPickupAccepted")]
    internal static class RansomAcceptedPickup
    {
        /// <summary>
        /// Reporting both before and after OnPickupAccepted lets the plugin see the inventory in
        /// both states, so each acceptance reaches it twice.
        /// </summary>
        static void Prefix(CharacterItems __instance) { Check(__instance); }
        static void Postfix(CharacterItems __instance) { Check(__instance); }
        static void Check(CharacterItems items)
        {
            if (Plugin.Instance == null) return;
            try { Plugin.Instance.PickupAccepted(items); }
            catch (Exception ex) { Plugin.Instance.PickupHookError(ex); }
        }
    }

    [HarmonyPatch(typeof(Player), "SyncInventoryRPC")]
    internal static class RansomInventorySync
    {
        static void Postfix(Player __instance)
        {
            if (Plugin.Instance == null) return;
            try { Plugin.Instance.InventorySynced(__instance); }
            catch (Exception ex) { Plugin.Instance.PickupHookError(ex); }
        }
    }

    public static class RansomCountdown
    {
        public static string Display(float deadline, float now)
        {
            // Rounds up and clamps at zero: 61.2 seconds left gives 62, shown as "01:02", and a
            // passed deadline shows "00:00". Past 99 minutes the minutes field widens.
            int s = (int)Math.Ceiling(Math.Max(0f, deadline - now));
            return (s / 60).ToString("00") + ":" + (s % 60).ToString("00");
        }
    }

    [HarmonyPatch(typeof(CharacterMovement), "CheckFallDamage")]
    internal static class FallScope
    {
        /// <summary>
        /// FallDepth counts nested CheckFallDamage calls. The Finalizer runs even when the original
        /// throws, decrements with a floor of zero, and rethrows by returning the same exception.
        /// </summary>
        static void Prefix() { Plugin.FallDepth++; }
        static Exception Finalizer(Exception __exception) { Plugin.FallDepth = Math.Max(0, Plugin.FallDepth - 1); return __exception; }
    }

    [HarmonyPatch]
    internal static class FallEvidence
    {
        static MethodBase TargetMethod()
        {
            // Discover the compatible AddStatus(status, amount, bool...) overload.
            // Encountering duplicates is a hard failure, never a guessed patch.
            MethodInfo selected = null;
            foreach (MethodInfo method in typeof(CharacterAfflictions).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static))
            {
                if (method.Name != "AddStatus") continue;
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length < 2 || parameters[0].ParameterType != typeof(CharacterAfflictions.STATUSTYPE) || parameters[1].ParameterType != typeof(float)) continue;
                bool optionalOnly = true;
                // Any non-bool parameter after the first two disqualifies the overload, while
                // exactly two parameters qualifies.
                for (int i = 2; i < parameters.Length; i++) if (parameters[i].ParameterType != typeof(bool)) optionalOnly = false;
                if (!optionalOnly) continue;
                if (selected != null) throw new AmbiguousMatchException("More than one compatible AddStatus overload");
                selected = method;
            }
            if (selected == null) throw new MissingMethodException("CharacterAfflictions.AddStatus(status, amount, bool...) is unavailable");
            return selected;
        }

        /// <summary>
        /// __state carries the pre-call injury level to Postfix. Outside a fall check it stays zero
        /// and Postfix ignores it.
        /// </summary>
        static void Prefix(CharacterAfflictions __instance, ref float __state)
        {
            if (Plugin.FallDepth > 0) __state = __instance.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
        }

        static void Postfix(CharacterAfflictions __instance, float __state)
        {
            if (Plugin.FallDepth > 0 && Plugin.Instance != null) Plugin.Instance.RecordFall(__instance, __state);
        }
    }

    // Wraps the throw coroutine and records the throw once it has finished.
    [HarmonyPatch(typeof(Scoutmaster), "IThrow")]
    internal static class ThrowEvidence
    {
        static void Postfix(Scoutmaster __instance, ref IEnumerator __result)
        {
            // Swapping __result makes the caller drive Track instead of the original iterator.
            __result = Track(__instance, __result);
        }

        static IEnumerator Track(Scoutmaster scout, IEnumerator original)
        {
            try
            {
                while (original.MoveNext()) yield return original.Current;
            }
            finally
            {
                IDisposable disposable = original as IDisposable;
                // Disposal also runs when the wrapper is stopped early, but then the line below is
                // skipped, so only a throw that runs to completion is recorded.
                if (disposable != null) disposable.Dispose();
            }
            if (scout != null && Plugin.Instance != null) Plugin.Instance.RecordThrow(scout);
        }
    }

    [HarmonyPatch(typeof(Character), "RPCA_PassOut")]
    internal static class CollapseEvidence
    {
        static void Postfix(Character __instance)
        {
            if (Plugin.Instance != null) Plugin.Instance.CaptureCollapse(__instance);
        }
    }

    // While the death screen shows, clear the local character's sampled input.
    [HarmonyPatch(typeof(CharacterInput), "Sample")]
    internal static class DeathInput
    {
        /// <summary>
        /// Built once when the type initializes. Every public bool field except pauseWasPressed is
        /// listed, so pausing keeps working.
        /// </summary>
        static readonly FieldInfo[] buttons = typeof(CharacterInput).GetFields(BindingFlags.Instance | BindingFlags.Public)
            .Where(f => f.FieldType == typeof(bool) && f.Name != "pauseWasPressed").ToArray();

        static void Postfix(CharacterInput __instance)
        {
            // Other characters' input instances pass through untouched.
            if (!Plugin.DeathShowing || Character.localCharacter == null || !ReferenceEquals(Character.localCharacter.input, __instance)) return;
            foreach (FieldInfo field in buttons) field.SetValue(__instance, false);
            __instance.movementInput = Vector2.zero;
            __instance.lookInput = Vector2.zero;
            __instance.scrollInput = 0f;
        }
    }
}
