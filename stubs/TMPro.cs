// Stand-in for TextMesh Pro: font assets and the UI text component, with no rendering.
using System;
using UnityEngine;

namespace TMPro
{
  public class TMP_FontAsset : UnityEngine.Object
  {
  }

  public static class TMP_Settings
  {
    public static TMP_FontAsset defaultFontAsset { get; set; }
  }

  [Flags]
  public enum FontStyles
  {
    Normal = 0,
    Bold = 1,
    Italic = 2
  }

  public enum TextAlignmentOptions
  {
    Center
  }

  public enum TextWrappingModes
  {
    NoWrap,
    Normal
  }

  public enum TextOverflowModes
  {
    Overflow
  }

  public class TextMeshProUGUI : MonoBehaviour
  {
    public string text { get; set; } = "";
    public TMP_FontAsset font { get; set; }
    public float fontSize { get; set; } = 36f;
    public FontStyles fontStyle { get; set; }
    public Color color { get; set; } = Color.white;
    public TextAlignmentOptions alignment { get; set; }
    public TextWrappingModes textWrappingMode { get; set; }
    public TextOverflowModes overflowMode { get; set; }
    public bool raycastTarget { get; set; } = true;
    public RectTransform rectTransform => gameObject.transform;

    /// <summary>A plain estimate: each character half the font size wide, one line high.</summary>
    public Vector2 GetPreferredValues(string text) => new Vector2(text.Length * fontSize * 0.5f, fontSize * 1.2f);
  }
}
