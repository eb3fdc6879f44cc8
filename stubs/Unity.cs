// Stand-in for the Unity engine: objects, components and the few value types the plug-in uses. No rendering.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
  public class Object
  {
    private static readonly List<Object> s_live = new();

    public Object() => s_live.Add(this);

    public string name { get; set; } = "";

    /// <summary>
    /// This stub destroys at once, children first, and calls OnDestroy on each MonoBehaviour. Unity
    /// defers destruction to the end of the current frame.
    /// </summary>
    public static void Destroy(Object obj)
    {
      if (!s_live.Remove(obj))
        return;

      if (obj is GameObject gameObject)
      {
        foreach (var child in gameObject.transform.Children.ToArray())
          Destroy(child.gameObject);
        gameObject.transform.SetParent(null, false);
        foreach (var component in gameObject.Components.ToArray())
          Destroy(component);
      }
      else if (obj is Component component)
      {
        component.gameObject.Components.Remove(component);
        if (component is MonoBehaviour)
          Call(component, "OnDestroy");
      }
    }

    /// <summary>
    /// This stub does nothing, since it has no scenes. Unity keeps the object alive across scene
    /// loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target)
    {
    }

    internal static T[] Live<T>() => s_live.OfType<T>().ToArray();

    /// <summary>Calls a message method such as Awake or Update, private or not, as Unity does.</summary>
    internal static void Call(object target, string methodName)
    {
      for (var type = target.GetType(); type != null; type = type.BaseType)
      {
        var method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
        if (method != null)
        {
          method.Invoke(target, null);
          return;
        }
      }
    }
  }

  public sealed class GameObject : Object
  {
    private bool _active = true;

    public GameObject(string name)
    {
      this.name = name;
      transform = new RectTransform { gameObject = this };
    }

    internal List<Component> Components { get; } = new();

    public RectTransform transform { get; }
    public bool activeSelf => _active;
    public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type componentType)
    {
      var component = (Component)Activator.CreateInstance(componentType, true)!;
      component.gameObject = this;
      Components.Add(component);
      if (component is MonoBehaviour)
        Call(component, "Awake");
      return component;
    }

    public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

    /// <summary>
    /// This stub only changes the flag. Unity also calls OnEnable or OnDisable on the object's
    /// behaviours.
    /// </summary>
    public void SetActive(bool value) => _active = value;

    public void SendMessage(string methodName)
    {
      foreach (var behaviour in Components.OfType<MonoBehaviour>().ToArray())
        Call(behaviour, methodName);
    }
  }

  public class Component : Object
  {
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public T GetComponent<T>() => gameObject.GetComponent<T>();
  }

  public class Behaviour : Component
  {
  }

  public class MonoBehaviour : Behaviour
  {
  }

  public class Transform : Component
  {
    internal List<Transform> Children { get; } = new();

    public Transform parent { get; private set; }

    public void SetParent(Transform parent, bool worldPositionStays)
    {
      this.parent?.Children.Remove(this);
      this.parent = parent;
      parent?.Children.Add(this);
    }
  }

  public class RectTransform : Transform
  {
    public Vector2 sizeDelta { get; set; }
    public Vector2 anchorMin { get; set; }
    public Vector2 anchorMax { get; set; }
    public Vector2 pivot { get; set; }
    public Vector2 anchoredPosition { get; set; }
  }

  public enum RenderMode
  {
    ScreenSpaceOverlay,
    ScreenSpaceCamera,
    WorldSpace
  }

  public class Canvas : Behaviour
  {
    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
  }

  public struct Color : IEquatable<Color>
  {
    public float r;
    public float g;
    public float b;
    public float a;

    public Color(float r, float g, float b, float a)
    {
      this.r = r;
      this.g = g;
      this.b = b;
      this.a = a;
    }

    public static Color white => new Color(1f, 1f, 1f, 1f);

    /// <summary>
    /// This stub compares the channels exactly. Unity's Color equality tolerates very small
    /// differences.
    /// </summary>
    public static bool operator ==(Color left, Color right) => left.Equals(right);
    public static bool operator !=(Color left, Color right) => !left.Equals(right);

    public bool Equals(Color other) => r == other.r && g == other.g && b == other.b && a == other.a;
    public override bool Equals(object obj) => obj is Color other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(r, g, b, a);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:0.##}, {1:0.##}, {2:0.##}, {3:0.##})", r, g, b, a);
  }

  public static class ColorUtility
  {
    /// <summary>Reads #RGB, #RGBA, #RRGGBB or #RRGGBBAA; anything else fails.</summary>
    public static bool TryParseHtmlString(string htmlString, out Color color)
    {
      color = default;
      // Any string without a leading # fails in this stub, while Unity also accepts colour names
      // such as red.
      if (htmlString == null || !htmlString.StartsWith("#"))
        return false;

      var hex = htmlString.Substring(1);
      if (hex.Length is 3 or 4)
        hex = string.Concat(hex.Select(digit => new string(digit, 2)));
      if (hex.Length == 6)
        hex += "FF";
      if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value))
        return false;

      color = new Color((value >> 24) / 255f, (value >> 16 & 255) / 255f, (value >> 8 & 255) / 255f, (value & 255) / 255f);
      return true;
    }
  }

  public struct Vector2
  {
    public float x;
    public float y;

    public Vector2(float x, float y)
    {
      this.x = x;
      this.y = y;
    }

    public static Vector2 zero => new Vector2(0f, 0f);
    public float sqrMagnitude => x * x + y * y;

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##})", x, y);
  }

  public struct Vector3
  {
    public float x;
    public float y;
    public float z;

    public Vector3(float x, float y, float z)
    {
      this.x = x;
      this.y = y;
      this.z = z;
    }
  }

  public enum KeyCode
  {
    None = 0,
    Tab = 9,
    Return = 13,
    Escape = 27,
    Space = 32,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
  }

  public static class Mathf
  {
    public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static int CeilToInt(float f) => (int)Math.Ceiling(f);
  }

  /// <summary>The host sets the frame time and the screen size.</summary>
  public static class Time
  {
    public static float deltaTime { get; set; }
  }

  public static class Screen
  {
    public static int width { get; set; } = 1920;
    public static int height { get; set; } = 1080;
  }

  public static class Resources
  {
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live<T>();
  }
}
