/*
 * Checks the AFK state machine: how long activation waits, what keeps or ends the active state,
 * how leaving the world resets the timers, and how the ghost flag on the player's ZDO makes
 * creatures unable to see or hear the player.
 */
using UnityEngine;
using Xunit;

namespace AFK.Tests
{
  public class StateTests
  {
    [Theory]
    [InlineData("SecondsSinceDamageDealt = 10\nSecondsSinceAggro = 20", 20f)]
    [InlineData("SecondsSinceDamageDealt = 100\nSecondsSinceAggro = 1", 60f)]
    [InlineData("SecondsSinceDamageDealt = 1\nSecondsSinceAggro = 1", 5f)]
    public void Activation_WaitsForBothTimers_ClampedFrom5To60(string timers, float seconds)
    {
      using var game = new Game("[3 - Conditions]\n" + timers);
      game.Button("Sit");
      // Waiting 0.1 s less than the expected time must not yet activate AFK.
      game.Wait(seconds - 0.1f);
      Assert.False(AfkState.Active);
      game.Wait(0.1f);
      Assert.True(AfkState.Active);
    }

    [Fact]
    public void Active_StaysThroughNewCombat_DeathReleases_DisablingPauses()
    {
      using var game = new Game();
      game.Button("Sit");
      game.Wait(30f);
      game.Creature.Damage(new HitData { m_damage = 5f, m_attacker = game.Player });
      game.Player.OnTargeted(true, true);
      game.Wait(1f);
      Assert.True(AfkState.Active);

      // Health at zero for one frame ends the active state, and the 60 s that follow prove nothing
      // requests AFK again after healing.
      game.Player.m_health = 0f;
      game.Wait(1f);
      game.Player.m_health = 100f;
      game.Wait(60f);
      Assert.False(AfkState.Active);

      game.Button("Sit");
      game.Wait(30f);
      AfkConfig.Enabled.Value = false;
      game.Wait(1f);
      Assert.Equal(new[] { "AFK: active", "AFK: off", "AFK: active", "AFK: paused (mod disabled)" }, game.Messages);
    }

    [Fact]
    public void LeavingTheWorld_ResetsTheTimers()
    {
      using var game = new Game("[2 - Trigger]\nToggleKey = F8");
      game.Wait(25f);
      // With no local player for a frame, the 25 s already spent count for nothing, so the F8
      // request below still shows the full 30 s.
      Player.m_localPlayer = null!;
      game.Wait(1f);
      Player.m_localPlayer = game.Player;
      game.Press(KeyCode.F8);

      Assert.Equal("AFK: waiting - no damage dealt, no enemy aggro (30s)", game.Messages[^1]);
    }

    [Fact]
    public void NotifyOff_SilencesTheMessages_NotTheStatus()
    {
      using var game = new Game("[1 - General]\nNotify = false");
      game.Button("Sit");
      game.Wait(30f);

      Assert.Empty(game.Messages);
      Assert.True(game.Ghost);
      Assert.Equal("AFK", game.Indicator?.text);
    }

    [Fact]
    public void Invisible_WhileActive_ToCreatures_ThroughTheSyncedFlag()
    {
      using var game = new Game();
      var peer = Game.NewPlayer(ghost: true);
      game.Button("Sit");
      game.Wait(30f);
      Assert.True(game.Ghost);
      Assert.False(Game.Seen(game.Player) || Game.Heard(game.Player));
      Assert.False(Game.Seen(peer) || Game.Heard(peer));

      game.Button("Sit");
      Assert.False(game.Ghost);
      Assert.True(Game.Seen(game.Player) && Game.Heard(game.Player));
      Object.Destroy(peer.gameObject);
    }

    [Fact]
    public void InvisibleToEnemiesOff_NoFlagAndSeen()
    {
      using var game = new Game("[4 - Effects]\nInvisibleToEnemies = false");
      var peer = Game.NewPlayer(ghost: true);
      game.Button("Sit");
      game.Wait(30f);

      Assert.True(AfkState.Active);
      Assert.False(game.Ghost);
      Assert.True(Game.Seen(game.Player) && Game.Seen(peer) && Game.Heard(peer));
      Object.Destroy(peer.gameObject);
    }

    [Fact]
    public void ZdoOwnedByAnotherPeer_IsNotWritten_AndWarnsOnce()
    {
      using var game = new Game();
      // The ZDO belongs to peer 42 here, so it must stay unwritten.
      game.Player.GetZDO().m_owner = 42L;
      game.Button("Sit");
      game.Wait(30f);
      // An extra frame makes sure the warning is not written again.
      game.Wait(1f);

      Assert.False(game.Ghost);
      // A split count of 2 means the warning text appears exactly once.
      Assert.Equal(2, game.Output.Split("[Warning:AFK] Your player ZDO is owned by peer 42").Length);
    }
  }
}
