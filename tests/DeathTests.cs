/*
 * Exercises the death screen through the test host and also calls its parts directly. The host
 * tests die, read pages, click and revive, then check the reported title, message, music, cursor
 * and sampled input, and read the chosen cause from the last "recorded cause=" log line. The
 * direct tests feed AfflictionDialogue, DeathDialogue and DialoguePages fixed inputs to pin down
 * contributor ranking, each light's wording, and how pages split and time out. Settings lines
 * passed to Setup.Start decide which light appears.
 */
using System.Collections.Generic;
using System.Linq;
using EntitiesPlus.Example;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace EntitiesPlus.Tests
{
    public class DeathTests
    {
        /// <summary>
        /// Settings lines for Setup.Start: with both chances at zero the tests expect the Guiding
        /// Light every time, so its wording can be asserted.
        /// </summary>
        private static readonly string[] OnlyGuiding = { "[Death]", "CuriousChance = 0", "MischievousChance = 0" };

        /// <summary>
        /// Returns null when no message line is reported, which makes an assertion on it fail
        /// rather than throw.
        /// </summary>
        private static string Message(Host host) { return host.Report().FirstOrDefault(line => line.StartsWith("Message: ")); }

        /// <summary>Dies, then reads each page once it is typed out and clicks on, until the screen closes.</summary>
        private static List<string> DieAndRead(Host host)
        {
            host.Do("die");
            var pages = new List<string>();
            // Each wait of 4.9 s lets the page type out but stays under the roughly five seconds
            // after which a page turns by itself, so the click turns it; the loop ends once the
            // title is gone.
            for (host.Wait(4.9f); host.Report().Contains("Title: Guiding Light"); host.Wait(4.9f)) { pages.Add(Message(host)); host.Do("click"); }
            host.Do("revive");
            return pages;
        }

        /// <summary>
        /// Takes the last matching log line and returns the text after its first '=' (up to any
        /// second one), trimmed; Last throws if no cause has been recorded yet.
        /// </summary>
        private static string LastCause() { return Setup.Log.ToString().Split('\n').Last(line => line.Contains("recorded cause=")).Split('=')[1].Trim(); }

        [Fact]
        public void DeathScreenPagesClicksFadesAndHoldsTheInput()
        {
            using var host = Setup.Start(OnlyGuiding);
            host.Wait(1);
            host.Do("fall 0.5");
            host.Do("die");
            host.Wait(0.4f);
            var seen = host.Report();
            Assert.Contains("Title: Guiding Light", seen);
            Assert.Contains("Message: Hello.", seen);
            // The light's own track plays while the normal death music is reported but muted.
            Assert.Contains("music: guiding", seen);
            Assert.Contains("music: DeathTunes (muted)", seen);
            Assert.True(Cursor.visible);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);

            // Holds every input through the CharacterInput statics; after 0.1 s the sampled
            // movement, look and jump must be cleared while pause still gets through, so the
            // screen blocks play but not the pause menu.
            CharacterInput.HeldMovement = CharacterInput.HeldLook = Vector2.up;
            CharacterInput.HeldJump = CharacterInput.HeldPause = true;
            host.Wait(0.1f);
            var input = host.Local.input;
            Assert.Equal(0, input.movementInput.sqrMagnitude + input.lookInput.sqrMagnitude);
            Assert.False(input.jumpWasPressed);
            Assert.True(input.pauseWasPressed);
            // Released here so later waits sample no held input.
            CharacterInput.HeldMovement = CharacterInput.HeldLook = Vector2.zero;
            CharacterInput.HeldJump = CharacterInput.HeldPause = false;

            // A click outside the message leaves the page; the page moves on by itself after its time.
            Mouse.current.position.Set(new Vector2(100, 900)); Mouse.current.leftButton.Press();
            host.Wait(0.1f);
            Assert.Equal("Message: Hello.", Message(host));
            // Five seconds without a click turns the page to the one starting "Wel".
            host.Wait(5);
            Assert.StartsWith("Message: Wel", Message(host));
            // Six clicks bring up the last page; the screen then fades, and after 2.1 s the death
            // music plays unmuted, the guiding track has stopped and the cursor is hidden and
            // locked again.
            for (int click = 0; click < 6; click++) host.Do("click");
            Assert.Equal("Message: Or this might happen again.", Message(host));
            host.Wait(2.1f);
            Assert.DoesNotContain("Title: Guiding Light", host.Report());
            Assert.Contains("music: DeathTunes", host.Report());
            Assert.DoesNotContain("music: guiding", host.Report());
            Assert.False(Cursor.visible);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        }

        [Fact]
        public void TheCauseFollowsTheStrongestEvidence()
        {
            using var host = Setup.Start(OnlyGuiding);
            host.Wait(1);
            host.Do("throw");
            // The first two pages joined, with their prefixes removed, give the greeting and then
            // the cause taken from the Scoutmaster's throw.
            Assert.Equal("Welcome back. The Scoutmaster killed you.", string.Join(" ", DieAndRead(host).Take(2)).Replace("Message: ", ""));
            // Reviving clears the evidence: the fall is forgotten.
            host.Do("fall 0.2"); host.Do("die"); host.Do("revive");
            DieAndRead(host);
            Assert.Equal("Unknown", LastCause());
            // Petrifying outranks the missing evidence; the flag is cleared straight after so the
            // next deaths are not petrified.
            host.Local.data.shouldPetrify = true;
            DieAndRead(host);
            Assert.Equal("Petrify", LastCause());
            host.Local.data.shouldPetrify = false;
            // Passing out records the statuses and timed effects, and that evidence outranks a later fall.
            host.Do("status Hunger 0.6"); host.Do("status Poison 0.5"); host.Do("effect PoisonOverTime"); host.Do("passout");
            host.Do("fall 0.01");
            var pages = DieAndRead(host);
            Assert.Equal("Combined", LastCause());
            // The summary lists hunger and poison, then each status gets its own advice page, and
            // the timed poison effect adds a page of its own.
            Assert.Contains("Message: Several effects overwhelmed you together: hunger, poison.", pages);
            Assert.Contains("Message: Eat before hunger leaves you too little stamina to climb.", pages);
            Assert.Contains("Message: Get away from the source of poison.", pages);
            Assert.Contains("Message: It was adding poison over time.", pages);
            // Without passing out, the statuses alone are the cause.
            host.Do("status Cold 1");
            DieAndRead(host);
            Assert.Equal("Cold", LastCause());
        }

        [Fact]
        public void RansomIsBlamedForItsPunishmentUnlessAFallCameLater()
        {
            using var host = Setup.Start(OnlyGuiding);
            // The hunt is left to run out its minute, so the punishment lands before the death and
            // Ransom is recorded.
            RansomTests.StartHunt(host);
            host.Wait(60);
            host.Do("die");
            Assert.Equal("Ransom", LastCause());
            host.Do("revive");
            RansomTests.StartHunt(host);
            host.Wait(60);
            // A fall after the punishment is newer evidence and wins over Ransom.
            host.Do("fall 0.01");
            host.Do("die");
            Assert.Equal("Fall", LastCause());
        }

        [Theory]
        [InlineData("CuriousChance = 0", "MischievousChance = 1", "Mischievous Light", "The flytrap", "mischievous")]
        [InlineData("CuriousChance = 1", "MischievousChance = 0", "Curious Light", "Oh.", "curious")]
        public void TheChancesPickTheLight(string curious, string mischievous, string light, string firstWords, string music)
        {
            using var host = Setup.Start("[Death]", curious, mischievous);
            host.Wait(1);
            host.Do("status FlyTrap 1");
            host.Do("die");
            host.Wait(3);
            Assert.Contains("Title: " + light, host.Report());
            Assert.StartsWith("Message: " + firstWords, Message(host));
            Assert.Contains("music: " + music, host.Report());
        }

        [Fact]
        public void ContributorsAreTheStatusesOfAFatalSumLargestFirst()
        {
            // Null gives an empty list. Positive entries summing to 0.99 fall short. 1.5 alone
            // counts, and so does 0.3 + 0.7 once the 0.0005 and the negative entry are dropped.
            // Names come largest first, so 0.7 at index 3 (Poison) comes before 0.3 at index 0
            // (Injury).
            Assert.Empty(AfflictionDialogue.Contributors(null));
            Assert.Empty(AfflictionDialogue.Contributors(new[] { 0.5f, 0.49f }));
            Assert.Equal(new[] { "Injury" }, AfflictionDialogue.Contributors(new[] { 1.5f, -1f }));
            Assert.Equal(new[] { "Poison", "Injury" }, AfflictionDialogue.Contributors(new[] { 0.3f, 0.0005f, -0.5f, 0.7f }));
            Assert.Equal(new[] { "FlyTrap" }, AfflictionDialogue.Contributors(Enumerable.Repeat(0f, 14).Concat(new[] { 1f, 5f }).ToArray()));
        }

        [Fact]
        public void EachLightWordsTheCauseInItsOwnWay()
        {
            // The Guiding Light lists the names in lower case, "Web" becoming "webs", and then
            // appends the advice for each name in the given order.
            Assert.Equal("Welcome back. Several effects overwhelmed you together: hunger, webs. "
                + AfflictionDialogue.AdviceFor("Hunger") + " " + AfflictionDialogue.AdviceFor("Web"),
                AfflictionDialogue.Build("Guiding Light", "Combined", new[] { "Hunger", "Web" }));
            Assert.StartsWith("One effect wasn't enough. cold, injury together", AfflictionDialogue.Build("Mischievous Light", "Combined", new[] { "Cold", "Injury" }));
            // With no contributors the cause name itself is used, followed by a comforting close
            // instead of advice.
            Assert.Equal("Welcome back. Combined overwhelmed you. Take a breath. You're not alone here.", AfflictionDialogue.Build("Guiding Light", "Combined", new string[0]));
            // Ransom has its own fixed wording whatever the contributors; null is accepted.
            Assert.Equal("Welcome back. R4NSOM killed you. When it appears make sure to halt.", AfflictionDialogue.Build("Guiding Light", "Ransom", null));
            // For the Guiding Light an Unknown cause ignores the second argument and opens with a
            // greeting.
            Assert.StartsWith("Hello. Welcome back. I'm glad you're here.", DeathDialogue.Guiding("Unknown", "ignored"));
            Assert.Equal("Oh. Let's see what killed you... Lava. I'll remember that name. Good luck.", DeathDialogue.Curious("Lava"));
            Assert.Equal("Welcome back. Right on schedule. All those little accidents...", DeathDialogue.Mischievous("Lava"));
            // Weight gets its own Mischievous line, while Lava gets the general one.
            Assert.Equal("You carried so much. I only needed to add a little pressure.", DeathDialogue.Mischievous("Weight"));
        }

        [Fact]
        public void TimedEffectsAddASentenceOnlyForKnownKeys()
        {
            // An unknown effect key adds nothing, so callers can append the result without
            // checking.
            Assert.Equal("", AfflictionDialogue.TimedContext("Guiding Light", "Levitation"));
            Assert.Equal("You also had blindness active. It hid your view. Wait somewhere safe until you can see again before taking a risky route.", AfflictionDialogue.TimedContext("Guiding Light", "Blind"));
            // Some known effects carry a disclaimer instead of advice.
            Assert.Equal("You also had glowing active. That alone doesn't mean it caused your death.", AfflictionDialogue.TimedContext("Guiding Light", "Glowing"));
            // The Curious Light words the same sentence in the first person.
            Assert.Equal("I also noticed numbness was active. That doesn't tell me it killed you.", AfflictionDialogue.TimedContext("Curious Light", "Numb"));
        }

        [Fact]
        public void PagesSplitAtSentencesTypeOutAndAdvance()
        {
            var pages = new DialoguePages();
            // The text is trimmed and split after each "!", "?", "..." and ".", and the first page
            // starts at time 10.
            pages.Start("  One! Two? Three... Four.  ", 10);
            // Before the start time no characters show.
            Assert.Equal("", pages.Visible(9));
            Assert.Equal("One!", pages.Visible(10.5f));
            // A Tick with a click turns the page at once; typing then restarts, with two
            // characters shown 0.125 s in.
            pages.Tick(10.5f, true);
            Assert.Equal("Two?", pages.Current);
            Assert.Equal("Tw", pages.Visible(10.625f));
            // At 4.99 s after it began the page is still held, and by 5.25 s it has turned by
            // itself.
            pages.Tick(15.49f, false);
            Assert.Equal("Two?", pages.Current);
            pages.Tick(15.75f, false);
            Assert.Equal("Three...", pages.Current);
            // The first click reaches the last page, and a click on the last page sets Finished
            // while leaving that page current.
            pages.Tick(16, true); pages.Tick(16, true);
            Assert.True(pages.Finished);
            Assert.Equal("Four.", pages.Current);
            // Text that is only whitespace yields no pages: Current is empty and Finished stays
            // false.
            pages.Start("   ", 0);
            Assert.False(pages.Finished);
            Assert.Equal("", pages.Current);
        }
    }
}
