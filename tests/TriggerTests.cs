/*
 * Checks what requests AFK and what cancels it. The toggle key with its modifier and the Sit
 * button request AFK; they are ignored behind an open window or while the mod is disabled. Gamepad
 * sit counts only on release. Movement or attack input cancels a request, but small stick drift
 * does not.
 */
using UnityEngine;
using Xunit;

namespace AFK.Tests
{
  public class TriggerTests
  {
    /// <summary>
    /// The config binds the toggle to F8 with LeftControl held.
    /// </summary>
    private const string CtrlF8 = "[2 - Trigger]\nToggleKey = F8 + LeftControl\n";

    [Fact]
    public void ToggleKey_RequestsWaitsActivatesAndTurnsOff()
    {
      using var game = new Game(CtrlF8);
      game.Press(KeyCode.F8, KeyCode.LeftControl);
      game.Wait(30f);
      game.Press(KeyCode.F8, KeyCode.LeftControl);

      // Only the key path prints the waiting message; the Sit path in the test below goes straight
      // to active.
      Assert.Equal(new[] { "AFK: waiting - no damage dealt, no enemy aggro (30s)", "AFK: active", "AFK: off" }, game.Messages);
    }

    [Theory]
    [InlineData("no modifier")]
    [InlineData("chat")]
    [InlineData("console")]
    [InlineData("menu")]
    [InlineData("textinput")]
    [InlineData("inventory")]
    [InlineData("radial")]
    [InlineData("disabled")]
    public void ToggleKey_DoesNothing_WithoutItsModifier_BehindAWindow_OrWhileDisabled(string blocker)
    {
      // The disabled case adds a General section to the config; every other case only opens a
      // window or sets a flag.
      using var game = new Game(CtrlF8 + (blocker == "disabled" ? "[1 - General]\nEnabled = false\n" : ""));
      switch (blocker)
      {
        case "chat": Chat.instance = new Chat { m_focus = true }; break;
        case "console": global::Console.s_visible = true; break;
        case "menu": Menu.s_visible = true; break;
        case "textinput": TextInput.s_visible = true; break;
        case "inventory": InventoryGui.s_visible = true; break;
        case "radial": Hud.s_inRadial = true; break;
      }

      if (blocker == "no modifier")
        game.Press(KeyCode.F8);
      else
        game.Press(KeyCode.F8, KeyCode.LeftControl);
      game.Wait(30f);

      Assert.Empty(game.Messages);
      Assert.Null(game.Indicator);
    }

    [Fact]
    public void Sit_RequestsWithoutWaitingMessage_ActivatesAndTurnsOff()
    {
      using var game = new Game();
      game.Button("Sit");
      game.Wait(30f);
      game.Button("Sit");

      Assert.Equal(new[] { "AFK: active", "AFK: off" }, game.Messages);
    }

    [Theory]
    [InlineData("JoySit release", true)]
    [InlineData("JoySit press", false)]
    [InlineData("JoySit in build mode", false)]
    [InlineData("JoySit with JoyAltKeys", false)]
    [InlineData("Sit with SitTriggers off", false)]
    public void Sit_Gamepad_CountsOnReleaseOutsideBuildModeAndAltKeys(string input, bool requests)
    {
      using var game = new Game(input.EndsWith("off") ? "[2 - Trigger]\nSitTriggers = false\n" : "");
      game.Player.m_placeMode = input.EndsWith("build mode");
      // The callback sets input for one frame only, so a press and a release can be tested apart.
      game.Frame(input: () =>
      {
        if (input.StartsWith("Sit "))
          ZInput.s_buttonsDown.Add("Sit");
        else if (input == "JoySit press")
          ZInput.s_buttonsDown.Add("JoySit");
        else
          ZInput.s_buttonsUp.Add("JoySit");
        // JoyAltKeys held in the same frame as the JoySit release must block the request.
        if (input.EndsWith("JoyAltKeys"))
          ZInput.s_buttonsHeld.Add("JoyAltKeys");
      });
      game.Wait(30f);

      Assert.Equal(requests, AfkState.Active);
    }

    [Theory]
    [InlineData("Forward", 0f, true)]
    [InlineData("Attack", 0f, true)]
    [InlineData(null, 0.4f, true)]
    [InlineData(null, 0.25f, false)]
    public void ActionInput_CancelsTheRequest_ButSmallStickDriftDoesNot(string? button, float stick, bool cancels)
    {
      using var game = new Game();
      game.Button("Sit");
      // The input comes 5 s into the 30 s wait, while the request is still pending.
      game.Wait(5f);
      game.Frame(input: () =>
      {
        if (button != null)
          ZInput.s_buttonsHeld.Add(button);
        ZInput.s_leftStick = new Vector2(stick, 0f);
      });
      game.Wait(30f);

      Assert.Equal(cancels ? new[] { "AFK: cancelled (action input)" } : new[] { "AFK: active" }, game.Messages);
    }
  }
}
