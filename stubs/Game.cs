// Stand-in for the game's own classes that the plug-in uses (global namespace, as in the game). Plain: no
// physics, no networking; the host sets the input, the open windows and who owns a ZDO.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Character : MonoBehaviour
{
  public float m_health = 100f;

  public virtual bool IsDead() => m_health <= 0f;

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void Damage(HitData hit) => RPC_Damage(0L, hit);

  // In the game this travels to the owner of the victim.
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void RPC_Damage(long sender, HitData hit) => m_health -= hit.m_damage;

  public virtual void OnTargeted(bool sensed, bool alerted)
  {
  }
}

public class Player : Character
{
  public static Player m_localPlayer;

  public bool m_placeMode;

  public bool InPlaceMode() => m_placeMode;

  public void Message(MessageHud.MessageType type, string msg, int amount = 0) => System.Console.WriteLine($"[{type}] {msg}");

  public override void OnTargeted(bool sensed, bool alerted) => RPC_OnTargeted(0L, sensed, alerted);

  // In the game this travels to the player's owner, about every 0.5 s while a creature holds the player as target.
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void RPC_OnTargeted(long sender, bool sensed, bool alerted)
  {
  }
}

public class HitData
{
  public float m_damage;
  public Character m_attacker;

  public Character GetAttacker() => m_attacker;
}

public class BaseAI : MonoBehaviour
{
  [MethodImpl(MethodImplOptions.NoInlining)]
  public static bool CanSeeTarget(Transform me, Vector3 eyePoint, float viewRange, float viewAngle, bool alerted,
    bool passiveAggresive, Character target) => !target.IsDead();

  [MethodImpl(MethodImplOptions.NoInlining)]
  public static bool CanHearTarget(Transform me, float hearRange, Character target) => !target.IsDead();
}

public class ZNetView : MonoBehaviour
{
  public ZDO m_zdo;

  public ZDO GetZDO() => m_zdo;
}

public class ZDO
{
  /// <summary>This machine's peer id.</summary>
  public static long s_localPeer = 1L;

  private readonly Dictionary<string, bool> _bools = new();

  public long m_owner = s_localPeer;
  public bool m_valid = true;

  public bool IsValid() => m_valid;
  public bool IsOwner() => m_owner == s_localPeer;
  public long GetOwner() => m_owner;
  public bool GetBool(string name, bool defaultValue = false) => _bools.TryGetValue(name, out var value) ? value : defaultValue;
  public void Set(string name, bool value) => _bools[name] = value;
}

/// <summary>The input of the current frame, set by the host.</summary>
public static class ZInput
{
  public static readonly HashSet<KeyCode> s_keysDown = new();
  public static readonly HashSet<KeyCode> s_keysHeld = new();
  public static readonly HashSet<string> s_buttonsDown = new();
  public static readonly HashSet<string> s_buttonsHeld = new();
  public static readonly HashSet<string> s_buttonsUp = new();
  public static Vector2 s_leftStick;

  public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_keysDown.Contains(key);
  public static bool GetKey(KeyCode key, bool logWarning = true) => s_keysDown.Contains(key) || s_keysHeld.Contains(key);
  public static bool GetButtonDown(string name) => s_buttonsDown.Contains(name);
  public static bool GetButton(string name) => s_buttonsDown.Contains(name) || s_buttonsHeld.Contains(name);
  public static bool GetButtonUp(string name) => s_buttonsUp.Contains(name);
  public static Vector2 GetJoyLeftStick() => s_leftStick;

  /// <summary>Ends the frame: nothing is pressed, held or released.</summary>
  public static void Clear()
  {
    s_keysDown.Clear();
    s_keysHeld.Clear();
    s_buttonsDown.Clear();
    s_buttonsHeld.Clear();
    s_buttonsUp.Clear();
    s_leftStick = Vector2.zero;
  }
}

public class MessageHud : MonoBehaviour
{
  public enum MessageType
  {
    TopLeft = 1,
    Center = 2
  }
}

public class Hud : MonoBehaviour
{
  public static Hud instance;
  public static bool s_inRadial;

  public TextMeshProUGUI m_healthText;

  public static bool InRadial() => s_inRadial;

  private void Awake() => instance = this;

  private void OnDestroy() => instance = null;
}

public class Chat
{
  public static Chat instance;

  public bool m_focus;

  public bool HasFocus() => m_focus;
}

public class Console
{
  public static bool s_visible;

  public static bool IsVisible() => s_visible;
}

public class Menu
{
  public static bool s_visible;

  public static bool IsVisible() => s_visible;
}

public class TextInput
{
  public static bool s_visible;

  public static bool IsVisible() => s_visible;
}

public class InventoryGui
{
  public static bool s_visible;

  public static bool IsVisible() => s_visible;
}
