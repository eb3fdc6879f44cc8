/*
 * Checks the combat hooks: which events restart the countdown to activation, and which attackers'
 * hits are blocked once AFK is active.
 */
using UnityEngine;
using Xunit;

namespace AFK.Tests
{
  public class PatchTests
  {
    [Theory]
    [InlineData("hit", true)]
    [InlineData("aggro", true)]
    [InlineData("attacked", true)]
    [InlineData("notice", false)]
    public void CombatEvents_MakeActivationWaitTheFullTimeAgain(string combatEvent, bool restarts)
    {
      using var game = new Game("[2 - Trigger]\nToggleKey = F8\n[3 - Conditions]\nSecondsSinceDamageDealt = 10\nSecondsSinceAggro = 10");
      game.Press(KeyCode.F8);
      game.Wait(8f);

      switch (combatEvent)
      {
        case "hit": game.Creature.Damage(new HitData { m_damage = 5f, m_attacker = game.Player }); break;
        case "aggro": game.Player.OnTargeted(true, true); break;
        case "attacked": game.Player.Damage(new HitData { m_damage = 5f, m_attacker = game.Creature }); break;
        case "notice": game.Player.OnTargeted(true, false); break;
      }

      game.Wait(3f);
      // With both timers at 10 s, a restart at 8 s moves activation to 18 s, so at 11 s only the
      // waiting message exists. Without a restart, AFK became active at 10 s, which makes two
      // messages.
      Assert.Equal(!restarts, game.Messages.Length == 2);
      // The final 7 s reach 18 s, so even a restarted countdown ends in "AFK: active".
      game.Wait(7f);
      Assert.Equal("AFK: active", game.Messages[^1]);
    }

    [Theory]
    [InlineData("creature", true, 100f)]
    [InlineData("player", true, 90f)]
    [InlineData("none", true, 90f)]
    [InlineData("creature", false, 90f)]
    public void WhileActive_OnlyCreatureHitsAreBlocked_AndOnlyWithIgnoreEnemyDamage(string attacker, bool ignoreEnemyDamage, float health)
    {
      using var game = new Game("[4 - Effects]\nIgnoreEnemyDamage = " + ignoreEnemyDamage);
      var otherPlayer = Game.NewPlayer();
      game.Button("Sit");
      game.Wait(30f);
      Assert.True(AfkState.Active);

      // The "none" row sends a hit with a null attacker.
      var hitter = attacker switch { "creature" => game.Creature, "player" => otherPlayer, _ => null };
      game.Player.Damage(new HitData { m_damage = 10f, m_attacker = hitter! });

      // An untouched player keeps 100 health, and an applied 10-point hit leaves 90.
      Assert.Equal(health, game.Player.m_health);
      Object.Destroy(otherPlayer.gameObject);
    }
  }
}
