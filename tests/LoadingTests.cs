/*
 * Starts the plugin with a thirty-second RANSOM gap and checks the load: the log must report the
 * startup message, the loaded face and music, and every Harmony hook under the plugin's owner id,
 * and the written settings file must hold seven key = value lines.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace EntitiesPlus.Tests
{
    public class LoadingTests
    {
        [Fact]
        public void LoadingReadsSettingsLoadsAssetsAndHooksTheGame()
        {
            using var host = Setup.Start("[RANSOM]", "MinimumGapSeconds = 30", "MaximumGapSeconds = 30");
            host.Wait(12);
            var log = Setup.Log.ToString();
            Assert.Contains("ENTITIES PLUS 0.1.6 loaded. Press G during gameplay to summon RANSOM.", log);
            Assert.Contains("Face and all four music tracks loaded.", log);
            foreach (var hooked in new[] { "Character.RPCA_PassOut", "CharacterInput.Sample", "CharacterItems.OnPickupAccepted", "CharacterMovement.CheckFallDamage", "Player.SyncInventoryRPC", "Scoutmaster.IThrow" })
                Assert.Contains("Hook owners " + hooked + ": local.entitiesplus", log);
            Assert.Equal(7, File.ReadAllLines(Setup.ConfigPath).Count(line => line.Contains(" = ")));
            // The edited gap of 30 s, not the default of at least 240 s, starts an encounter by itself.
            host.Wait(17);
            Assert.DoesNotContain("Title: HALT.", host.Report());
            // Nothing shows at 29 s after start, but by 31 s the HALT overlay is up.
            host.Wait(2);
            Assert.Contains("Title: HALT.", host.Report());
        }
    }
}
