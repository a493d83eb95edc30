/*
 * Drives the RANSOM hunt through the test host and tests its parts directly. StartHunt, also used
 * by DeathTests, summons RANSOM with G, moves once the grace is over and returns the item kind to
 * collect. The host tests then check winning, timing out, the ignored move in the grace, a skipped
 * summon and a hook failure. PickupLedger and RansomCountdown are tested on their own with fixed
 * times.
 */
using System;
using System.Linq;
using EntitiesPlus.Example;
using HarmonyLib;
using Xunit;

namespace EntitiesPlus.Tests
{
    public class RansomTests
    {
        /// <summary>
        /// Prefix of the target line; what follows it is the kind to find.
        /// </summary>
        private const string Target = "Message: FIND 2 ";

        /// <summary>G, a move after the grace, and the download: returns the kind to find.</summary>
        internal static string StartHunt(Host host)
        {
            // The move 0.5 s after G falls after the grace, so it starts the download; a move 0.2
            // s after G is ignored.
            host.Wait(1); host.Do("g"); host.Wait(0.5f); host.Do("move");
            Assert.Contains("Message: DOWNLOADING INTO SCOUT... 0%", host.Report());
            host.Wait(1.6f);
            // After 1.6 s the download has finished and exactly one FIND line is reported; Single
            // throws if none or more than one appears.
            return host.Report().Single(line => line.StartsWith(Target)).Substring(Target.Length);
        }

        private static bool OverlayShown(Host host) { return host.Report().Any(line => line.StartsWith("Title: ")); }

        [Fact]
        public void TwoNewItemsOfTheTargetKindWin()
        {
            using var host = Setup.Start();
            var target = StartHunt(host);
            Assert.Contains("RANSOM time remaining: 01:00 LEFT", host.Report());
            Assert.Contains("music: ransom", host.Report());
            // Another kind, and the apple in hand and rope in the backpack owned before the hunt, don't count.
            host.Do("pickup " + new[] { "APPLE", "ROPE", "LANTERN" }.First(kind => kind != target));
            Assert.Contains("RANSOM items collected: 0 / 2 COLLECTED", host.Report());
            host.Do("pickup " + target);
            Assert.Contains("RANSOM items collected: 1 / 2 COLLECTED", host.Report());
            host.Do("pickup " + target);
            Assert.Contains("Title: YOU DID IT!", host.Report());
            host.Wait(2);
            Assert.False(OverlayShown(host));
            // Three hooks saw each pickup; each counted once.
            Assert.Single(Setup.Log.ToString().Split('\n'), line => line.Contains("RANSOM pickup 1/2"));
        }

        [Fact]
        public void TimeoutTakesEveryItemThenAddsTheInjury()
        {
            using var host = Setup.Start();
            StartHunt(host);
            // Weight is added before the deadline so the test can check that the timeout clears it
            // to zero and leaves injury at 0.65.
            host.Do("status Weight 0.3");
            host.Wait(60);
            Assert.Contains("Title: TIME'S UP.", host.Report());
            Assert.Contains("Message: YOUR ITEMS ARE GONE.", host.Report());
            var player = host.Local.player;
            Assert.Null(host.Local.data.currentItem);
            // The held item, every hand slot, the temporary full slot and the backpack slot must
            // all be empty.
            Assert.All(player.itemSlots.Append(player.tempFullSlot).Append(player.backpackSlot), slot => Assert.True(slot.IsEmpty()));
            Assert.Equal(0, host.Local.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Weight));
            Assert.Equal(0.65f, host.Local.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury), 3);
        }

        [Fact]
        public void LedgerTakesTwoNewPickupsOfTheTargetBeforeTheDeadline()
        {
            Guid owned = Guid.NewGuid(), first = Guid.NewGuid(), second = Guid.NewGuid();
            var ledger = new PickupLedger();
            // The first argument must match the 7 given here, the time must stay below the
            // deadline of 60, and items owned at reset never count.
            ledger.Reset(7, 60, new[] { owned });
            Assert.False(ledger.TryPickup(7, owned, 1));
            Assert.False(ledger.TryPickup(8, first, 1));
            // Guid.Empty is refused even with the right kind and time.
            Assert.False(ledger.TryPickup(7, Guid.Empty, 1));
            Assert.True(ledger.TryPickup(7, first, 1));
            // An item already counted is refused the second time.
            Assert.False(ledger.TryPickup(7, first, 2));
            // A pickup at exactly 60 is too late, while one at 59.9 still counts.
            Assert.False(ledger.TryPickup(7, second, 60));
            Assert.True(ledger.TryPickup(7, second, 59.9f));
            // Once two are counted, further pickups are refused and Count stays at 2.
            Assert.False(ledger.TryPickup(7, Guid.NewGuid(), 3));
            Assert.Equal(2, ledger.Count);
        }

        [Theory]
        [InlineData(59.2f, "01:00")]
        [InlineData(-1f, "00:00")]
        public void CountdownRoundsUpAndStopsAtZero(float left, string shown)
        {
            // Display is given the deadline and the current time: 59.2 s left rounds up to 01:00,
            // and a deadline already passed shows 00:00 instead of a negative time.
            Assert.Equal(shown, RansomCountdown.Display(100 + left, 100));
        }

        [Fact]
        public void MovingInTheGraceIsIgnoredAndStillnessEndsItHarmlessly()
        {
            using var host = Setup.Start();
            // A move 0.2 s after G falls inside the grace; after 1.3 s of stillness the overlay is
            // gone and no movement was logged.
            host.Wait(1); host.Do("g"); host.Wait(0.2f); host.Do("move");
            Assert.Contains("Title: HALT.", host.Report());
            Assert.Contains("face: RANSOM", host.Report());
            host.Wait(1.3f);
            Assert.False(OverlayShown(host));
            Assert.DoesNotContain("RANSOM movement detected.", Setup.Log.ToString());
        }

        [Fact]
        public void NoMatchingPairNearbySkipsTheSummon()
        {
            using var host = Setup.Start();
            host.Wait(1);
            // Picking up one item of each kind leaves no matching pair on the ground, so G only
            // logs the skip.
            foreach (var kind in new[] { "apple", "rope", "lantern" }) host.Do("pickup " + kind);
            host.Do("g");
            Assert.False(OverlayShown(host));
            Assert.Contains("RANSOM summon skipped: no matching pair of collectible items within 80m.", Setup.Log.ToString());
        }

        [Fact]
        public void AHookErrorDisablesThePluginWithoutPunishment()
        {
            using var host = Setup.Start();
            StartHunt(host);
            var refs = host.Local.refs;
            // With refs null, the pickup hooks fail on this pickup; refs is restored before the
            // checks that need it.
            host.Local.refs = null;
            refs.items.Pickup(Item.ALL_ITEMS.First(item => item.itemState == ItemState.Ground));
            host.Local.refs = refs;
            Assert.Contains("Disabled after error; no additional punishment", Setup.Log.ToString());
            // GetPatchInfo returns null once no patch remains, so the fallback to an empty array
            // keeps the check working.
            Assert.DoesNotContain("local.entitiesplus", Harmony.GetPatchInfo(AccessTools.Method(typeof(CharacterInput), "Sample"))?.Owners.ToArray() ?? new string[0]);
            // Waiting past the one-minute deadline brings no overlay, takes no item and adds no
            // injury.
            host.Wait(61);
            Assert.False(OverlayShown(host));
            Assert.NotNull(host.Local.data.currentItem);
            Assert.Equal(0, host.Local.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury));
        }
    }
}
