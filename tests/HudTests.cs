/*
 * Checks the on-screen AFK label through the Game fixture: a config text is loaded, Sit is
 * pressed, simulated seconds pass, and then the label's text, size, colour, font and layout are
 * read. While the player waits, the label shows a countdown. While AFK is active, it shows the
 * configured text. After release, game.Indicator is null.
 */
using TMPro;
using UnityEngine;
using Xunit;

namespace AFK.Tests
{
  public class HudTests
  {
    [Fact]
    public void Indicator_ShowsTheCountdownWhileWaiting_TheTextWhileActive_AndHidesWhenReleased()
    {
      using var game = new Game();
      game.Button("Sit");
      game.Wait(12.2f);
      // With both default timers at 30 s, 30 − 12.2 leaves 17.8 s, which the label shows rounded
      // up as 18s.
      Assert.Equal("AFK: waiting - no damage dealt, no enemy aggro (18s)", game.Indicator?.text);

      game.Wait(20f);
      var label = game.Indicator!;
      Assert.Equal("AFK", label.text);
      Assert.Equal(40f, label.fontSize);
      Assert.Equal(Color.white, label.color);
      Assert.Equal(new Vector2(0.5f, 0.85f), label.rectTransform.anchorMin);
      Assert.Equal(new Vector2(0.5f, 1f), label.rectTransform.pivot);

      // No Wait follows this second Sit: the label must already be gone when the frame that
      // releases AFK ends.
      game.Button("Sit");
      Assert.Null(game.Indicator);
    }

    [Fact]
    public void Indicator_PlacedInPixelsFromTheTop_ByItsAnchor()
    {
      using var game = new Game("[5 - Display]\nIndicatorPositionUnit = Pixels\nIndicatorPositionX = 480\nIndicatorPositionY = 270\nIndicatorAnchor = BottomRight");
      game.Button("Sit");
      game.Wait(30f);

      var rect = game.Indicator!.rectTransform;
      // The stub screen is 1920×1080, so 480 px is 0.25 of the width and 270 px is 0.25 of the
      // height measured from the top, which gives anchor y = 1 − 0.25 = 0.75. BottomRight puts the
      // pivot at (1, 0).
      Assert.Equal(new Vector2(0.25f, 0.75f), rect.anchorMin);
      Assert.Equal(new Vector2(1f, 0f), rect.pivot);
    }

    [Theory]
    [InlineData("IndicatorText = ", false, 40f, "#FFFFFFFF")]
    [InlineData("IndicatorEnabled = false", false, 40f, "#FFFFFFFF")]
    [InlineData("IndicatorFontSize = 500\nIndicatorColor = #FF000080", true, 200f, "#FF000080")]
    [InlineData("IndicatorFontSize = 2\nIndicatorColor = red", true, 8f, "#FFFFFFFF")]
    public void Indicator_HiddenWithoutText_SizeClamped_BadColourWhite(string display, bool shown, float fontSize, string color)
    {
      using var game = new Game("[5 - Display]\n" + display);
      game.Button("Sit");
      game.Wait(30f);

      Assert.Equal(shown, game.Indicator != null);
      if (shown)
      {
        // The expected colour goes through the same parser, so the assertion compares exactly
        // equal floats.
        ColorUtility.TryParseHtmlString(color, out var expected);
        Assert.Equal(fontSize, game.Indicator!.fontSize);
        Assert.Equal(expected, game.Indicator.color);
      }
    }

    [Fact]
    public void FontChoices_AreTheLoadedFontsWithTheirStyles_AndAChoiceSetsFamilyAndStyle()
    {
      // Here a font asset named "Norse Bold" exists beside Norse, so the last step of this test
      // can pick that asset itself rather than Norse in a bold style.
      using var game = new Game("", "Norse", "Norse Bold");
      game.Button("Sit");
      game.Wait(30f);

      Assert.Contains("IndicatorFont choices: , LiberationSans SDF, LiberationSans SDF Bold, LiberationSans SDF Italic, " +
        "LiberationSans SDF Bold Italic, Norse, Norse Bold, Norse Italic, Norse Bold Italic, Valheim-AveriaSansLibre Bold\n",
        game.Output.Replace("\r", ""));
      // The default font is not loaded in this game: the game's own font in bold.
      Assert.Contains("[Warning:AFK] Font \"Valheim-AveriaSansLibre Bold\" is not loaded by the game", game.Output);
      Assert.Equal(("Norse", FontStyles.Bold), (game.Indicator!.font.name, game.Indicator.fontStyle));

      // Setting Value saves the config, and the next frame must apply the new family and style to
      // the existing label.
      AfkConfig.IndicatorFont.Value = "Norse Bold Italic";
      game.Wait(1f);
      Assert.Equal(("Norse", FontStyles.Bold | FontStyles.Italic), (game.Indicator!.font.name, game.Indicator.fontStyle));

      AfkConfig.IndicatorFont.Value = "Norse Bold";
      game.Wait(1f);
      Assert.Equal(("Norse Bold", FontStyles.Normal), (game.Indicator!.font.name, game.Indicator.fontStyle));
    }
  }
}
