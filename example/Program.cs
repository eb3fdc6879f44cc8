// Example host: plays BepInEx's and the game's part for the AFK plug-in on the stand-ins in stubs/, one frame for
// each command typed on standard input. Usage: dotnet run --project example [config folder]
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;

const string Usage = "commands: key F8[+LeftControl] | button NAME | release NAME | stick X Y | wait S | hit | aggro | notice | " +
  "attacked N | look | open|close chat|console|menu|inventory|textinput|radial | place on|off | leave | join | quit";
// The full name System.Console is needed because a global class named Console shadows it, as
// SetWindow shows with Console.s_visible.
var stdout = System.Console.Out;
var invariant = CultureInfo.InvariantCulture;

// This must run before the plug-ins are created, because the BaseUnityPlugin constructor reads
// Paths.ConfigPath to place its .cfg file.
if (args.Length > 0)
  Paths.ConfigPath = Path.GetFullPath(args[0]);

// BepInEx adds every class with [BepInPlugin] in the plug-in's assembly to one GameObject.
var manager = new GameObject("BepInEx_Manager");
// AddComponent builds each plug-in class and calls its Awake at once, so the config file is bound
// and written before the first command is read.
foreach (var type in Assembly.Load("AFK").GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
  stdout.WriteLine("Config file: " + ((BaseUnityPlugin)manager.AddComponent(type)).Config.ConfigFilePath);

// What the game has loaded: TMP's default font and its own, the Hud, the local player and a creature.
TMP_Settings.defaultFontAsset = new TMP_FontAsset { name = "LiberationSans SDF" };
var averia = new TMP_FontAsset { name = "Valheim-AveriaSansLibre" };
// Every UnityEngine.Object adds itself to the live list when built, so this asset, though not
// kept, is still found by Resources.FindObjectsOfTypeAll.
_ = new TMP_FontAsset { name = "Norse" };
var hud = new GameObject("Hud").AddComponent<Hud>();
hud.m_healthText = new GameObject("HealthText").AddComponent<TextMeshProUGUI>();
hud.m_healthText.font = averia;
Player.m_localPlayer = NewPlayer();
var creature = new GameObject("Greyling").AddComponent<Character>();
// The sum of all simulated frame times, printed at the start of every status line.
var time = 0f;

string? line;
while ((line = System.Console.In.ReadLine()) != null)
{
  var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
  if (words.Length == 0)
    continue;
  if (words[0] == "quit")
    break;

  var player = Player.m_localPlayer;
  // Any command other than wait advances the clock by 0.02 s; "wait 5" makes that frame 5 s long
  // instead.
  var seconds = 0.02f;
  try
  {
    switch (words[0])
    {
      case "key":
        // For "F8+LeftControl", F8 goes down this frame and LeftControl counts as held. An unknown
        // key name makes Enum.Parse throw, which the catch below reports.
        var keys = words[1].Split('+').Select(Enum.Parse<KeyCode>).ToArray();
        ZInput.s_keysDown.Add(keys[0]);
        ZInput.s_keysHeld.UnionWith(keys.Skip(1));
        break;
      case "button": ZInput.s_buttonsDown.Add(words[1]); break;
      case "release": ZInput.s_buttonsUp.Add(words[1]); break;
      case "stick": ZInput.s_leftStick = new Vector2(float.Parse(words[1], invariant), float.Parse(words[2], invariant)); break;
      case "wait": seconds = float.Parse(words[1], invariant); break;
      case "hit": creature.Damage(new HitData { m_damage = 10f, m_attacker = player }); break;
      case "aggro": player.OnTargeted(true, true); break;
      case "notice": player.OnTargeted(true, false); break;
      case "attacked": player.Damage(new HitData { m_damage = float.Parse(words[1], invariant), m_attacker = creature }); break;
      case "look":
        stdout.WriteLine($"creature sees the player: {BaseAI.CanSeeTarget(creature.transform, default, 30f, 90f, true, false, player)}, " +
          $"hears: {BaseAI.CanHearTarget(creature.transform, 30f, player)}");
        break;
      case "open" or "close": SetWindow(words[1], words[0] == "open"); break;
      case "place": player.m_placeMode = words[1] == "on"; break;
      case "leave":
        UnityEngine.Object.Destroy(player.gameObject);
        // The local player is cleared as well as destroyed, so Status prints "no player" until
        // join makes a new one.
        Player.m_localPlayer = null!;
        break;
      case "join": Player.m_localPlayer = NewPlayer(); break;
      // An unknown command takes the same path as a missing or unparsable argument: the catch
      // prints the usage and no frame runs.
      default: throw new FormatException("unknown command");
    }
  }
  catch (Exception exception)
  {
    // Drops any input a failed command queued before it threw, so that input cannot leak into the
    // next frame.
    ZInput.Clear();
    stdout.WriteLine($"{exception.Message} - {Usage}");
    continue;
  }

  // The order matters: the frame time is set before Update runs, and ZInput is cleared afterwards
  // so that a press or release lasts exactly one frame.
  Time.deltaTime = seconds;
  time += seconds;
  manager.SendMessage("Update");
  ZInput.Clear();
  stdout.WriteLine(Status());
}

// Destroying the manager calls OnDestroy on every plug-in component it holds.
UnityEngine.Object.Destroy(manager);

static Player NewPlayer()
{
  var player = new GameObject("Player").AddComponent<Player>();
  // Status reads the afk_ghost flag from this ZDO, so every player needs a ZNetView that has one.
  player.gameObject.AddComponent<ZNetView>().m_zdo = new ZDO();
  return player;
}

static void SetWindow(string name, bool open)
{
  switch (name)
  {
    // Chat is replaced with a new instance instead of being changed in place.
    case "chat": Chat.instance = new Chat { m_focus = open }; break;
    case "console": Console.s_visible = open; break;
    case "menu": Menu.s_visible = open; break;
    case "inventory": InventoryGui.s_visible = open; break;
    case "textinput": TextInput.s_visible = open; break;
    case "radial": Hud.s_inRadial = open; break;
    default: throw new FormatException("unknown window " + name);
  }
}

string Status()
{
  var player = Player.m_localPlayer;
  // The indicator counts as shown only if there is a TextMeshPro label whose parent object is
  // named "AFK Indicator" and which is active through all of its parents. Otherwise it prints as
  // hidden.
  var label = Resources.FindObjectsOfTypeAll<TextMeshProUGUI>()
    .FirstOrDefault(l => l.transform.parent?.gameObject.name == "AFK Indicator" && l.gameObject.activeInHierarchy);
  var rect = label?.rectTransform;
  var indicator = label == null ? "hidden"
    : $"\"{label.text}\" font {label.font.name} ({label.fontStyle}) size {label.fontSize} colour {label.color} " +
      $"anchor {rect!.anchorMin} pivot {rect.pivot} box {rect.sizeDelta}";
  // Formatting uses the invariant culture, so times print as 1.50s and not 1,50s under other
  // locales.
  return player == null
    ? string.Create(invariant, $"[{time:0.00}s] no player | indicator {indicator}")
    : string.Create(invariant, $"[{time:0.00}s] health {player.m_health} | afk_ghost {player.GetComponent<ZNetView>().GetZDO().GetBool("afk_ghost")} | indicator {indicator}");
}
