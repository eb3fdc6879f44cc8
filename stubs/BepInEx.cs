// Stand-in for the BepInEx 5 mod loader: the plug-in attribute and base class, logging and the config file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
  [AttributeUsage(AttributeTargets.Class)]
  public class BepInPlugin : Attribute
  {
    public BepInPlugin(string GUID, string Name, string Version)
    {
      this.GUID = GUID;
      this.Name = Name;
      this.Version = Version;
    }

    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
  }

  public static class Paths
  {
    public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
  }

  public abstract class BaseUnityPlugin : MonoBehaviour
  {
    protected BaseUnityPlugin()
    {
      var info = GetType().GetCustomAttribute<BepInPlugin>();
      Logger = new ManualLogSource(info.Name);
      Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
    }

    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
  }
}

namespace BepInEx.Logging
{
  public class ManualLogSource
  {
    private readonly string _source;

    public ManualLogSource(string sourceName) => _source = sourceName;

    public void LogDebug(object data) => Write("Debug", data);
    public void LogInfo(object data) => Write("Info", data);
    public void LogWarning(object data) => Write("Warning", data);
    public void LogError(object data) => Write("Error", data);

    /// <summary>
    /// This stub writes straight to standard output in this one unpadded form. BepInEx instead
    /// raises a log event that its listeners format and write.
    /// </summary>
    private void Write(string level, object data) => System.Console.WriteLine($"[{level}:{_source}] {data}");
  }
}

namespace BepInEx.Configuration
{
  public class ConfigFile
  {
    private readonly Dictionary<(string, string), string> _fileValues = new();
    private readonly List<ConfigEntryBase> _entries = new();

    public ConfigFile(string configPath)
    {
      ConfigFilePath = configPath;
      if (!File.Exists(configPath))
        return;

      var section = "";
      foreach (var rawLine in File.ReadAllLines(configPath))
      {
        var line = rawLine.Trim();
        var equals = line.IndexOf('=');
        if (line.StartsWith("[") && line.EndsWith("]"))
          section = line.Substring(1, line.Length - 2);
        else if (!line.StartsWith("#") && equals > 0)
          _fileValues[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
      }
    }

    public string ConfigFilePath { get; }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
      => Bind(section, key, defaultValue, new ConfigDescription(description));

    /// <summary>
    /// Each call here adds a new entry, even for a key that is already bound, so Save writes that
    /// key twice. BepInEx returns the existing entry for a key that was bound before.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
    {
      var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
      if (_fileValues.TryGetValue((section, key), out var text))
        entry.SetSerialized(text);
      _entries.Add(entry);
      Save();
      return entry;
    }

    internal void Save()
    {
      // Only bound entries are written here, so file lines that nothing binds are lost on the
      // first save. BepInEx keeps such orphaned entries and writes them back.
      var lines = new List<string>();
      foreach (var group in _entries.GroupBy(e => e.Section))
      {
        lines.Add($"[{group.Key}]");
        lines.Add("");
        foreach (var entry in group)
        {
          lines.Add("## " + entry.Description.Description);
          if (entry.Description.AcceptableValues != null)
            lines.Add("# " + entry.Description.AcceptableValues.ToDescriptionString());
          lines.Add($"{entry.Key} = {entry.Serialize()}");
          lines.Add("");
        }
      }

      Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
      File.WriteAllLines(ConfigFilePath, lines);
    }
  }

  public abstract class ConfigEntryBase
  {
    protected ConfigEntryBase(string section, string key, ConfigDescription description)
    {
      Section = section;
      Key = key;
      Description = description;
    }

    public string Section { get; }
    public string Key { get; }
    public ConfigDescription Description { get; }

    internal abstract string Serialize();
    internal abstract void SetSerialized(string text);
  }

  public sealed class ConfigEntry<T> : ConfigEntryBase
  {
    private readonly ConfigFile _file;
    private readonly T _default;
    private T _value;

    internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
      : base(section, key, description)
    {
      _file = file;
      _default = defaultValue;
      _value = Check(defaultValue);
    }

    public T Value
    {
      get => _value;
      set
      {
        _value = Check(value);
        _file.Save();
      }
    }

    private T Check(T value)
      => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value, _default);

    internal override string Serialize()
      => _value is bool flag ? (flag ? "true" : "false") : Convert.ToString(_value, CultureInfo.InvariantCulture) ?? "";

    internal override void SetSerialized(string text)
    {
      try
      {
        object value = typeof(T) == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
          : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        _value = Check((T)value);
      }
      catch (Exception exception) when (exception is FormatException or ArgumentException or InvalidCastException or OverflowException)
      {
        // An unreadable value keeps the default, as BepInEx does.
      }
    }
  }

  public class ConfigDescription
  {
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
      Description = description;
      AcceptableValues = acceptableValues;
    }

    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
  }

  public abstract class AcceptableValueBase
  {
    public abstract object Clamp(object value, object defaultValue);
    public abstract string ToDescriptionString();
  }

  public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
  {
    private readonly T _min;
    private readonly T _max;

    public AcceptableValueRange(T minValue, T maxValue)
    {
      _min = minValue;
      _max = maxValue;
    }

    public override object Clamp(object value, object defaultValue)
      => _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;

    public override string ToDescriptionString()
      => string.Format(CultureInfo.InvariantCulture, "Acceptable value range: From {0} to {1}", _min, _max);
  }

  public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
  {
    private readonly T[] _values;

    public AcceptableValueList(params T[] acceptableValues) => _values = acceptableValues;

    /// <summary>
    /// In this stub a value outside the list falls back to the entry's default. BepInEx falls back
    /// to the first acceptable value instead.
    /// </summary>
    public override object Clamp(object value, object defaultValue)
      => _values.Contains((T)value) ? value : defaultValue;

    public override string ToDescriptionString() => "Acceptable values: " + string.Join(", ", _values);
  }

  public struct KeyboardShortcut
  {
    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
      MainKey = mainKey;
      Modifiers = modifiers;
    }

    public KeyCode MainKey { get; }
    public IEnumerable<KeyCode> Modifiers { get; }

    /// <summary>Reads "F8" or "F8 + LeftControl"; "None" or an empty value is unset.</summary>
    public static KeyboardShortcut Deserialize(string text)
    {
      // An unknown key name throws here, and SetSerialized then keeps the default. BepInEx logs
      // the error and returns an empty shortcut instead.
      var keys = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(name => Enum.Parse<KeyCode>(name)).ToArray();
      return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
    }

    public override string ToString()
      => string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? Array.Empty<KeyCode>()));
  }
}
