/*
 * Checks loading: every setting is written to the config file with its default, and a peer whose
 * ZDO has the ghost flag can be neither seen nor heard by creatures. Destroying the plug-in's
 * object must then make that peer visible and audible again.
 */
using System.IO;
using Xunit;

namespace AFK.Tests
{
  public class LoadTests
  {
    [Fact]
    public void Load_WritesTheConfigAndPatchesCreatures_UnloadRemovesThePatches()
    {
      using var game = new Game();
      // This peer stands for another player whose synced flag already marks them as AFK.
      var peer = Game.NewPlayer(ghost: true);

      var config = File.ReadAllText(game.ConfigFile);
      foreach (var line in new[]
               {
                 "[1 - General]", "Enabled = true", "Notify = true",
                 "[2 - Trigger]", "ToggleKey = None", "SitTriggers = true",
                 "[3 - Conditions]", "SecondsSinceDamageDealt = 30", "SecondsSinceAggro = 30",
                 "# Acceptable value range: From 5 to 60",
                 "[4 - Effects]", "InvisibleToEnemies = true", "IgnoreEnemyDamage = true",
                 "[5 - Display]", "IndicatorEnabled = true", "IndicatorShowWaiting = true", "IndicatorText = AFK",
                 "IndicatorFontSize = 40", "IndicatorColor = #FFFFFFFF", "IndicatorAnchor = TopCenter",
                 "IndicatorPositionX = 50", "IndicatorPositionY = 15", "IndicatorPositionUnit = Percent",
               })
        Assert.Contains(line + "\n", config.Replace("\r", ""));
      Assert.Contains("[Info:AFK] AFK 0.1.0 loaded", game.Output);
      Assert.False(Game.Seen(peer));
      Assert.False(Game.Heard(peer));

      // Game.Seen and Game.Heard are asked again after the destroy, so the creature checks must
      // have gone back to normal without any further frame.
      UnityEngine.Object.Destroy(game.PluginObject);

      Assert.True(Game.Seen(peer));
      Assert.True(Game.Heard(peer));
      UnityEngine.Object.Destroy(peer.gameObject);
    }
  }
}
