/*
 * Provides an away-from-keyboard status for the local player. The toggle key or the sit input
 * requests it, and it becomes active only after the player has gone the configured number of
 * seconds without landing a hit and without being targeted by an alerted hostile or hit by a
 * character. The plugin's Update runs AfkState.Tick and then AfkHud.Sync every frame, so the HUD
 * always shows the state computed in that same frame. Harmony prefixes restart the two quiet
 * timers from the damage and targeting hooks, hide a ghost player from creature sight and hearing,
 * and drop creature hits while the status is active. Invisibility reaches other machines as a bool
 * on the player's ZDO, which only the ZDO owner writes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace AFK
{
  /// <summary>
  /// Plugin entry point. Awake stores the instance in s_instance so the static logging helpers can
  /// reach the plugin's Logger.
  /// </summary>
  [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
  internal class AFK : BaseUnityPlugin
  {
    /// <summary>
    /// Also used as the Harmony id, so UnpatchSelf in OnDestroy removes exactly the patches applied
    /// under this id.
    /// </summary>
    public const string PluginGUID = "solrorio.AFK";
    public const string PluginName = "AFK";
    public const string PluginVersion = "0.1.0";

    /// <summary>
    /// Set in Awake and cleared in OnDestroy; the ?. in OnDestroy covers a plugin destroyed before
    /// Awake assigned it.
    /// </summary>
    internal static Harmony PatchHarmony = null!;
    private static AFK s_instance = null!;

    /// <summary>
    /// The ?. makes every log helper a no-op before Awake and after OnDestroy, when s_instance is
    /// null.
    /// </summary>
    internal static void LogDebug(string message) => s_instance?.Logger.LogDebug(message);
    internal static void LogInfo(string message) => s_instance?.Logger.LogInfo(message);
    internal static void LogWarning(string message) => s_instance?.Logger.LogWarning(message);
    internal static void LogError(string message) => s_instance?.Logger.LogError(message);

    /// <summary>
    /// Config entries are bound before patching because the patches and the log line below read
    /// their Value, and an unbound entry is still null.
    /// </summary>
    private void Awake()
    {
      s_instance = this;

      AfkConfig.Bind(Config);

      PatchHarmony = new Harmony(PluginGUID);
      // This applies every patch in this assembly: the BaseAI sight and hearing prefixes and the damage and aggro
      // hooks that feed the quiet timers.
      PatchHarmony.PatchAll(Assembly.GetExecutingAssembly());

      Logger.LogInfo(
        $"{PluginName} {PluginVersion} loaded - toggle: {AfkConfig.ToggleKey.Value}, " +
        $"sit trigger: {AfkConfig.SitTriggers.Value}, " +
        $"invisible: {AfkConfig.InvisibleToEnemies.Value}, " +
        $"no damage: {AfkConfig.IgnoreEnemyDamage.Value}");
    }

    /// <summary>
    /// Shutdown runs first so it can clear the ghost flag while the local player's ZDO is still
    /// reachable. Reset then destroys the overlay, whose root is marked DontDestroyOnLoad and would
    /// otherwise outlive the plugin.
    /// </summary>
    private void OnDestroy()
    {
      AfkState.Shutdown();
      AfkHud.Reset();

      PatchHarmony?.UnpatchSelf();
      PatchHarmony = null!;
      s_instance = null!;
    }

    /// <summary>
    /// State is ticked before the HUD syncs, so the indicator reflects this frame's Active and
    /// Requested values.
    /// </summary>
    private void Update()
    {
      AfkState.Tick();
      AfkHud.Sync();
    }
  }

  // ---- Configuration ---------------------------------------------------------------------------------------------

  internal static class AfkConfig
  {
    // Screen anchor points: the corner/centre of the message that lands exactly on the position.
    internal const string AnchorTopLeft = "TopLeft";
    internal const string AnchorTopCenter = "TopCenter";
    internal const string AnchorTopRight = "TopRight";
    internal const string AnchorLeft = "Left";
    internal const string AnchorCenter = "Center";
    internal const string AnchorRight = "Right";
    internal const string AnchorBottomLeft = "BottomLeft";
    internal const string AnchorBottomCenter = "BottomCenter";
    internal const string AnchorBottomRight = "BottomRight";

    /// <summary>
    /// Values of IndicatorPositionUnit. Show compares the setting against UnitPixels ignoring case
    /// and treats any other value as Percent.
    /// </summary>
    internal const string UnitPercent = "Percent";
    internal const string UnitPixels = "Pixels";

    /// <summary>
    /// Upper bound of both position ranges. In Percent mode any value above 100 gives an anchor
    /// fraction above 1, which places the message off screen.
    /// </summary>
    internal const int MaxScreenCoordinate = 10000; // percent, or pixels for 4K-and-beyond setups

    /// <summary>
    /// Used as the IndicatorFont default and always appended to its choice list, so this name is
    /// selectable even if no loaded font carries it.
    /// </summary>
    internal const string DefaultIndicatorFont = "Valheim-AveriaSansLibre Bold";

    /// <summary>
    /// Kept so BindIndicatorFont can add an entry to the same file later, once the game has loaded
    /// its fonts.
    /// </summary>
    private static ConfigFile s_config = null!;

    /// <summary>
    /// Each entry stays null until Bind runs, and readers use .Value without a null check, so Bind
    /// must run before any Tick, Sync or patch.
    /// </summary>
    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<bool> Notify = null!;

    internal static ConfigEntry<KeyboardShortcut> ToggleKey = null!;
    internal static ConfigEntry<bool> SitTriggers = null!;

    internal static ConfigEntry<float> SecondsSinceDamageDealt = null!;
    internal static ConfigEntry<float> SecondsSinceAggro = null!;

    internal static ConfigEntry<bool> InvisibleToEnemies = null!;
    internal static ConfigEntry<bool> IgnoreEnemyDamage = null!;

    internal static ConfigEntry<bool> IndicatorEnabled = null!;
    internal static ConfigEntry<bool> IndicatorShowWaiting = null!;
    internal static ConfigEntry<string> IndicatorText = null!;
    internal static ConfigEntry<int> IndicatorFontSize = null!;
    /// <summary>
    /// Unlike the other entries, this one is bound late by BindIndicatorFont and can still be null,
    /// which is why ApplyFontChoice reads it through ?..
    /// </summary>
    internal static ConfigEntry<string> IndicatorFont = null!;
    internal static ConfigEntry<string> IndicatorColor = null!;
    internal static ConfigEntry<string> IndicatorAnchor = null!;
    internal static ConfigEntry<int> IndicatorPositionX = null!;
    internal static ConfigEntry<int> IndicatorPositionY = null!;
    internal static ConfigEntry<string> IndicatorPositionUnit = null!;

    /// <summary>
    /// Binds every entry except IndicatorFont. Numeric and list entries carry acceptable-value
    /// constraints that BepInEx applies to them.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
      s_config = config;

      Enabled = config.Bind("1 - General", "Enabled", true,
        "Master switch. While false the AFK status can never be requested or granted.");
      Notify = config.Bind("1 - General", "Notify", true,
        "Show a status message (top left) whenever the AFK status changes: \"AFK: active\", " +
        "\"AFK: waiting - ...\", \"AFK: paused (mod disabled)\", \"AFK: off\".");

      // PressedShortcut returns false for KeyCode.None, so with this default only the sit trigger
      // can request the status.
      ToggleKey = config.Bind("2 - Trigger", "ToggleKey", new KeyboardShortcut(KeyCode.None),
        "Key that toggles the AFK request (modifiers such as Ctrl/Shift are supported). Polled through ZInput like " +
        "the game polls its own bindings, and ignored while typing in chat, the console, a menu or the inventory. " +
        "Defaults to Not set: sitting down (the Sit trigger) is then the only way to request the status.");
      SitTriggers = config.Bind("2 - Trigger", "SitTriggers", true,
        "Pressing the Sit key (X by default, gamepad supported) also toggles the AFK request. The first press " +
        "sits down and requests AFK, the second one stands up and releases it. Movement or action input still " +
        "releases the status as usual, and so does the keybind.");

      // Both timers restart at 0 when the local player appears, so with the 5-second minimum the
      // status can activate no sooner than 5 seconds after spawning.
      SecondsSinceDamageDealt = config.Bind("3 - Conditions", "SecondsSinceDamageDealt", 30f,
        new ConfigDescription(
          "You only obtain the AFK status once you have NOT damaged any character for this many seconds " +
          "(melee, arrows, bombs... - every hit you land counts). The timers start when you join a world. " +
          "Allowed range: 5 to 60 seconds.",
          new AcceptableValueRange<float>(5f, 60f)));
      SecondsSinceAggro = config.Bind("3 - Conditions", "SecondsSinceAggro", 30f,
        new ConfigDescription(
          "You only obtain the AFK status once no enemy has had aggro on you for this many seconds. Aggro uses the " +
          "game's own combat signal (the same one that starts combat music): an ALERTED hostile holding you as its " +
          "target, re-sent about every 0.5 s while it lasts, and being hit by a character. Creatures that merely " +
          "notice or flee from you (deer, boar...) never count. Allowed range: 5 to 60 seconds.",
          new AcceptableValueRange<float>(5f, 60f)));

      InvisibleToEnemies = config.Bind("4 - Effects", "InvisibleToEnemies", true,
        "While the AFK status is active, creatures cannot see, hear or target you: the same checks the vanilla ghost " +
        "command passes, but synchronized through the afk_ghost flag on your player ZDO so they also apply to AI " +
        "owned by the dedicated server or another client. This machine's setting is a local switch on top of that " +
        "flag: install the DLL on the server and on every client that can own creature AI near you, and keep this " +
        "value identical there (the server effectively has the final say for its own creatures).");
      IgnoreEnemyDamage = config.Bind("4 - Effects", "IgnoreEnemyDamage", true,
        "While the AFK status is active, hits whose attacker is a creature (greydwarf, troll, boss...) deal no " +
        "damage at all, so you cannot be killed while AFK. Damage from other players and from the environment " +
        "(falling, fire) is NOT affected.");

      IndicatorEnabled = config.Bind("5 - Display", "IndicatorEnabled", true,
        "Show a persistent message in the top center of the screen for as long as the AFK status is active. It " +
        "disappears the moment the status is released (this is independent from the one-shot Notify messages).");
      IndicatorShowWaiting = config.Bind("5 - Display", "IndicatorShowWaiting", true,
        "While the request is waiting for the quiet timers, also show the pending condition message with a live " +
        "countdown, in the same spot as IndicatorText and with its font size and color: " +
        "\"AFK: waiting - no damage dealt, no enemy aggro (12s)\" - the seconds tick down and the line is replaced " +
        "by IndicatorText as soon as the status activates.");
      IndicatorText = config.Bind("5 - Display", "IndicatorText", "AFK",
        "The text of that persistent message. Leave empty to disable it.");
      // The 8-200 clamp is not a config constraint: AfkHud.Show applies it each time it reads this
      // value.
      IndicatorFontSize = config.Bind("5 - Display", "IndicatorFontSize", 40,
        "Font size of the persistent message (clamped to 8-200).");
      IndicatorColor = config.Bind("5 - Display", "IndicatorColor", "#FFFFFFFF",
        "Color of the persistent message as HTML hex: #RRGGBB or #RRGGBBAA (the last two digits set the opacity). " +
        "Invalid values fall back to white.");
      IndicatorAnchor = config.Bind("5 - Display", "IndicatorAnchor", AnchorTopCenter,
        new ConfigDescription(
          "Point of the message placed at the position: TopLeft puts its top left corner there, Center its centre, " +
          "and so on. Changing it barely moves the message (by its own size at most): use IndicatorPositionX and " +
          "IndicatorPositionY to move it on screen.",
          new AcceptableValueList<string>(AnchorTopLeft, AnchorTopCenter, AnchorTopRight,
            AnchorLeft, AnchorCenter, AnchorRight,
            AnchorBottomLeft, AnchorBottomCenter, AnchorBottomRight)));
      IndicatorPositionX = config.Bind("5 - Display", "IndicatorPositionX", 50,
        new ConfigDescription(
          "Horizontal position of the anchor: percent of the screen width (0 = left edge, 100 = right edge), or " +
          "pixels from the left edge when the unit is Pixels.",
          new AcceptableValueRange<int>(0, MaxScreenCoordinate)));
      IndicatorPositionY = config.Bind("5 - Display", "IndicatorPositionY", 15,
        new ConfigDescription(
          "Vertical position of the anchor: percent of the screen height (0 = top edge, 100 = bottom edge), or " +
          "pixels from the top edge when the unit is Pixels.",
          new AcceptableValueRange<int>(0, MaxScreenCoordinate)));
      IndicatorPositionUnit = config.Bind("5 - Display", "IndicatorPositionUnit", UnitPercent,
        new ConfigDescription(
          "Whether IndicatorPositionX and IndicatorPositionY are percents of the screen or pixels.",
          new AcceptableValueList<string>(UnitPercent, UnitPixels)));
    }

    // The available Font choices depend on what the game has loaded: bound once, from the live TMP fonts.
    internal static void BindIndicatorFont(string[] fontNames)
    {
      // Returns when the entry already exists, when Bind has not run yet, or when there are no
      // names, so the entry is created at most once; OfferFontChoicesOnce calls again on a later
      // frame when it found no fonts.
      if (IndicatorFont is not null || s_config is null || fontNames.Length == 0)
        return;

      // Duplicates are detected ignoring case. For the input "Foo", "Foo Bold", the first name
      // already adds "Foo Bold" and "Foo Bold Italic", so the second name contributes nothing new.
      var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      var choices = new List<string>();

      // Every name gets its regular, Bold, Italic and Bold Italic variants; "Font Name Style" resolves the game's
      // font asset with that style applied at message time (see AfkHud.ParseStyle).
      Add("");
      foreach (var name in fontNames)
      {
        // A suffix the name already ends with is not added again. For example, "X Bold" yields
        // only "X Bold" and "X Bold Italic", while "X Italic" yields "X Italic" and "X Italic
        // Bold".
        var isBold = name.EndsWith("Bold", StringComparison.OrdinalIgnoreCase);
        var isItalic = name.EndsWith("Italic", StringComparison.OrdinalIgnoreCase);

        Add(name);
        if (!isBold) Add(name + " Bold");
        if (!isItalic) Add(name + " Italic");
        if (!isBold && !isItalic) Add(name + " Bold Italic");
      }

      Add(DefaultIndicatorFont);

      // The acceptable list is built from the fonts that were loaded when this call ran, with
      // DefaultIndicatorFont as the default value.
      IndicatorFont = s_config.Bind("5 - Display", "IndicatorFont", DefaultIndicatorFont,
        new ConfigDescription(
          "Font of the persistent message. Leave empty to use the game's own UI font, in bold. Otherwise pick one of " +
          "the fonts the game has loaded - each font is offered as regular, Bold, Italic and Bold Italic. The choices " +
          "are refreshed in this file each time the game enters a world.",
          new AcceptableValueList<string>(choices.ToArray())));

      AFK.LogInfo("IndicatorFont choices: " + string.Join(", ", choices));

      // HashSet.Add returns false for a repeat, so each choice appears once, in insertion order.
      void Add(string value)
      {
        if (seen.Add(value))
          choices.Add(value);
      }
    }
  }

  // ---- HUD message -----------------------------------------------------------------------------------------------

  internal static class AfkHud
  {
    /// <summary>
    /// Unity draws overlay canvases with a higher sorting order on top, so this low value places
    /// the message beneath other overlay canvases.
    /// </summary>
    private const int SortingOrder = -1000;

    private static GameObject s_root = null!;
    private static TextMeshProUGUI s_label = null!;
    /// <summary>
    /// These are the last values pushed to the label. A null text, size -1 and the all -1 colour
    /// can never equal a real text, a clamped size or a parsed colour, so the first Show writes
    /// every property.
    /// </summary>
    private static string s_shownText = null!;
    private static int s_shownFontSize = -1;
    private static Color s_shownColor = new Color(-1f, -1f, -1f, -1f);
    /// <summary>
    /// Preferred width for the current text and font size; recomputed only when either of them
    /// changes.
    /// </summary>
    private static float s_boxWidth;

    private static bool s_fontWarningLogged;
    /// <summary>
    /// Set only after a non-empty font list has been handed over; until then the scan repeats on
    /// every Sync.
    /// </summary>
    private static bool s_fontChoicesDone;
    /// <summary>
    /// Starts as null, which differs from the trimmed empty string, so the first ApplyFontChoice
    /// resolves a font even when the choice is empty.
    /// </summary>
    private static string s_fontChoice = null!;
    private static TMP_FontAsset s_font = null!;
    private static FontStyles s_fontStyle;

    /// <summary>
    /// While active it shows IndicatorText, and while requested but not yet active it shows the
    /// countdown, but only if the mod is enabled. Otherwise it shows nothing, so an empty
    /// IndicatorText hides the label even while the status is active.
    /// </summary>
    internal static void Sync()
    {
      OfferFontChoicesOnce();

      string? text = null;
      if (AfkConfig.IndicatorEnabled.Value)
      {
        if (AfkState.Active)
        {
          text = AfkConfig.IndicatorText.Value;
        }
        else if (AfkConfig.IndicatorShowWaiting.Value && AfkState.Requested && AfkConfig.Enabled.Value)
        {
          text = AfkState.WaitingMessage();
        }
      }

      Show(string.IsNullOrEmpty(text) ? null : text);
    }

    internal static void Reset()
    {
      if (s_root != null)
        UnityEngine.Object.Destroy(s_root);

      s_root = null!;
      s_label = null!;
      s_shownText = null!;
      s_shownFontSize = -1;
      s_boxWidth = 0f;
      s_shownColor = new Color(-1f, -1f, -1f, -1f);
      s_fontWarningLogged = false;
      s_fontChoicesDone = false;
      s_fontChoice = null!;
      s_font = null!;
      s_fontStyle = FontStyles.Normal;
    }

    /// <summary>
    /// Creates the label lazily and assigns text, size and colour only when they differ from the
    /// last shown values, so an unchanged frame only recomputes the placement.
    /// </summary>
    private static void Show(string? text)
    {
      // Hiding only deactivates the root; the label is kept and reused when text returns.
      if (text is null)
      {
        if (s_root != null && s_root.activeSelf)
          s_root.SetActive(false);
        return;
      }

      // The font must be resolved before Create, because Create refuses to build the label while
      // s_font is null.
      ApplyFontChoice();

      // When no font is available, Create returns false and nothing is shown this frame; the
      // attempt repeats on the next frame that has text.
      if (s_label == null && !Create())
        return;

      // Font size and color update live.
      var fontSize = Mathf.Clamp(AfkConfig.IndicatorFontSize.Value, 8, 200);
      var color = ParseColor(AfkConfig.IndicatorColor.Value);

      var textChanged = s_shownText != text;
      if (textChanged)
      {
        s_label.text = text;
        s_shownText = text;
      }

      var fontSizeChanged = s_shownFontSize != fontSize;
      if (fontSizeChanged)
      {
        s_label.fontSize = fontSize;
        s_shownFontSize = fontSize;
      }

      if (s_shownColor != color)
      {
        s_label.color = color;
        s_shownColor = color;
      }

      // Preferred width per text+size, cached: GetPreferredValues runs layout rebuilds and is not free per frame.
      if (textChanged || fontSizeChanged)
        s_boxWidth = s_label.GetPreferredValues(text).x;

      var rect = s_label.rectTransform;
      // The box is the preferred single-line width wide and 1.5 font sizes tall. That is why
      // changing the anchor shifts the message by at most its own size.
      rect.sizeDelta = new Vector2(s_boxWidth, fontSize * 1.5f);

      AnchorFactor(AfkConfig.IndicatorAnchor.Value, out var anchorX, out var anchorY);

      float screenWidth = Screen.width;
      float screenHeight = Screen.height;

      float positionX;
      float positionY;
      if (string.Equals(AfkConfig.IndicatorPositionUnit.Value, AfkConfig.UnitPixels, StringComparison.OrdinalIgnoreCase))
      {
        positionX = AfkConfig.IndicatorPositionX.Value;
        positionY = AfkConfig.IndicatorPositionY.Value;
      }
      else
      {
        positionX = screenWidth * AfkConfig.IndicatorPositionX.Value / 100f;
        positionY = screenHeight * AfkConfig.IndicatorPositionY.Value / 100f;
      }

      // UI anchors count y from the bottom while the setting counts from the top, hence the 1
      // minus. Example: Percent mode, X=50, Y=15 on 1920x1080 gives a position of (960, 162) and
      // an anchor of (0.5, 0.85). The fallbacks apply only when the screen size is zero.
      var anchor = new Vector2(screenWidth > 0 ? positionX / screenWidth : 0.5f,
        screenHeight > 0 ? 1f - positionY / screenHeight : 0.85f);
      rect.anchorMin = anchor;
      rect.anchorMax = anchor;
      // anchorY counts from the top of the box and the pivot y from its bottom, hence 1 - anchorY;
      // BottomRight gives a pivot of (1, 0), TopCenter gives (0.5, 1).
      rect.pivot = new Vector2(anchorX, 1f - anchorY);
      // With anchorMin equal to anchorMax and a zero offset, the chosen pivot point of the box
      // lands exactly on the anchor point.
      rect.anchoredPosition = Vector2.zero;

      if (!s_root.activeSelf)
        s_root.SetActive(true);
    }

    /// <summary>
    /// Builds its own screen-space overlay canvas with a single TMP child. The missing-font warning
    /// is logged once until Reset clears the flag.
    /// </summary>
    private static bool Create()
    {
      if (s_font == null)
      {
        if (!s_fontWarningLogged)
        {
          s_fontWarningLogged = true;
          AFK.LogWarning("No TMP font available - the indicator message stays hidden.");
        }

        return false;
      }

      s_root = new GameObject("AFK Indicator");
      UnityEngine.Object.DontDestroyOnLoad(s_root);

      var canvas = s_root.AddComponent<Canvas>();
      canvas.renderMode = RenderMode.ScreenSpaceOverlay;
      canvas.sortingOrder = SortingOrder;

      var textObject = new GameObject("Text");
      textObject.transform.SetParent(s_root.transform, false);

      s_label = textObject.AddComponent<TextMeshProUGUI>();
      s_label.font = s_font;
      s_label.alignment = TextAlignmentOptions.Center;
      s_label.fontStyle = s_fontStyle;
      // Keeps the text on one line and lets it draw past the box, which matches the single-line
      // preferred width measured in Show.
      s_label.textWrappingMode = TextWrappingModes.NoWrap;
      s_label.overflowMode = TextOverflowModes.Overflow;
      // The label does not receive raycasts, so it never intercepts pointer input meant for UI
      // beneath it.
      s_label.raycastTarget = false;
      return true;
    }

    /// <summary>
    /// Font choices = the TMP font assets the game has loaded right now, handed to AfkConfig.BindIndicatorFont once
    /// the HUD exists.
    /// </summary>
    private static void OfferFontChoicesOnce()
    {
      if (s_fontChoicesDone || Hud.instance == null)
        return;

      var names = new List<string>();
      var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      // FindObjectsOfTypeAll returns loaded assets whether or not a scene uses them. Unnamed
      // assets are skipped, names are deduplicated ignoring case, and the list is sorted before
      // binding.
      foreach (var asset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
      {
        if (asset != null && asset.name.Length > 0 && seen.Add(asset.name))
          names.Add(asset.name);
      }

      // When no named font exists yet, the done flag stays false, so the scan runs again on the
      // next Sync.
      if (names.Count == 0)
        return;

      names.Sort(StringComparer.OrdinalIgnoreCase);
      s_fontChoicesDone = true;
      AfkConfig.BindIndicatorFont(names.ToArray());
    }

    /// <summary>
    /// Resolves again only when the trimmed choice text changes, so editing the config at runtime
    /// swaps the font on the next shown frame. A choice that failed to resolve is not retried until
    /// its text changes.
    /// </summary>
    private static void ApplyFontChoice()
    {
      var choice = (AfkConfig.IndicatorFont?.Value ?? "").Trim();
      if (choice == s_fontChoice)
        return;

      s_fontChoice = choice;

      TMP_FontAsset? asset;
      FontStyles style;
      if (choice.Length == 0)
      {
        asset = DefaultFont();
        style = FontStyles.Bold;
      }
      else
      {
        // Exact name first, then "Family Style" with the conventional suffixes.
        asset = FindLoadedFont(choice);
        style = FontStyles.Normal;

        if (asset == null)
        {
          // For example, "Foo Bold Italic" is looked up as family "Foo" with Bold and Italic
          // applied through the label's fontStyle.
          ParseStyle(choice, out var family, out style);
          asset = FindLoadedFont(family);
        }

        if (asset == null)
        {
          AFK.LogWarning($"Font \"{choice}\" is not loaded by the game - using the game's own font.");
          asset = DefaultFont();
          style = FontStyles.Bold;
        }
      }

      // s_font can still be null when DefaultFont found nothing; Create then keeps returning
      // false.
      s_font = asset!;
      s_fontStyle = style;

      if (s_label != null && asset != null)
      {
        s_label.font = asset;
        s_label.fontStyle = style;
      }
    }

    /// <summary>
    /// The combined suffix is tested first. Otherwise "Foo Bold Italic" would match " Italic" and
    /// look up a family named "Foo Bold".
    /// </summary>
    private static void ParseStyle(string choice, out string fontName, out FontStyles style)
    {
      if (choice.EndsWith(" Bold Italic", StringComparison.OrdinalIgnoreCase))
      {
        fontName = choice.Substring(0, choice.Length - " Bold Italic".Length);
        style = FontStyles.Bold | FontStyles.Italic;
      }
      else if (choice.EndsWith(" Bold", StringComparison.OrdinalIgnoreCase))
      {
        fontName = choice.Substring(0, choice.Length - " Bold".Length);
        style = FontStyles.Bold;
      }
      else if (choice.EndsWith(" Italic", StringComparison.OrdinalIgnoreCase))
      {
        fontName = choice.Substring(0, choice.Length - " Italic".Length);
        style = FontStyles.Italic;
      }
      else
      {
        fontName = choice;
        style = FontStyles.Normal;
      }
    }

    /// <summary>
    /// Compares asset names ignoring case and returns the first match in FindObjectsOfTypeAll
    /// order. It scans every loaded font asset, but it runs only when the choice changes.
    /// </summary>
    private static TMP_FontAsset? FindLoadedFont(string name)
    {
      foreach (var asset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
      {
        if (asset != null && asset.name.Equals(name, StringComparison.OrdinalIgnoreCase))
          return asset;
      }

      return null;
    }

    /// <summary>The game's own UI font or TMP's default asset.</summary>
    private static TMP_FontAsset? DefaultFont()
    {
      // Before the game's HUD exists, or without its health text, this falls back to
      // TMP_Settings.defaultFontAsset, which can itself be null.
      if (Hud.instance != null && Hud.instance.m_healthText != null)
      {
        var font = Hud.instance.m_healthText.font;
        if (font != null)
          return font;
      }

      return TMP_Settings.defaultFontAsset;
    }

    /// <summary>
    /// Maps an anchor name to fractions of the box measured from its left and top edges. The switch
    /// matches exactly and case-sensitively, and an unknown name falls back to TopCenter.
    /// </summary>
    private static void AnchorFactor(string name, out float anchorX, out float anchorY)
    {
      switch (name)
      {
        case AfkConfig.AnchorTopLeft: anchorX = 0f; anchorY = 0f; break;
        case AfkConfig.AnchorTopCenter: anchorX = 0.5f; anchorY = 0f; break;
        case AfkConfig.AnchorTopRight: anchorX = 1f; anchorY = 0f; break;
        case AfkConfig.AnchorLeft: anchorX = 0f; anchorY = 0.5f; break;
        case AfkConfig.AnchorCenter: anchorX = 0.5f; anchorY = 0.5f; break;
        case AfkConfig.AnchorRight: anchorX = 1f; anchorY = 0.5f; break;
        case AfkConfig.AnchorBottomLeft: anchorX = 0f; anchorY = 1f; break;
        case AfkConfig.AnchorBottomCenter: anchorX = 0.5f; anchorY = 1f; break;
        case AfkConfig.AnchorBottomRight: anchorX = 1f; anchorY = 1f; break;
        default: anchorX = 0.5f; anchorY = 0f; break;
      }
    }

    /// <summary>
    /// Any string that ColorUtility cannot parse yields opaque white rather than an error.
    /// </summary>
    private static Color ParseColor(string value)
      => ColorUtility.TryParseHtmlString(value, out var color) ? color : Color.white;
  }

  // ---- Core logic ------------------------------------------------------------------------------------------------

  internal static class AfkState
  {
    /// <summary>
    /// Name of the bool on the player's ZDO that IsGhost reads on every machine; true means the
    /// owner is active with InvisibleToEnemies on.
    /// </summary>
    internal const string GhostKey = "afk_ghost";

    // s_sinceDamageDealt / s_sinceAggro = seconds since the last event, counted while the local player exists.
    private static float s_sinceDamageDealt;
    private static float s_sinceAggro;

    /// <summary>
    /// Requested is the player's wish, toggled by input. Tick derives Active from it each frame,
    /// and Active never holds without Requested.
    /// </summary>
    internal static bool Requested { get; private set; }
    internal static bool Active { get; private set; }

    /// <summary>
    /// Limits the not-owner warning to once per local-player lifetime; ResetLocal clears it.
    /// </summary>
    private static bool s_loggedNotOwner;

    /// <summary>
    /// With no local player, for instance in menus or while loading, ResetLocal clears the request,
    /// the status and both timers each frame, so the counting described above restarts at the next
    /// spawn.
    /// </summary>
    internal static void Tick()
    {
      var player = Player.m_localPlayer;
      if (player == null)
      {
        ResetLocal();
        return;
      }

      var dt = Time.deltaTime;
      s_sinceDamageDealt += dt;
      s_sinceAggro += dt;

      var wasRequested = Requested;
      var wasActive = Active;

      var requestedByToggleKey = false;
      string? statusNotification = null;

      // Input is read only while the mod is enabled, the player is alive and no menu or text field
      // is open. At most one input acts per frame: the toggle key wins over sit, and sit wins over
      // the action cancel.
      if (AfkConfig.Enabled.Value && !player.IsDead() && !IsInputBlocked())
      {
        // Only a toggle by the key announces the request change itself. A sit toggle stays silent
        // until the status actually activates or ends.
        if (PressedShortcut(AfkConfig.ToggleKey.Value))
        {
          SetRequested(!Requested);
          requestedByToggleKey = true;
        }
        else if (AfkConfig.SitTriggers.Value && PressedSit(player))
        {
          SetRequested(!Requested);
        }
        else if (Requested && ActionInputPressed())
        {
          SetRequested(false);
          statusNotification = "AFK: cancelled (action input)";
        }
      }

      // This check also runs when input was blocked, so death always drops the request and the
      // player respawns without a pending one.
      if (Requested && player.IsDead())
        SetRequested(false);

      // wasActive || AreConditionsMet() makes the timers gate only the transition into active;
      // later hits reset the timers but do not end the status. Example: with 30 s thresholds and a
      // request 12 s after the last hit, activation comes about 18 s later.
      Active = AfkConfig.Enabled.Value && Requested && !player.IsDead() && (wasActive || AreConditionsMet());

      // The action-cancel message takes precedence. Otherwise StatusMessage returns null when
      // nothing worth announcing changed.
      statusNotification ??= StatusMessage(wasRequested, wasActive, notifyRequestChange: requestedByToggleKey);
      if (statusNotification != null)
        OnStatusChanged(player, statusNotification);

      // Called every frame; PublishGhostFlag writes only when the stored flag differs from the
      // wanted value.
      PublishGhostFlag(player);
    }

    // ---- Aggro/damage events ----

    internal static void OnLocalPlayerDealtDamage() => s_sinceDamageDealt = 0f;
    /// <summary>
    /// Both aggro sources share one timer: being targeted by an alerted creature and taking a hit
    /// from any attacker each restart the full SecondsSinceAggro wait.
    /// </summary>
    internal static void OnLocalPlayerTargetedByHostile() => s_sinceAggro = 0f;
    internal static void OnLocalPlayerTookDamage() => s_sinceAggro = 0f;

    // ---- Effects ----

    /// <summary>Ghost = any player whose synced flag is set (local or peer). Never true while inactive.</summary>
    internal static bool IsGhost(Character? character)
    {
      if (character is not Player player)
        return false;

      // The local switch vetoes a flag set elsewhere. With it off, creature AI simulated on this
      // machine ignores the flag for every player.
      if (!AfkConfig.InvisibleToEnemies.Value)
        return false;

      var zdo = GetPlayerZDO(player);
      return zdo != null && zdo.IsValid() && zdo.GetBool(GhostKey, false);
    }

    // ---- Conditions ----

    private static bool AreConditionsMet()
      => s_sinceDamageDealt >= AfkConfig.SecondsSinceDamageDealt.Value
         && s_sinceAggro >= AfkConfig.SecondsSinceAggro.Value;

    /// <summary>
    /// The pending condition message with the seconds left until the status can activate.
    /// </summary>
    internal static string WaitingMessage() => "AFK: waiting - " + PendingReason();

    /// <summary>
    /// Activation changes take priority. Dropping from active while still requested can only mean
    /// the mod was disabled, because death already cleared the request, hence the paused wording.
    /// </summary>
    private static string? StatusMessage(bool wasRequested, bool wasActive, bool notifyRequestChange)
    {
      if (Active != wasActive)
      {
        if (Active) return "AFK: active";
        return Requested ? "AFK: paused (mod disabled)" : "AFK: off";
      }

      // Request changes are announced only for the toggle key, per notifyRequestChange.
      if (Requested != wasRequested && notifyRequestChange)
      {
        return Requested ? "AFK: waiting - " + PendingReason() : "AFK: off";
      }

      return null;
    }

    /// <summary>
    /// Example: thresholds of 30/30, 25.3 s since damage and 10 s since aggro give 4.7 s and 20 s
    /// left, so the result is "no damage dealt, no enemy aggro (20s)". The countdown never shows
    /// less than 1 s.
    /// </summary>
    private static string PendingReason()
    {
      var damageLeft = AfkConfig.SecondsSinceDamageDealt.Value - s_sinceDamageDealt;
      var aggroLeft = AfkConfig.SecondsSinceAggro.Value - s_sinceAggro;
      var waitLeft = Mathf.Max(damageLeft, aggroLeft);

      string? reason = null;
      if (damageLeft > 0f)
        reason = "no damage dealt";
      if (aggroLeft > 0f)
        reason = reason == null ? "no enemy aggro" : reason + ", no enemy aggro";

      return $"{reason} ({Mathf.Max(1, Mathf.CeilToInt(waitLeft))}s)";
    }

    /// <summary>
    /// Every change is written to the debug log, and it is shown on screen only while Notify is on.
    /// </summary>
    private static void OnStatusChanged(Player player, string message)
    {
      AFK.LogDebug(message);
      if (AfkConfig.Notify.Value)
        player.Message(MessageHud.MessageType.TopLeft, message);
    }

    // ---- Network synchronization ----

    // The owner's ZDO replicates to every peer, so peers see the change without any RPC. Written only on change.
    private static void PublishGhostFlag(Player player)
    {
      var zdo = GetPlayerZDO(player);
      if (zdo == null || !zdo.IsValid())
        return;

      // Turning InvisibleToEnemies off on this machine clears the published flag even while the
      // status is active.
      var wanted = Active && AfkConfig.InvisibleToEnemies.Value;
      if (zdo.GetBool(GhostKey, false) == wanted)
        return;

      // Only the ZDO owner writes. Because Tick calls this every frame, the flag is published on
      // the first frame this machine owns the ZDO again.
      if (!zdo.IsOwner())
      {
        if (!s_loggedNotOwner)
        {
          s_loggedNotOwner = true;
          AFK.LogWarning($"Your player ZDO is owned by peer {zdo.GetOwner()}: the AFK flag cannot be published from here.");
        }

        return;
      }

      zdo.Set(GhostKey, wanted);
    }

    /// <summary>
    /// Returns null when the player has no ZNetView or no ZDO; callers also check IsValid before
    /// reading.
    /// </summary>
    private static ZDO? GetPlayerZDO(Player player)
    {
      var view = player.GetComponent<ZNetView>();
      return view != null ? view.GetZDO() : null;
    }

    // ---- Input ----

    private static bool PressedShortcut(KeyboardShortcut shortcut)
    {
      // KeyCode.None means not set. The main key must go down this frame while the modifiers only
      // need to be held, and extra held keys do not block the shortcut.
      if (shortcut.MainKey == KeyCode.None)
        return false;

      if (!ZInput.GetKeyDown(shortcut.MainKey, false))
        return false;

      foreach (var modifier in shortcut.Modifiers)
      {
        if (!ZInput.GetKey(modifier, false))
          return false;
      }

      return true;
    }

    private static bool PressedSit(Player player)
    {
      // Keyboard sit key, or the gamepad sit button released outside place mode and without the alt keys held.
      if (ZInput.GetButtonDown("Sit"))
        return true;

      var inPlaceMode = player.InPlaceMode();
      var altKeysHeld = ZInput.GetButton("JoyAltKeys");
      return !inPlaceMode && !altKeysHeld && ZInput.GetButtonUp("JoySit");
    }

    /// <summary>
    /// The sit buttons are not in this list, so the input that requests the status does not also
    /// cancel it.
    /// </summary>
    private static readonly string[] ActionButtons =
    {
      "Forward", "Backward", "Left", "Right",
      "Run", "JoyRun", "AutoRun", "JoyAutoRun",
      "Jump", "JoyJump",
      "Attack", "JoyAttack", "SecondaryAttack", "JoySecondaryAttack",
      "Block", "JoyBlock", "AltDodge", "JoyDodge",
      "Use", "JoyUse"
    };

    /// <summary>
    /// A button counts while held, not only on the frame it is pressed. The stick threshold 0.09 is
    /// a squared length, so a deflection beyond 0.3 cancels the request.
    /// </summary>
    private static bool ActionInputPressed()
    {
      foreach (var button in ActionButtons)
      {
        if (ZInput.GetButton(button))
          return true;
      }

      return ZInput.GetJoyLeftStick().sqrMagnitude > 0.09f;
    }

    /// <summary>
    /// Covers the console, menus, text input, inventory, the radial menu and focused chat. While
    /// any of these is open, triggers and the action cancel are ignored, but death and the timers
    /// still apply.
    /// </summary>
    private static bool IsInputBlocked()
    {
      if (Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible())
        return true;

      if (InventoryGui.IsVisible() || Hud.InRadial())
        return true;

      return Chat.instance != null && Chat.instance.HasFocus();
    }

    private static void SetRequested(bool value) => Requested = value;

    /// <summary>
    /// Called when the plugin is destroyed: clears the published flag so it does not leak into the next session.
    /// </summary>
    internal static void Shutdown()
    {
      var player = Player.m_localPlayer;
      if (player != null)
      {
        var zdo = GetPlayerZDO(player);
        if (zdo != null && zdo.IsValid() && zdo.IsOwner() && zdo.GetBool(GhostKey, false))
          zdo.Set(GhostKey, false);
      }

      ResetLocal();
    }

    /// <summary>
    /// Timers go back to zero, not to the thresholds, so after a spawn the full quiet period must
    /// pass before the status can activate.
    /// </summary>
    private static void ResetLocal()
    {
      Requested = false;
      Active = false;
      s_sinceDamageDealt = 0f;
      s_sinceAggro = 0f;
      s_loggedNotOwner = false;
    }
  }

  // ---- Harmony patches -------------------------------------------------------------------------------------------

  // Character.Damage runs on the attacker's machine, so every hit the local player lands (melee, arrows, bombs)
  // passes here before it travels to the victim.
  [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
  internal static class Patch_Damage
  {
    private static void Prefix(Character __instance, HitData hit)
    {
      try
      {
        var player = Player.m_localPlayer;
        // Self-hits are excluded, and any other victim, creature or player, counts. The prefix
        // returns void, so the original Damage always runs, and errors are only logged.
        if (player != null && hit.GetAttacker() == player && __instance != player)
          AfkState.OnLocalPlayerDealtDamage();
      }
      catch (Exception exception)
      {
        AFK.LogError($"Patch Character.Damage: {exception}");
      }
    }
  }

  // RPC_Damage runs where the victim is owned. A creature's hit on an AFK player is skipped before it deals
  // damage; hits from players and from no attacker (falling, fire) go through.
  [HarmonyPatch(typeof(Character), "RPC_Damage")]
  internal static class Patch_RPC_Damage
  {
    /// <summary>
    /// Returning false skips the original RPC_Damage, so a creature hit has no effect while active.
    /// Any hit with an attacker, including one from another player, resets the aggro timer first,
    /// even when the hit is then dropped.
    /// </summary>
    private static bool Prefix(Character __instance, HitData hit)
    {
      try
      {
        var attacker = hit.GetAttacker();
        if (attacker == null || __instance != Player.m_localPlayer)
          return true;

        AfkState.OnLocalPlayerTookDamage();
        return !(AfkState.Active && AfkConfig.IgnoreEnemyDamage.Value && attacker is not Player);
      }
      catch (Exception exception)
      {
        AFK.LogError($"Patch Character.RPC_Damage: {exception}");
        // On error the original runs, so the damage is applied as if the prefix were absent.
        return true;
      }
    }
  }

  // The game's combat signal: an alerted creature holding the player as its target, re-sent about every 0.5 s.
  // Sensed alone (a deer noticing or fleeing) does not count.
  [HarmonyPatch(typeof(Player), "RPC_OnTargeted")]
  internal static class Patch_RPC_OnTargeted
  {
    private static void Prefix(Player __instance, bool alerted)
    {
      try
      {
        // Only the local player's instance counts, and only for alerted targeting. The void prefix
        // never stops the original from running.
        if (alerted && __instance == Player.m_localPlayer)
          AfkState.OnLocalPlayerTargetedByHostile();
      }
      catch (Exception exception)
      {
        AFK.LogError($"Patch Player.RPC_OnTargeted: {exception}");
      }
    }
  }

  /// <summary>
  /// The explicit parameter types select a single CanHearTarget overload.
  /// </summary>
  [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanHearTarget), new[] { typeof(Transform), typeof(float), typeof(Character) })]
  internal static class Patch_CanHearTarget
  {
    // For a ghost target, the prefix sets the result to false and skips the original, so the
    // creature cannot hear that player. Otherwise, or on error, the original check runs.
    private static bool Prefix(Character target, ref bool __result)
    {
      try
      {
        if (AfkState.IsGhost(target))
        {
          __result = false;
          return false;
        }

        return true;
      }
      catch (Exception exception)
      {
        AFK.LogError($"Patch BaseAI.CanHearTarget: {exception}");
        return true;
      }
    }
  }

  /// <summary>
  /// Same ghost test as the hearing patch, applied to the CanSeeTarget overload with these
  /// parameter types. Because IsGhost reads the ZDO flag, it also hides remote players from AI
  /// simulated on this machine.
  /// </summary>
  [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanSeeTarget), new[] { typeof(Transform), typeof(Vector3), typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(Character) })]
  internal static class Patch_CanSeeTarget
  {
    private static bool Prefix(Character target, ref bool __result)
    {
      try
      {
        if (AfkState.IsGhost(target))
        {
          __result = false;
          return false;
        }

        return true;
      }
      catch (Exception exception)
      {
        AFK.LogError($"Patch BaseAI.CanSeeTarget: {exception}");
        return true;
      }
    }
  }
}
