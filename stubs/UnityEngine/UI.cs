// Stand-in for the Unity engine's UI (uGUI), TextMesh Pro and the few other modules the mod names.
// Nothing is drawn: the components keep their state so that what the mod sets can be read back.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin { get => anchoredPosition - Vector2.Scale(sizeDelta, pivot); set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); } }
        public Vector2 offsetMax { get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); } }
        /// <summary>Its size is its anchors' share of its parent's size, plus sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta + (parent is RectTransform p ? Vector2.Scale(p.rect.size, anchorMax - anchorMin) : Vector2.zero);
                return new Rect(-size.x * pivot.x, -size.y * pivot.y, size.x, size.y);
            }
        }
        public enum Axis { Horizontal, Vertical }
        public enum Edge { Left, Right, Top, Bottom }
        /// <summary>
        /// The size goes straight into sizeDelta, so with stretched anchors the rect ends up larger
        /// than size; Unity subtracts the parent's anchored share so that the rect is exactly size
        /// (parent 200 wide, anchors 0 to 1, size 50: Unity sets sizeDelta.x to -150, here it sets
        /// 50 and the rect is 250).
        /// </summary>
        public void SetSizeWithCurrentAnchors(Axis axis, float size) { Vector2 s = sizeDelta; s[(int)axis] = size; sizeDelta = s; }
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin)); corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax)); corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
        internal override void CopyFrom(Transform t)
        {
            base.CopyFrom(t);
            if (t is RectTransform r) { anchorMin = r.anchorMin; anchorMax = r.anchorMax; anchoredPosition = r.anchoredPosition; sizeDelta = r.sizeDelta; pivot = r.pivot; }
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    [Flags] public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Camera worldCamera { get; set; }
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);
        /// <summary>
        /// The rect comes back as it is, with no snapping to whole pixels, unlike Unity, which
        /// aligns it to the canvas's pixel grid.
        /// </summary>
        public static Rect PixelAdjustRect(RectTransform rect, Canvas canvas) => rect.rect;
    }

    public class Font : Object { public Font() { } public Font(string name) { this.name = name; } }
}

namespace UnityEngine.Rendering { public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly } }
namespace UnityEngine.Rendering.Universal { public class UniversalAdditionalCameraData : Behaviour { } }
namespace UnityEngine.Experimental.Rendering.Universal
{
    /// <summary>Keeps a 2D camera on whole pixels of a reference resolution.</summary>
    public class PixelPerfectCamera : Behaviour
    {
        public int refResolutionX { get; set; } = 320;
        public int refResolutionY { get; set; } = 180;
    }
}
namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    /// <summary>One UI object under the pointer.</summary>
    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : EventSystems.UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => GetComponent<RectTransform>() ?? (RectTransform)transform;
        /// <summary>
        /// Image and RawImage inherit this empty body here, so neither resizes its RectTransform;
        /// in Unity they override it to match their sprite's or texture's pixel size.
        /// </summary>
        public virtual void SetNativeSize() { }
        public Vector4 raycastPadding { get; set; }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }
        public enum OriginVertical { Bottom, Top }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public class RawImage : MaskableGraphic { }
    /// <summary>A control the player can use; a copy made by Instantiate gets its own listeners (Awake copies them).</summary>
    public class Selectable : EventSystems.UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        Button owner;
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        void Awake()
        {
            if (owner != this) { var e = new ButtonClickedEvent(); e.CopyFrom(onClick); onClick = e; }
            owner = this;
        }
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f), pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f, fadeDuration = 0.1f
        };
    }

    public class Shadow : EventSystems.UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
    }

    public class Outline : Shadow { }

    public class Toggle : Selectable
    {
        public class ToggleEvent : Events.UnityEvent<bool> { }
        Toggle owner;
        bool _isOn;
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public bool isOn { get => _isOn; set { if (_isOn == value) return; _isOn = value; onValueChanged.Invoke(value); } }
        public void SetIsOnWithoutNotify(bool value) => _isOn = value;
        void Awake()
        {
            if (owner != null && owner != this) { var e = new ToggleEvent(); e.CopyFrom(onValueChanged); onValueChanged = e; }
            owner = this;
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : Events.UnityEvent<float> { }
        Slider owner;
        float _value;
        /// <summary>
        /// Changing minValue or maxValue here leaves value where it is, even outside the new range;
        /// Unity re-clamps value as soon as either limit moves.
        /// </summary>
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        float Clamp(float v) { v = Mathf.Clamp(v, minValue, maxValue); return wholeNumbers ? Mathf.Round(v) : v; }
        public float value { get => _value; set { float v = Clamp(value); if (v == _value) return; _value = v; onValueChanged.Invoke(v); } }
        public void SetValueWithoutNotify(float value) => _value = Clamp(value);
        void Awake()
        {
            if (owner != null && owner != this) { var e = new SliderEvent(); e.CopyFrom(onValueChanged); onValueChanged = e; }
            owner = this;
        }
    }

    public class ScrollRect : EventSystems.UIBehaviour
    {
        public bool vertical { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public RectTransform viewport { get; set; }
    }
}


namespace TMPro
{
    using System.Collections.Generic;
    using UnityEngine;
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, Midline = 4098, MidlineLeft = 4097, MidlineRight = 4100, CenterGeoAligned = 546, Justified = 520, Flush = 528 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public enum AtlasPopulationMode { Static, Dynamic }

    public class TMP_FontAsset : ScriptableObject
    {
        public AtlasPopulationMode atlasPopulationMode { get; set; } = AtlasPopulationMode.Dynamic;
        /// <summary>
        /// The font argument is ignored: the new asset has no characters and no material, whereas
        /// TextMesh Pro builds a dynamic asset from that font.
        /// </summary>
        public static TMP_FontAsset CreateFontAsset(Font font) => CreateInstance<TMP_FontAsset>();
        public Material material { get; set; }
        public System.Collections.Generic.List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new System.Collections.Generic.List<TMP_FontAsset>();
        public string characters = "";
        /// <summary>
        /// tryAddCharacter is ignored, so a dynamic asset never gains a missing character here;
        /// TextMesh Pro can add the glyph from the source font when asked to.
        /// </summary>
        public bool HasCharacter(char c, bool searchFallbacks = false, bool tryAddCharacter = false) =>
            characters.IndexOf(c) >= 0 || (searchFallbacks && fallbackFontAssetTable.Exists(f => f != null && f.HasCharacter(c)));
        public FaceInfo faceInfo { get; set; }
    }

    /// <summary>A font's metrics, in points.</summary>
    public struct FaceInfo
    {
        public float pointSize { get; set; }
        public float baseline { get; set; }
        public float capLine { get; set; }
        public float ascentLine { get; set; }
        public float scale { get; set; }
    }

    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        string _text = "";
        public virtual string text { get => _text; set => _text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        /// <summary>
        /// The height is simply fontSize times the number of lines, for example 72 for "a\nb" at
        /// size 36, with no wrapping or font metrics, whereas TextMesh Pro measures the laid-out
        /// text.
        /// </summary>
        public float preferredHeight => fontSize * (1 + text.Split('\n').Length - 1);
        /// <summary>
        /// Only textInfo.characterInfo is resized; no entry is filled and nothing is laid out,
        /// whereas TextMesh Pro parses the text and fills an entry for each character.
        /// </summary>
        public void ForceMeshUpdate() => SetArraySizes(text);
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing = false) => SetArraySizes(text);
        /// <summary>Sizes the character info for the text being laid out: grown to the next power of two, never shrunk.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal virtual int SetArraySizes(string chars)
        {
            int count = chars.Length;
            if (textInfo.characterInfo.Length <= count)
                System.Array.Resize(ref textInfo.characterInfo, Mathf.NextPowerOfTwo(count + 1));
            return count;
        }
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();
        public bool extraPadding { get; set; }
        public bool isOrthographic { get; set; } = true;
    }

    public struct TMP_CharacterInfo { public char character; }
    public class TMP_TextInfo
    {
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
    }

    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }

    public class TextMeshProUGUI : TMP_Text
    {
        public HorizontalAlignmentOptions horizontalAlignment { get; set; } = HorizontalAlignmentOptions.Left;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal override int SetArraySizes(string chars) => base.SetArraySizes(chars);
    }
    public class TextMeshPro : TMP_Text
    {
        public Renderer renderer => GetComponent<Renderer>();
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal override int SetArraySizes(string chars) => base.SetArraySizes(chars);
    }

    public class TMP_Dropdown : UnityEngine.UI.Selectable
    {
        public class OptionData
        {
            public string text { get; set; }
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
        }
        public class DropdownEvent : UnityEngine.Events.UnityEvent<int> { }
        TMP_Dropdown owner;
        int _value;
        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        public void AddOptions(List<OptionData> add) => options.AddRange(add);
        public void ClearOptions() { options.Clear(); _value = 0; }
        int Clamp(int v) => options.Count == 0 ? 0 : Math.Max(0, Math.Min(options.Count - 1, v));
        public int value { get => _value; set { int v = Clamp(value); if (v == _value) return; _value = v; onValueChanged.Invoke(v); } }
        public void SetValueWithoutNotify(int value) => _value = Clamp(value);
        void Awake()
        {
            if (owner != null && owner != this) { var e = new DropdownEvent(); e.CopyFrom(onValueChanged); onValueChanged = e; options = new List<OptionData>(options); }
            owner = this;
        }
    }

    public static class TMP_Settings { public static TMP_FontAsset defaultFontAsset { get; set; } }
}

namespace Unity.VisualScripting
{
    using UnityEngine;
    public static class ComponentHolderProtocol
    {
        public static GameObject GameObject(this UnityEngine.Object uo) => uo is GameObject go ? go : uo is Component c ? c.gameObject : null;
        public static T GetOrAddComponent<T>(this UnityEngine.Object uo) where T : Component
        {
            GameObject go = uo.GameObject();
            return go.GetComponent<T>() ?? go.AddComponent<T>();
        }
        public static T AddComponent<T>(this UnityEngine.Object uo) where T : Component => uo.GameObject().AddComponent<T>();
    }


    public static class StringUtility
    {
        /// <summary>The object's text, or "(null)"; a destroyed engine object reads as null too.</summary>
        public static string ToSafeString(this object o)
        {
            if (o == null || (o is UnityEngine.Object uo && uo == null)) return "(null)";
            try { return o.ToString(); } catch (System.Exception e) { return "(" + e.GetType().Name + ")"; }
        }
        /// <summary>The text without the prefix, when it starts with it.</summary>
        public static string TrimStart(this string source, string value) =>
            value != null && value.Length > 0 && source.StartsWith(value, System.StringComparison.Ordinal) ? source.Substring(value.Length) : source;
    }

    public static class ColorUtility
    {
        /// <summary>The colour as RRGGBBAA hex digits, e.g. opaque red as "FF0000FF".</summary>
        public static string ToHexString(this Color color)
        {
            Color32 c = color;
            return $"{c.r:X2}{c.g:X2}{c.b:X2}{c.a:X2}";
        }
    }

    public static class XAttributeUtility
    {
        public static T GetAttribute<T>(this System.Reflection.MemberInfo member, bool inherit = true) where T : System.Attribute =>
            (T)System.Attribute.GetCustomAttribute(member, typeof(T), inherit);
    }

    public static class ConversionUtility
    {
        public static T ConvertTo<T>(object value) => (T)ConvertTo(value, typeof(T));
        public static object ConvertTo(object value, System.Type type)
        {
            if (value == null || type.IsInstanceOfType(value)) return value;
            if (type.IsEnum) return System.Enum.ToObject(type, value);
            if (value is System.Enum) value = System.Convert.ChangeType(value, System.Enum.GetUnderlyingType(value.GetType()));
            return System.Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

namespace UnityEngine
{
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// The padding and spacing settings are only stored and children are never arranged, whereas
    /// Unity's layout groups position and size child RectTransforms when the layout rebuilds.
    /// </summary>
    public abstract class LayoutGroup : EventSystems.UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; }
        public bool childForceExpandHeight { get; set; }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class LayoutElement : EventSystems.UIBehaviour
    {
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }

    public class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public enum Unit { Centimeters, Millimeters, Inches, Points, Picas }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float fallbackScreenDPI { get; set; } = 96f;
        public float dynamicPixelsPerUnit { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public Unit physicalUnit { get; set; } = Unit.Points;
        public float scaleFactor { get; set; } = 1f;
        public ScreenMatchMode screenMatchMode { get; set; }
        public ScaleMode uiScaleMode { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : EventSystems.UIBehaviour { }
}
