/*
 * Builds the text a light says to a player after a death and paces it on screen. Build picks a
 * voice from the light name: "Curious Light" and "Mischievous Light" get their own lines, and any
 * other name gets the guiding voice, which adds advice. Several lookup tables share positions with
 * DeathDialogue.StatusKeys, so an index found in one table is used to read another. DialoguePages
 * then splits the chosen text into sentence pages and reveals each one at a fixed rate. Start must
 * be called before its Tick and Visible calls mean anything.
 */
using System;
using System.Linq;

namespace EntitiesPlus
{
    public static class AfflictionDialogue
    {
        /// <summary>
        /// Parallel to TimedNames, so a key and its readable name share an index; TimedContext
        /// finds the key here and reads the name at that index, so adding a key needs a name at the
        /// same position.
        /// </summary>
        public static readonly string[] TimedKeys =
        {
            "PoisonOverTime", "InfiniteStamina", "FasterBoi", "Exhausted", "Glowing", "ColdOverTime",
            "Chaos", "AdjustStatus", "ClearAllStatus", "PreventPoisonHealing", "AddBonusStamina",
            "DrowsyOverTime", "AdjustStatusOverTime", "Sunscreen", "BingBongShield", "ZombieBite",
            "Invincibility", "LowGravity", "Blind", "Numb", "ClimbingChalk", "NoHunger", "HealAll",
            "DoubleJumpAmulet", "RadiateInfiniteStam", "MassSuperJump",
        };
        public static readonly string[] TimedNames =
        {
            "poison over time", "infinite stamina", "increased speed", "exhaustion", "glowing", "cold changing over time",
            "chaos", "a status adjustment", "status clearing", "blocked poison recovery", "bonus stamina",
            "drowsiness over time", "a status changing over time", "sunscreen", "Bing Bong's shield", "a zombie bite",
            "invincibility", "low gravity", "blindness", "numbness", "climbing chalk", "hunger prevention", "healing",
            "a double-jump amulet", "radiating infinite stamina", "a super jump",
        };
        /// <summary>
        /// Indexed by position in DeathDialogue.StatusKeys, just as StatusNames and Taunts are; an
        /// entry out of order would give advice for the wrong cause.
        /// </summary>
        private static readonly string[] Advice =
        {
            "Treat your injuries before another difficult climb. Leave yourself some stamina for a safe landing.",
            "Eat before hunger leaves you too little stamina to climb. Keep some food for the journey ahead.",
            "Get away from the cold and warm up before climbing farther. Don't let it use up all your spare stamina.",
            "Get away from the source of poison. It can wear off after a delay, unless another effect is preventing recovery. Rest somewhere safe while it clears.",
            "The game recorded crab status. I couldn't confirm where it came from. Give yourself room to recover from the other effects before taking another risk.",
            "Being revived at the statue comes with a cost. You didn't do anything wrong by wanting another chance. Leave room for that curse when managing your other effects.",
            "Rest somewhere safe while the drowsiness wears off. Avoid another dose before you've recovered, and stay close to a friend.",
            "Put down items you don't need. Carrying less leaves more stamina available for the climb.",
            "Move away from the heat and give yourself time to cool down. Wait for the effect to decrease before attempting another difficult climb.",
            "Avoid the spikes that caught you. Pull out the thorns, or let a friend help, before they take up more of your stamina.",
            "Get away from the source of the spores. They can wear off, but don't count on recovering safely after you collapse. Stay with a friend.",
            "Keep clear of the webs. If you get caught, use the game's escape prompt and get help before other effects overwhelm you.",
            "Keep clear of the arrows' path. Remove embedded arrows or ask a friend for help before continuing.",
            "Avoid another source of petrification. With StatueLife, a friend's blowgun can cure your statue before you choose to shatter.",
            "Keep clear of the flytrap. If it catches you, use the game's escape prompt and call for help before your other effects build up."
        };
        /// <summary>
        /// Status keys are checked first, then three named causes; every other value, including
        /// "Combined" and "Unknown", gets an empty string, which Guiding replaces with its own
        /// fallback line.
        /// </summary>
        public static string AdviceFor(string cause)
        {
            int i = Array.IndexOf(DeathDialogue.StatusKeys, cause);
            // Index i is the cause's slot in StatusKeys, which Advice shares.
            if (i >= 0) return Advice[i];
            if (cause == "Fall") return "Make sure to use your stamina wisely. Or this might happen again.";
            if (cause == "Ransom") return "When it appears make sure to halt.";
            if (cause == "Scoutmaster") return "Make sure to follow the rules. Never abandon a friend in need.";
            return "";
        }
        /// <summary>
        /// Turns per-status amounts, indexed like StatusKeys, into the keys that contributed,
        /// largest first. Null input, or a total of 0.99 or less after negatives count as zero,
        /// gives an empty array. For example, {0.5, 0, 0.6} totals 1.1, keeps indexes 0 and 2, and
        /// sorts them to {"Cold", "Injury"}.
        /// </summary>
        public static string[] Contributors(float[] values)
        {
            if (values == null) return new string[0];
            float total = values.Sum(v => Math.Max(0f, v));
            if (total <= 0.99f) return new string[0];
            // Values beyond the length of StatusKeys are ignored, and amounts of 0.001 or less are
            // dropped. OrderByDescending is stable, so equal amounts keep StatusKeys order.
            return Enumerable.Range(0, Math.Min(values.Length, DeathDialogue.StatusKeys.Length))
                .Where(i => values[i] > 0.001f)
                .OrderByDescending(i => values[i])
                .Select(i => DeathDialogue.StatusKeys[i])
                .ToArray();
        }
        /// <summary>
        /// The combined branch runs only when cause is "Combined" and the list has entries.
        /// Otherwise "Combined" goes to the single-cause voices like any other unmatched key, and
        /// Name shows it as raw text.
        /// </summary>
        public static string Build(string light, string cause, string[] combined)
        {
            bool several = cause == "Combined" && combined != null && combined.Length > 0;
            if (several)
            {
                // Name turns status keys into readable names and passes any other key through
                // unchanged.
                string names = string.Join(", ", combined.Select(DeathDialogue.Name).ToArray());
                if (light == "Curious Light") return "Oh. Let's see what killed you... " + names + " together. More than one thing this time. Good luck.";
                if (light == "Mischievous Light") return "One effect wasn't enough. " + names + " together did the job. I do enjoy cooperation.";
                // Advice for each combined cause is added in list order. A cause without advice
                // adds an empty string between the spaces.
                return "Welcome back. Several effects overwhelmed you together: " + names + ". " + string.Join(" ", combined.Select(AdviceFor).ToArray());
            }
            if (light == "Curious Light") return DeathDialogue.Curious(cause);
            if (light == "Mischievous Light") return DeathDialogue.Mischievous(cause);
            return DeathDialogue.Guiding(cause, AdviceFor(cause));
        }
        /// <summary>
        /// Adds a line about a timed effect that was active at death. An unknown key gives an empty
        /// string. The curious and mischievous voices use the same sentence for every key. Only the
        /// guiding voice picks a key-specific sentence.
        /// </summary>
        public static string TimedContext(string light, string key)
        {
            int i = Array.IndexOf(TimedKeys, key);
            if (i < 0) return "";
            string name = TimedNames[i];
            if (light == "Curious Light") return "I also noticed " + name + " was active. That doesn't tell me it killed you.";
            if (light == "Mischievous Light") return name + " was active too. Another detail for you to wonder about. I won't explain my methods.";
            // Default for the guiding voice; keys with no case in the switch below keep this
            // caveat.
            string sentence = "That alone doesn't mean it caused your death.";
            switch (key)
            {
                case "Blind": sentence = "It hid your view. Wait somewhere safe until you can see again before taking a risky route."; break;
                case "Exhausted": sentence = "It was draining your stamina. Give yourself time to recover before a difficult climb."; break;
                case "PoisonOverTime": sentence = "It was adding poison over time. Get clear of the source and recover somewhere safe."; break;
                case "PreventPoisonHealing": sentence = "It was blocking natural poison recovery. Don't rely on simply waiting for poison to clear while it remains."; break;
                case "ZombieBite": sentence = "It can add spores over time. Keep away from another bite and deal with the spores before you collapse."; break;
                case "DrowsyOverTime": sentence = "Watch the drowsiness meter and rest somewhere safe if it is increasing."; break;
                case "Numb": sentence = "Don't let the changed feedback convince you that you're safe. Check your condition before another risky move."; break;
                case "Chaos": sentence = "Its changes can be unpredictable. Check your condition again before committing to a climb."; break;
                // These three keys fall through to share one sentence about the direction the
                // meter is moving.
                case "ColdOverTime":
                case "AdjustStatus":
                case "AdjustStatusOverTime":
                    sentence = "Check which way your status meter is changing before committing to another climb."; break;
            }
            return "You also had " + name + " active. " + sentence;
        }
    }
    /// <summary>
    /// StatusKeys is the shared index: StatusNames, Taunts, AfflictionDialogue.Advice and the
    /// values passed to Contributors are all read by a position in it.
    /// </summary>
    public static class DeathDialogue
    {
        public static readonly string[] StatusKeys = { "Injury", "Hunger", "Cold", "Poison", "Crab", "Curse", "Drowsy", "Weight", "Hot", "Thorns", "Spores", "Web", "Arrow", "Petrify", "FlyTrap" };
        public static readonly string[] StatusNames = { "injury", "hunger", "cold", "poison", "crabs", "curse", "drowsiness", "carried weight", "heat", "thorns", "spores", "webs", "arrows", "petrification", "a flytrap" };
        private static readonly string[] Taunts = {
            "So many injuries. I kept count. Did you?",
            "An empty stomach and an empty future. How fitting.",
            "You were shivering. I thought the silence afterward suited you better.",
            "Poison. Such a patient little accomplice.",
            "Crabs. You expected something grander, didn't you?",
            "A curse. Someone wished you ill. Who could that have been?",
            "You looked tired. I arranged a longer rest.",
            "You carried so much. I only needed to add a little pressure.",
            "Too hot? I was just getting comfortable.",
            "Every thorn found its place. Almost as though someone guided them.",
            "Spores. You never noticed how much of the air was mine.",
            "Caught in a web. I do appreciate someone else's handiwork.",
            "An arrow found you. Such remarkable aim. Such remarkable luck.",
            "Stone suits you. Much easier to keep where I want you.",
            "The flytrap closed. You can blame the plant if that helps."
        };
        /// <summary>
        /// Falls back to the key itself, so "Fall" or any unlisted key is shown unchanged.
        /// </summary>
        public static string Name(string key)
        {
            int index = Array.IndexOf(StatusKeys, key);
            return index >= 0 ? StatusNames[index] : key;
        }
        public static string Curious(string cause)
        {
            // Named causes are checked before the generic line, which would otherwise print them
            // through Name as raw keys.
            if (cause == "Fall") return "Oh. Let's see what killed you... A fall. I'll call that fall damage. Good luck.";
            if (cause == "Ransom") return "Oh. Let's see what killed you... That demanding face. I'll call it RANSOM. Good luck.";
            if (cause == "Scoutmaster") return "Oh. Let's see what killed you... The Scoutmaster threw you. So that is where it started. Good luck.";
            if (cause == "Unknown") return "Oh. You're back. I couldn't tell what killed you this time. Good luck.";
            return "Oh. Let's see what killed you... " + Name(cause) + ". I'll remember that name. Good luck.";
        }
        public static string Mischievous(string cause)
        {
            // Status keys get a taunt from their shared index. Any other cause, including
            // "Unknown", gets the closing generic line.
            int index = Array.IndexOf(StatusKeys, cause);
            if (index >= 0) return Taunts[index];
            if (cause == "Fall") return "You almost caught that ledge. I almost let you.";
            if (cause == "Ransom") return "RANSOM gave you a deadline. I was counting down too.";
            if (cause == "Scoutmaster") return "The Scoutmaster threw you. Yes. Let's blame him.";
            return "Welcome back. Right on schedule. All those little accidents...";
        }
        /// <summary>
        /// The prefix starts generic and is replaced for the named causes. "Unknown" returns early
        /// and ignores the advice. Blank or whitespace advice is replaced with a comforting line,
        /// and other advice is trimmed before it is joined.
        /// </summary>
        public static string Guiding(string cause, string advice)
        {
            string prefix = "Welcome back. " + Name(cause) + " overwhelmed you.";
            if (cause == "Fall") prefix = "Hello. Welcome back. Let's see what killed you... Oh. Fall damage.";
            if (cause == "Ransom") prefix = "Welcome back. R4NSOM killed you.";
            if (cause == "Scoutmaster") prefix = "Welcome back. The Scoutmaster killed you.";
            if (cause == "Unknown") return "Hello. Welcome back. I'm glad you're here. I couldn't see exactly what happened this time. Take a breath. Your friends are still out there.";
            return prefix + " " + (string.IsNullOrWhiteSpace(advice) ? "Take a breath. You're not alone here." : advice.Trim());
        }
    }
    /// <summary>
    /// Holds the pages of one dialogue and the time the current page began. Each instance keeps its
    /// own progress, so Start resets it for new text.
    /// </summary>
    public sealed class DialoguePages
    {
        /// <summary>
        /// Sets both the reveal speed and part of the auto-advance delay in Tick.
        /// </summary>
        public const float CharactersPerSecond = 16f;
        /// <summary>
        /// Starts empty, so Finished is true and Current is "" until Start is called.
        /// </summary>
        private string[] pages = new string[0];
        private int index;
        private float started;
        public bool Finished { get { return index >= pages.Length; } }
        /// <summary>
        /// The index is clamped, so after the last page Current keeps returning that page instead
        /// of going out of range.
        /// </summary>
        public string Current { get { return pages.Length == 0 ? "" : pages[Math.Min(index, pages.Length - 1)]; } }
        public void Start(string text, float now)
        {
            // Splits after '.', '!' or '?' followed by whitespace; the lookbehind keeps the
            // punctuation on its page. "Welcome back. R4NSOM killed you." becomes two pages. Empty
            // text gives a single empty page.
            pages = System.Text.RegularExpressions.Regex.Split(text.Trim(), "(?<=[.!?])\\s+");
            index = 0;
            started = now;
        }
        public void Tick(float now, bool clicked)
        {
            // Moves to the next page on a click, even mid-reveal, or once the page's reveal time
            // plus five seconds has passed. A 32-character page advances after 2 + 5 = 7 seconds.
            // Resetting started makes the next page reveal from its first character.
            if (!Finished && (clicked || now - started >= Current.Length / CharactersPerSecond + 5f)) { ++index; started = now; }
        }
        public string Visible(float now)
        {
            string text = Current;
            // Elapsed time times 16 is truncated and clamped to the page length: 0.5 seconds shows
            // 8 characters. A time before started shows nothing instead of giving Substring a
            // negative length.
            int count = Math.Max(0, Math.Min(text.Length, (int)((now - started) * CharactersPerSecond)));
            return text.Substring(0, count);
        }
    }
}
