/*
 * Checks that the plugin advertises itself through a Photon custom property on the local player,
 * that a logo is reported over another player only while that player's property is set, and that
 * disabling the plugin removes the local property.
 */
using System.Linq;
using EntitiesPlus.Example;
using ExitGames.Client.Photon;
using Photon.Pun;
using Xunit;

namespace EntitiesPlus.Tests
{
    public class BadgeTests
    {
        [Fact]
        public void ALogoStandsOverModdedPlayersOnlyWhileTheyAdvertiseThePlugin()
        {
            using var host = Setup.Start();
            var key = Host.BadgeKey;
            host.Wait(1);
            Assert.Equal(true, PhotonNetwork.LocalPlayer.CustomProperties[key]);
            Assert.Equal(new[] { "logo over Modded scout at (2.74, 2.15, 4.00), 0.22 wide" }, host.Report().Where(line => line.StartsWith("logo")));
            // Putting null under the key deletes that Photon property, so the Modded scout stops
            // advertising the plugin and its logo must go.
            host.Modded.photonView.Owner.SetCustomProperties(new Hashtable { { key, null } });
            host.Wait(1);
            Assert.DoesNotContain(host.Report(), line => line.StartsWith("logo"));
            host.Plugin.enabled = false;
            host.Wait(1);
            Assert.False(PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(key));
        }
    }
}
