using System;
using System.IO;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;
using Xunit;

// The plug-in keeps its state in statics, as one game process would.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AFK.Tests
{
  /// <summary>
  /// The host's part, as the game plays it: the fonts, the Hud and a local player owning its ZDO, the plug-in added
  /// to a GameObject as BepInEx adds it, then one Update per frame with that frame's input.
  /// </summary>
  internal sealed class Game : IDisposable
  {
    private readonly TextWriter _stdout = System.Console.Out;
    private readonly StringWriter _output = new();
    private readonly TMP_FontAsset[] _fonts;
    private readonly GameObject[] _objects;

    internal readonly string ConfigFolder = Directory.CreateTempSubdirectory("afk-").FullName;
    internal readonly GameObject PluginObject = new("BepInEx_Manager");
    internal readonly Player Player = NewPlayer();
    internal readonly Character Creature = new GameObject("Greyling").AddComponent<Character>();

    /// <param name="config">Lines of the config file as the user left them before the start.</param>
    internal Game(string config = "", params string[] fontNames)
    {
      System.Console.SetOut(_output);
      fontNames = fontNames.Length > 0 ? fontNames : new[] { "Valheim-AveriaSansLibre", "Norse" };
      _fonts = fontNames.Select(name => new TMP_FontAsset { name = name }).ToArray();
      TMP_Settings.defaultFontAsset = new TMP_FontAsset { name = "LiberationSans SDF" };
      var hud = new GameObject("Hud").AddComponent<Hud>();
      hud.m_healthText = new GameObject("HealthText").AddComponent<TextMeshProUGUI>();
      hud.m_healthText.font = _fonts[0];
      _objects = new[] { hud.gameObject, hud.m_healthText.gameObject, Player.gameObject, Creature.gameObject };
      Player.m_localPlayer = Player;

      Paths.ConfigPath = ConfigFolder;
      File.WriteAllText(ConfigFile, config);
      // A fresh process: the font setting is bound once the Hud exists.
      AfkConfig.IndicatorFont = null!;
      PluginObject.AddComponent<AFK>();
    }

    internal string ConfigFile => Path.Combine(ConfigFolder, "solrorio.AFK.cfg");
    internal string Output => _output.ToString();
    internal string[] Messages => Output.Split('\n').Where(l => l.StartsWith("[TopLeft]")).Select(l => l.Substring(10).Trim()).ToArray();
    internal bool Ghost => Player.GetZDO().GetBool("afk_ghost");

    /// <summary>The indicator label as it stands on screen, or null while hidden.</summary>
    internal TextMeshProUGUI? Indicator => Resources.FindObjectsOfTypeAll<TextMeshProUGUI>()
      .SingleOrDefault(l => l.transform.parent?.gameObject.name == "AFK Indicator" && l.gameObject.activeInHierarchy);

    internal static Player NewPlayer(bool ghost = false)
    {
      var player = new GameObject("Player").AddComponent<Player>();
      player.gameObject.AddComponent<ZNetView>().m_zdo = new ZDO();
      player.GetZDO().Set("afk_ghost", ghost);
      return player;
    }

    internal static bool Seen(Character target) => BaseAI.CanSeeTarget(null!, default, 30f, 90f, true, false, target);
    internal static bool Heard(Character target) => BaseAI.CanHearTarget(null!, 30f, target);

    /// <summary>One frame: the input is set, Update runs, and the input is gone again.</summary>
    internal void Frame(float seconds = 0.02f, Action? input = null)
    {
      Time.deltaTime = seconds;
      input?.Invoke();
      PluginObject.SendMessage("Update");
      ZInput.Clear();
    }

    internal void Wait(float seconds) => Frame(seconds);

    internal void Press(KeyCode key, params KeyCode[] held) => Frame(input: () =>
    {
      ZInput.s_keysDown.Add(key);
      ZInput.s_keysHeld.UnionWith(held);
    });

    internal void Button(string name) => Frame(input: () => ZInput.s_buttonsDown.Add(name));

    public void Dispose()
    {
      // Destroy passes over what a test already destroyed.
      foreach (var item in _objects.Prepend(PluginObject).Concat<UnityEngine.Object>(_fonts).Append(TMP_Settings.defaultFontAsset))
        UnityEngine.Object.Destroy(item);
      Player.m_localPlayer = null!;
      Chat.instance = null!;
      global::Console.s_visible = Menu.s_visible = TextInput.s_visible = InventoryGui.s_visible = Hud.s_inRadial = false;
      ZInput.Clear();
      System.Console.SetOut(_stdout);
      Directory.Delete(ConfigFolder, true);
    }
  }

  internal static class PlayerExtensions
  {
    internal static ZDO GetZDO(this Character character) => character.GetComponent<ZNetView>().GetZDO();
  }
}
