// Stand-in for UnityEngine.UI (uGUI: Graphic, Image, Text, Button, Toggle, Slider, ScrollRect, InputField,
// Dropdown, layout groups, CanvasScaler, GraphicRaycaster ...): components hold their values and fire their
// events; nothing is drawn. Layout groups place children for real along one axis.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position; public Vector3 normal; public Vector4 tangent; public Color32 color; public Vector4 uv0, uv1, uv2, uv3;
        public static UIVertex simpleVert => new UIVertex { position = Vector3.zero, normal = Vector3.back, tangent = new Vector4(1, 0, 0, -1), color = Color.white };
    }
    public struct UICharInfo { public Vector2 cursorPos; public float charWidth; }
    public struct UILineInfo { public int startCharIdx; public int height; public float topY; public float leading; }
    public struct TextGenerationSettings
    {
        public Font font; public Color color; public int fontSize; public float lineSpacing; public bool richText; public float scaleFactor; public FontStyle fontStyle; public TextAnchor textAnchor; public bool alignByGeometry; public bool resizeTextForBestFit; public int resizeTextMinSize; public int resizeTextMaxSize; public bool updateBounds; public VerticalWrapMode verticalOverflow; public HorizontalWrapMode horizontalOverflow; public Vector2 generationExtents; public Vector2 pivot; public bool generateOutOfBounds;
    }
    /// <summary>Measures text with a fixed advance per character (no font rasterizer here).</summary>
    public sealed class TextGenerator
    {
        readonly List<UICharInfo> chars = new List<UICharInfo>(); readonly List<UILineInfo> lineInfos = new List<UILineInfo>(); readonly List<UIVertex> verts = new List<UIVertex>();
        public TextGenerator() { }
        public TextGenerator(int initialCapacity) { }
        public int characterCount => chars.Count;
        public int characterCountVisible => chars.Count;
        public int lineCount => lineInfos.Count;
        public int vertexCount => verts.Count;
        public int fontSizeUsedForBestFit { get; private set; }
        public Rect rectExtents { get; private set; }
        public IList<UICharInfo> characters => chars;
        public IList<UILineInfo> lines_ => lineInfos;
        public IList<UILineInfo> lines => lineInfos;
        public IList<UIVertex> verts_ => verts;
        public UICharInfo[] GetCharactersArray() => chars.ToArray();
        public UILineInfo[] GetLinesArray() => lineInfos.ToArray();
        public UIVertex[] GetVerticesArray() => verts.ToArray();
        public void GetCharacters(List<UICharInfo> characters) { characters.Clear(); characters.AddRange(chars); }
        public void GetLines(List<UILineInfo> l) { l.Clear(); l.AddRange(lineInfos); }
        static float Advance(TextGenerationSettings s) => Math.Max(1, s.fontSize) * 0.55f;
        public float GetPreferredWidth(string str, TextGenerationSettings settings) => (str ?? "").Split('\n').Max(l => l.Length) * Advance(settings);
        public float GetPreferredHeight(string str, TextGenerationSettings settings) => (str ?? "").Split('\n').Length * Math.Max(1, settings.fontSize) * 1.15f * Math.Max(settings.lineSpacing, 1f);
        public bool PopulateWithErrors(string str, TextGenerationSettings settings, GameObject context) => Populate(str, settings);
        public bool Populate(string str, TextGenerationSettings settings)
        {
            chars.Clear(); lineInfos.Clear(); verts.Clear(); str = str ?? ""; fontSizeUsedForBestFit = settings.fontSize;
            float adv = Advance(settings), lh = Math.Max(1, settings.fontSize) * 1.15f; float x = 0, y = 0; lineInfos.Add(new UILineInfo { startCharIdx = 0, height = (int)lh, topY = 0 });
            for (int i = 0; i < str.Length; i++)
            {
                chars.Add(new UICharInfo { cursorPos = new Vector2(x, y), charWidth = adv });
                if (str[i] == '\n') { x = 0; y -= lh; lineInfos.Add(new UILineInfo { startCharIdx = i + 1, height = (int)lh, topY = y }); } else x += adv;
            }
            chars.Add(new UICharInfo { cursorPos = new Vector2(x, y), charWidth = 0 });
            rectExtents = new Rect(0, y - lh, GetPreferredWidth(str, settings), -y + lh);
            return true;
        }
        public void Invalidate() { chars.Clear(); lineInfos.Clear(); verts.Clear(); }
    }
}

namespace UnityEngine.UI
{
    public enum CanvasUpdate { Prelayout, Layout, PostLayout, PreRender, LatePreRender, MaxUpdateValue }
    public interface ICanvasElement { void Rebuild(CanvasUpdate executing); Transform transform { get; } void LayoutComplete(); void GraphicUpdateComplete(); bool IsDestroyed(); }
    public class CanvasUpdateRegistry
    {
        public static CanvasUpdateRegistry instance { get; } = new CanvasUpdateRegistry();
        public static void RegisterCanvasElementForLayoutRebuild(ICanvasElement element) { }
        public static bool TryRegisterCanvasElementForLayoutRebuild(ICanvasElement element) => true;
        public static void RegisterCanvasElementForGraphicRebuild(ICanvasElement element) { }
        public static bool TryRegisterCanvasElementForGraphicRebuild(ICanvasElement element) => true;
        public static void UnRegisterCanvasElementForRebuild(ICanvasElement element) { }
        public static bool IsRebuildingLayout() => false;
        public static bool IsRebuildingGraphics() => false;
    }
    public interface IMaskable { void RecalculateMasking(); }
    public interface IClippable { GameObject gameObject { get; } void RecalculateClipping(); RectTransform rectTransform { get; } void Cull(Rect clipRect, bool validRect); void SetClipRect(Rect value, bool validRect); void SetClipSoftness(Vector2 clipSoftness); }
    public interface IClipper { void PerformClipping(); }
    public interface IMaterialModifier { Material GetModifiedMaterial(Material baseMaterial); }
    public interface IMeshModifier { void ModifyMesh(Mesh mesh); void ModifyMesh(VertexHelper verts); }
    public interface ILayoutElement { void CalculateLayoutInputHorizontal(); void CalculateLayoutInputVertical(); float minWidth { get; } float preferredWidth { get; } float flexibleWidth { get; } float minHeight { get; } float preferredHeight { get; } float flexibleHeight { get; } int layoutPriority { get; } }
    public interface ILayoutController { void SetLayoutHorizontal(); void SetLayoutVertical(); }
    public interface ILayoutGroup : ILayoutController { }
    public interface ILayoutSelfController : ILayoutController { }
    public interface ILayoutIgnorer { bool ignoreLayout { get; } }

    public class VertexHelper : IDisposable
    {
        readonly List<UIVertex> verts = new List<UIVertex>(); readonly List<int> indices = new List<int>();
        public VertexHelper() { }
        public VertexHelper(Mesh m) { }
        public int currentVertCount => verts.Count;
        public int currentIndexCount => indices.Count;
        public void Clear() { verts.Clear(); indices.Clear(); }
        public void Dispose() => Clear();
        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = verts[i];
        public void SetUIVertex(UIVertex vertex, int i) => verts[i] = vertex;
        public void FillMesh(Mesh mesh) { mesh.Clear(); mesh.vertices = verts.Select(v => v.position).ToArray(); mesh.triangles = indices.ToArray(); }
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => verts.Add(new UIVertex { position = position, color = color, uv0 = uv0, normal = Vector3.back, tangent = new Vector4(1, 0, 0, -1) });
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector3 normal, Vector4 tangent) => verts.Add(new UIVertex { position = position, color = color, uv0 = uv0, uv1 = uv1, normal = normal, tangent = tangent });
        public void AddVert(UIVertex v) => verts.Add(v);
        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
        public void AddUIVertexQuad(UIVertex[] verts) { int s = currentVertCount; foreach (var v in verts) AddVert(v); AddTriangle(s, s + 1, s + 2); AddTriangle(s + 2, s + 3, s); }
        public void AddUIVertexStream(List<UIVertex> verts, List<int> indices) { this.verts.AddRange(verts); this.indices.AddRange(indices); }
        public void AddUIVertexTriangleStream(List<UIVertex> verts) { int s = currentVertCount; this.verts.AddRange(verts); for (int i = 0; i < verts.Count; i++) indices.Add(s + i); }
        public void GetUIVertexStream(List<UIVertex> stream) { stream.Clear(); foreach (var i in indices) stream.Add(verts[i]); }
    }

    public abstract class Graphic : UIBehaviour, ICanvasElement
    {
        protected static Material s_DefaultUI;
        protected static Texture2D s_WhiteTexture;
        public static Material defaultGraphicMaterial => s_DefaultUI ?? (s_DefaultUI = Canvas.GetDefaultCanvasMaterial());
        protected Color m_Color = Color.white;
        protected Material m_Material;
        protected bool m_RaycastTarget = true;
        public virtual Color color { get => m_Color; set { if (m_Color != value) { m_Color = value; SetVerticesDirty(); } } }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public Vector4 raycastPadding { get; set; }
        public int depth => 0;
        public RectTransform rectTransform => transform as RectTransform ?? (RectTransform)gameObject.AddComponent(typeof(RectTransform));
        public Canvas canvas => GetComponentInParent<Canvas>();
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
        public virtual Material defaultMaterial => defaultGraphicMaterial;
        public virtual Material material { get => m_Material ?? defaultMaterial; set => m_Material = value; }
        public virtual Material materialForRendering => material;
        public virtual Texture mainTexture => s_WhiteTexture ?? (s_WhiteTexture = Texture2D.whiteTexture);
        public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
        public virtual void SetLayoutDirty() { }
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        public void SetRaycastDirty() { }
        public virtual void Rebuild(CanvasUpdate update) { if (update == CanvasUpdate.PreRender) { var vh = new VertexHelper(); OnPopulateMesh(vh); } }
        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = GetPixelAdjustedRect(); vh.Clear(); Color32 c = color;
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0f, 0f)); vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1f, 1f)); vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2); vh.AddTriangle(2, 3, 0);
        }
        protected virtual void UpdateGeometry() { }
        protected virtual void UpdateMaterial() { }
        public virtual void SetNativeSize() { }
        public virtual bool Raycast(Vector2 sp, Camera eventCamera) => isActiveAndEnabled;
        public Vector2 PixelAdjustPoint(Vector2 point) => point;
        public Rect GetPixelAdjustedRect() => rectTransform.rect;
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha, true);
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB) { canvasRenderer.SetColor(useAlpha ? targetColor : new Color(targetColor.r, targetColor.g, targetColor.b, canvasRenderer.GetColor().a)); }
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { canvasRenderer.SetAlpha(alpha); }
        public void RegisterDirtyLayoutCallback(UnityAction action) { }
        public void UnregisterDirtyLayoutCallback(UnityAction action) { }
        public void RegisterDirtyVerticesCallback(UnityAction action) { }
        public void UnregisterDirtyVerticesCallback(UnityAction action) { }
        public void RegisterDirtyMaterialCallback(UnityAction action) { }
        public void UnregisterDirtyMaterialCallback(UnityAction action) { }
        public virtual void OnCullingChanged() { }
        protected override void OnEnable() { base.OnEnable(); GraphicRegistry.Register(this); }
        protected override void OnDisable() { GraphicRegistry.Unregister(this); base.OnDisable(); }
        Transform ICanvasElement.transform => transform;
    }
    public static class GraphicRegistry
    {
        static readonly List<Graphic> graphics = new List<Graphic>();
        internal static void Register(Graphic g) { if (!graphics.Contains(g)) graphics.Add(g); }
        internal static void Unregister(Graphic g) => graphics.Remove(g);
        public static IList<Graphic> GetGraphicsForCanvas(Canvas canvas) => graphics.Where(g => g != null && g.canvas == canvas).ToList();
        public static IList<Graphic> GetRaycastableGraphicsForCanvas(Canvas canvas) => GetGraphicsForCanvas(canvas).Where(g => g.raycastTarget).ToList();
        public static void RegisterGraphicForCanvas(Canvas c, Graphic graphic) => Register(graphic);
        public static void UnregisterGraphicForCanvas(Canvas c, Graphic graphic) => Unregister(graphic);
    }
    public abstract class MaskableGraphic : Graphic, IClippable, IMaskable, IMaterialModifier
    {
        [Serializable] public class CullStateChangedEvent : UnityEvent<bool> { }
        public CullStateChangedEvent onCullStateChanged { get; set; } = new CullStateChangedEvent();
        public bool maskable { get; set; } = true;
        public bool isMaskingGraphic { get; set; }
        public virtual Material GetModifiedMaterial(Material baseMaterial) => baseMaterial;
        public virtual void Cull(Rect clipRect, bool validRect) { }
        public virtual void SetClipRect(Rect clipRect, bool validRect) { }
        public virtual void SetClipSoftness(Vector2 clipSoftness) { }
        public virtual void RecalculateClipping() { }
        public virtual void RecalculateMasking() { }
    }

    public class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }
        public enum OriginVertical { Bottom, Top }
        public enum Origin90 { BottomLeft, TopLeft, TopRight, BottomRight }
        public enum Origin180 { Bottom, Left, Top, Right }
        public enum Origin360 { Bottom, Right, Top, Left }
        Sprite m_Sprite;
        public Sprite sprite { get => m_Sprite; set { if (m_Sprite != value) { m_Sprite = value; SetAllDirty(); } } }
        public Sprite overrideSprite { get => activeSprite; set => m_OverrideSprite = value; }
        Sprite m_OverrideSprite;
        Sprite activeSprite => m_OverrideSprite ?? m_Sprite;
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        float m_FillAmount = 1f;
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public float alphaHitTestMinimumThreshold { get; set; }
        public bool useSpriteMesh { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public float pixelsPerUnit => activeSprite != null ? activeSprite.pixelsPerUnit / 100f * pixelsPerUnitMultiplier : 1f;
        public bool hasBorder => activeSprite != null && activeSprite.border.sqrMagnitude > 0f;
        public override Texture mainTexture => activeSprite != null ? activeSprite.texture : base.mainTexture;
        public override void SetNativeSize() { if (activeSprite != null) { rectTransform.anchorMax = rectTransform.anchorMin; rectTransform.sizeDelta = new Vector2(activeSprite.rect.width / pixelsPerUnit, activeSprite.rect.height / pixelsPerUnit); } }
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0;
        public virtual float preferredWidth => activeSprite == null ? 0 : activeSprite.rect.width / pixelsPerUnit;
        public virtual float flexibleWidth => -1;
        public virtual float minHeight => 0;
        public virtual float preferredHeight => activeSprite == null ? 0 : activeSprite.rect.height / pixelsPerUnit;
        public virtual float flexibleHeight => -1;
        public virtual int layoutPriority => 0;
        public virtual bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera) => true;
        public void DisableSpriteOptimizations() { }
    }
    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
        public override Texture mainTexture => texture ?? base.mainTexture;
        public override void SetNativeSize() { if (texture != null) rectTransform.sizeDelta = new Vector2(texture.width * uvRect.width, texture.height * uvRect.height); }
    }
    [Serializable]
    public class FontData
    {
        public static FontData defaultFontData => new FontData { fontSize = 14, lineSpacing = 1f, fontStyle = FontStyle.Normal, bestFit = false, minSize = 10, maxSize = 40, alignment = TextAnchor.UpperLeft, horizontalOverflow = HorizontalWrapMode.Wrap, verticalOverflow = VerticalWrapMode.Truncate, richText = true, alignByGeometry = false };
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool bestFit { get; set; }
        public int minSize { get; set; }
        public int maxSize { get; set; }
        public TextAnchor alignment { get; set; }
        public bool alignByGeometry { get; set; }
        public bool richText { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public float lineSpacing { get; set; }
    }
    public class Text : MaskableGraphic, ILayoutElement
    {
        /// <summary>The project's fork: right-to-left shaping hooks set while an RTL language is on (held; text passes through).</summary>
        public static Func<string, string> RTLConvertCallback;
        public static Func<string, float, FontData, string> RTLWrapConvertCallback;
        protected string m_Text = "";
        readonly FontData m_FontData = FontData.defaultFontData;
        TextGenerator m_Cache, m_CacheForLayout;
        public TextGenerator cachedTextGenerator => m_Cache ?? (m_Cache = new TextGenerator());
        public TextGenerator cachedTextGeneratorForLayout => m_CacheForLayout ?? (m_CacheForLayout = new TextGenerator());
        public virtual string text { get => m_Text; set { value = value ?? ""; if (m_Text != value) { m_Text = value; SetVerticesDirty(); SetLayoutDirty(); } } }
        public Font font { get => m_FontData.font; set => m_FontData.font = value; }
        public int fontSize { get => m_FontData.fontSize; set => m_FontData.fontSize = value; }
        public FontStyle fontStyle { get => m_FontData.fontStyle; set => m_FontData.fontStyle = value; }
        public bool resizeTextForBestFit { get => m_FontData.bestFit; set => m_FontData.bestFit = value; }
        public int resizeTextMinSize { get => m_FontData.minSize; set => m_FontData.minSize = value; }
        public int resizeTextMaxSize { get => m_FontData.maxSize; set => m_FontData.maxSize = value; }
        public TextAnchor alignment { get => m_FontData.alignment; set => m_FontData.alignment = value; }
        public bool alignByGeometry { get => m_FontData.alignByGeometry; set => m_FontData.alignByGeometry = value; }
        public bool supportRichText { get => m_FontData.richText; set => m_FontData.richText = value; }
        public HorizontalWrapMode horizontalOverflow { get => m_FontData.horizontalOverflow; set => m_FontData.horizontalOverflow = value; }
        public VerticalWrapMode verticalOverflow { get => m_FontData.verticalOverflow; set => m_FontData.verticalOverflow = value; }
        public float lineSpacing { get => m_FontData.lineSpacing; set => m_FontData.lineSpacing = value; }
        public float pixelsPerUnit => canvas != null ? canvas.scaleFactor : 1f;
        public override Texture mainTexture => font?.material?.mainTexture ?? base.mainTexture;
        public TextGenerationSettings GetGenerationSettings(Vector2 extents) => new TextGenerationSettings { generationExtents = extents, font = font, fontSize = fontSize, fontStyle = fontStyle, lineSpacing = lineSpacing, richText = supportRichText, textAnchor = alignment, color = color, scaleFactor = pixelsPerUnit, horizontalOverflow = horizontalOverflow, verticalOverflow = verticalOverflow, resizeTextForBestFit = resizeTextForBestFit, resizeTextMinSize = resizeTextMinSize, resizeTextMaxSize = resizeTextMaxSize, pivot = rectTransform.pivot, updateBounds = false };
        public static Vector2 GetTextAnchorPivot(TextAnchor anchor) { int i = (int)anchor; return new Vector2((i % 3) * 0.5f, 1f - (i / 3) * 0.5f); }
        public void FontTextureChanged() { }
        /// <summary>The text that is laid out; a derived text can shorten or rewrite it.</summary>
        protected virtual string TextProcessing(string value, TextGenerationSettings settings) => value;
        protected override void OnPopulateMesh(VertexHelper toFill) { var settings = GetGenerationSettings(rectTransform.rect.size); cachedTextGenerator.Populate(TextProcessing(m_Text, settings), settings); base.OnPopulateMesh(toFill); }
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0;
        public virtual float preferredWidth => cachedTextGeneratorForLayout.GetPreferredWidth(m_Text, GetGenerationSettings(Vector2.zero)) / pixelsPerUnit;
        public virtual float flexibleWidth => -1;
        public virtual float minHeight => 0;
        public virtual float preferredHeight => cachedTextGeneratorForLayout.GetPreferredHeight(m_Text, GetGenerationSettings(new Vector2(rectTransform.rect.size.x, 0))) / pixelsPerUnit;
        public virtual float flexibleHeight => -1;
        public virtual int layoutPriority => 0;
    }
    public class Outline : Shadow { }
    public class PositionAsUV1 : BaseMeshEffect { public override void ModifyMesh(VertexHelper vh) { } }
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
        public override void ModifyMesh(VertexHelper vh) { }
    }
    public abstract class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        public Graphic graphic => GetComponent<Graphic>();
        public virtual void ModifyMesh(Mesh mesh) { }
        public abstract void ModifyMesh(VertexHelper vh);
    }

    [Serializable]
    public struct ColorBlock : IEquatable<ColorBlock>
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock { normalColor = new Color32(255, 255, 255, 255), highlightedColor = new Color32(245, 245, 245, 255), pressedColor = new Color32(200, 200, 200, 255), selectedColor = new Color32(245, 245, 245, 255), disabledColor = new Color32(200, 200, 200, 128), colorMultiplier = 1f, fadeDuration = 0.1f };
        public bool Equals(ColorBlock o) => normalColor == o.normalColor && highlightedColor == o.highlightedColor && pressedColor == o.pressedColor && selectedColor == o.selectedColor && disabledColor == o.disabledColor && colorMultiplier == o.colorMultiplier && fadeDuration == o.fadeDuration;
        public override bool Equals(object obj) => obj is ColorBlock c && Equals(c);
        public override int GetHashCode() => normalColor.GetHashCode();
        public static bool operator ==(ColorBlock a, ColorBlock b) => a.Equals(b);
        public static bool operator !=(ColorBlock a, ColorBlock b) => !a.Equals(b);
    }
    [Serializable] public struct SpriteState : IEquatable<SpriteState> { public Sprite highlightedSprite { get; set; } public Sprite pressedSprite { get; set; } public Sprite selectedSprite { get; set; } public Sprite disabledSprite { get; set; } public bool Equals(SpriteState o) => highlightedSprite == o.highlightedSprite && pressedSprite == o.pressedSprite && selectedSprite == o.selectedSprite && disabledSprite == o.disabledSprite; }
    [Serializable] public class AnimationTriggers { public string normalTrigger { get; set; } = "Normal"; public string highlightedTrigger { get; set; } = "Highlighted"; public string pressedTrigger { get; set; } = "Pressed"; public string selectedTrigger { get; set; } = "Selected"; public string disabledTrigger { get; set; } = "Disabled"; }
    [Serializable]
    public struct Navigation : IEquatable<Navigation>
    {
        [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public bool wrapAround { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
        public bool Equals(Navigation o) => mode == o.mode && selectOnUp == o.selectOnUp && selectOnDown == o.selectOnDown && selectOnLeft == o.selectOnLeft && selectOnRight == o.selectOnRight;
    }

    public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }
        protected static Selectable[] s_Selectables = new Selectable[10];
        protected static int s_SelectableCount;
        static readonly List<Selectable> all = new List<Selectable>();
        public static Selectable[] allSelectablesArray => all.ToArray();
        public static int allSelectableCount => all.Count;
        public static int AllSelectablesNoAlloc(Selectable[] selectables) { int n = Math.Min(selectables.Length, all.Count); for (int i = 0; i < n; i++) selectables[i] = all[i]; return n; }
        bool m_Interactable = true; bool m_GroupsAllowInteraction = true;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public SpriteState spriteState { get; set; }
        public AnimationTriggers animationTriggers { get; set; } = new AnimationTriggers();
        public Graphic targetGraphic { get; set; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        public Animator animator => GetComponent<Animator>();
        public bool interactable { get => m_Interactable; set { if (m_Interactable != value) { m_Interactable = value; if (!value && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject) EventSystem.current.SetSelectedGameObject(null); OnSetProperty(); } } }
        protected bool isPointerInside { get; set; }
        protected bool isPointerDown { get; set; }
        protected bool hasSelection { get; set; }
        protected SelectionState currentSelectionState => !IsInteractable() ? SelectionState.Disabled : isPointerDown ? SelectionState.Pressed : hasSelection ? SelectionState.Selected : isPointerInside ? SelectionState.Highlighted : SelectionState.Normal;
        protected override void Awake() { base.Awake(); if (targetGraphic == null) targetGraphic = GetComponent<Graphic>(); }
        protected override void OnEnable() { base.OnEnable(); all.Add(this); OnSetProperty(); }
        protected override void OnDisable() { all.Remove(this); isPointerDown = false; isPointerInside = false; hasSelection = false; base.OnDisable(); }
        protected override void OnCanvasGroupChanged() { var g = true; for (var t = transform; t != null; t = t.parent) { var cg = t.GetComponent<CanvasGroup>(); if (cg != null && cg.enabled) { if (!cg.interactable) { g = false; break; } if (cg.ignoreParentGroups) break; } } m_GroupsAllowInteraction = g; OnSetProperty(); }
        public virtual bool IsInteractable() => m_GroupsAllowInteraction && m_Interactable;
        void OnSetProperty() => DoStateTransition(currentSelectionState, false);
        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
            if (transition == Transition.ColorTint && targetGraphic != null)
            {
                Color c; switch (state) { case SelectionState.Highlighted: c = colors.highlightedColor; break; case SelectionState.Pressed: c = colors.pressedColor; break; case SelectionState.Selected: c = colors.selectedColor; break; case SelectionState.Disabled: c = colors.disabledColor; break; default: c = colors.normalColor; break; }
                targetGraphic.CrossFadeColor(c * colors.colorMultiplier, instant ? 0f : colors.fadeDuration, true, true);
            }
        }
        protected void UpdateSelectionState(BaseEventData eventData) { }
        protected void InstantClearState() { isPointerInside = false; isPointerDown = false; hasSelection = false; DoStateTransition(SelectionState.Normal, true); }
        protected bool IsHighlighted() => IsActive() && IsInteractable() && isPointerInside && !isPointerDown && !hasSelection;
        protected bool IsPressed() => IsActive() && IsInteractable() && isPointerDown;
        public virtual Selectable FindSelectable(Vector3 dir) => null;
        public virtual Selectable FindSelectableOnLeft() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnLeft : null;
        public virtual Selectable FindSelectableOnRight() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnRight : null;
        public virtual Selectable FindSelectableOnUp() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnUp : null;
        public virtual Selectable FindSelectableOnDown() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnDown : null;
        public virtual void OnMove(AxisEventData eventData) { }
        public virtual void OnPointerDown(PointerEventData eventData) { if (eventData.button != PointerEventData.InputButton.Left) return; if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject, eventData); isPointerDown = true; OnSetProperty(); }
        public virtual void OnPointerUp(PointerEventData eventData) { if (eventData.button != PointerEventData.InputButton.Left) return; isPointerDown = false; OnSetProperty(); }
        public virtual void OnPointerEnter(PointerEventData eventData) { isPointerInside = true; OnSetProperty(); }
        public virtual void OnPointerExit(PointerEventData eventData) { isPointerInside = false; OnSetProperty(); }
        public virtual void OnSelect(BaseEventData eventData) { hasSelection = true; OnSetProperty(); }
        public virtual void OnDeselect(BaseEventData eventData) { hasSelection = false; OnSetProperty(); }
        public virtual void Select() { if (EventSystem.current == null || EventSystem.current.alreadySelecting) return; EventSystem.current.SetSelectedGameObject(gameObject); }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }
        void Press() { if (!IsActive() || !IsInteractable()) return; m_OnClick.Invoke(); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button != PointerEventData.InputButton.Left) return; Press(); }
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }
    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler, ICanvasElement
    {
        public enum ToggleTransition { None, Fade }
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        public ToggleTransition toggleTransition { get; set; } = ToggleTransition.Fade;
        public Graphic graphic { get; set; }
        ToggleGroup m_Group;
        public ToggleGroup group { get => m_Group; set { m_Group?.UnregisterToggle(this); m_Group = value; if (value != null && IsActive()) value.RegisterToggle(this); if (value != null && isOn && IsActive()) value.NotifyToggleOn(this); } }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        bool m_IsOn;
        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);
        void Set(bool value, bool sendCallback)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (m_Group != null && m_Group.isActiveAndEnabled && IsActive()) { if (m_IsOn || (!m_Group.AnyTogglesOn() && !m_Group.allowSwitchOff)) { m_IsOn = true; m_Group.NotifyToggleOn(this, sendCallback); } }
            if (graphic != null) graphic.canvasRenderer.SetAlpha(m_IsOn ? 1f : 0f);
            if (sendCallback) onValueChanged.Invoke(m_IsOn);
        }
        protected override void OnEnable() { base.OnEnable(); if (m_Group != null) m_Group.RegisterToggle(this); }
        protected override void OnDisable() { if (m_Group != null) m_Group.UnregisterToggle(this); base.OnDisable(); }
        void InternalToggle() { if (!IsActive() || !IsInteractable()) return; isOn = !isOn; }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button != PointerEventData.InputButton.Left) return; InternalToggle(); }
        public virtual void OnSubmit(BaseEventData eventData) => InternalToggle();
        public virtual void Rebuild(CanvasUpdate executing) { }
        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }
        Transform ICanvasElement.transform => transform;
    }
    public class ToggleGroup : UIBehaviour
    {
        protected List<Toggle> m_Toggles = new List<Toggle>();
        public bool allowSwitchOff { get; set; }
        internal void NotifyToggleOn(Toggle toggle, bool sendCallback = true) { foreach (var t in m_Toggles) { if (t == toggle) continue; if (sendCallback) t.isOn = false; else t.SetIsOnWithoutNotify(false); } }
        public void UnregisterToggle(Toggle toggle) => m_Toggles.Remove(toggle);
        public void RegisterToggle(Toggle toggle) { if (!m_Toggles.Contains(toggle)) m_Toggles.Add(toggle); }
        public void EnsureValidState() { if (!allowSwitchOff && !AnyTogglesOn() && m_Toggles.Count != 0) { m_Toggles[0].isOn = true; NotifyToggleOn(m_Toggles[0]); } }
        public bool AnyTogglesOn() => m_Toggles.Any(t => t.isOn);
        public IEnumerable<Toggle> ActiveToggles() => m_Toggles.Where(t => t.isOn);
        public Toggle GetFirstActiveToggle() => ActiveToggles().FirstOrDefault();
        public void SetAllTogglesOff(bool sendCallback = true) { var old = allowSwitchOff; allowSwitchOff = true; foreach (var t in m_Toggles.ToArray()) { if (sendCallback) t.isOn = false; else t.SetIsOnWithoutNotify(false); } allowSwitchOff = old; }
    }
    public class Slider : Selectable, IDragHandler, IInitializePotentialDragHandler, ICanvasElement
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        [Serializable] public class SliderEvent : UnityEvent<float> { }
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        float m_Min, m_Max = 1f, m_Value; bool m_Whole;
        public float minValue { get => m_Min; set { m_Min = value; Set(m_Value, true); } }
        public float maxValue { get => m_Max; set { m_Max = value; Set(m_Value, true); } }
        public bool wholeNumbers { get => m_Whole; set { m_Whole = value; Set(m_Value, true); } }
        public virtual float value { get => m_Whole ? Mathf.Round(m_Value) : m_Value; set => Set(value, true); }
        public float normalizedValue { get => Mathf.Approximately(m_Min, m_Max) ? 0 : Mathf.InverseLerp(m_Min, m_Max, value); set => value = Mathf.Lerp(m_Min, m_Max, value); }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);
        protected virtual void Set(float input, bool sendCallback)
        {
            var v = Mathf.Clamp(input, m_Min, m_Max); if (m_Whole) v = Mathf.Round(v);
            if (m_Value == v) return; m_Value = v; if (sendCallback) onValueChanged.Invoke(v);
        }
        public virtual void OnDrag(PointerEventData eventData) { }
        public virtual void OnInitializePotentialDrag(PointerEventData eventData) { eventData.useDragThreshold = false; }
        public void SetDirection(Direction direction, bool includeRectLayouts) { this.direction = direction; }
        public virtual void Rebuild(CanvasUpdate executing) { }
        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }
        Transform ICanvasElement.transform => transform;
    }
    public class Scrollbar : Selectable, IBeginDragHandler, IDragHandler, IInitializePotentialDragHandler, ICanvasElement
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        [Serializable] public class ScrollEvent : UnityEvent<float> { }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        float m_Value, m_Size = 0.2f;
        public float value { get => m_Value; set => Set(value, true); }
        public float size { get => m_Size; set => m_Size = Mathf.Clamp01(value); }
        public int numberOfSteps { get; set; }
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);
        void Set(float input, bool sendCallback) { var v = Mathf.Clamp01(input); if (m_Value == v) return; m_Value = v; if (sendCallback) onValueChanged.Invoke(v); }
        public virtual void OnBeginDrag(PointerEventData eventData) { }
        public virtual void OnDrag(PointerEventData eventData) { }
        public virtual void OnInitializePotentialDrag(PointerEventData eventData) { eventData.useDragThreshold = false; }
        public void SetDirection(Direction direction, bool includeRectLayouts) { this.direction = direction; }
        public virtual void Rebuild(CanvasUpdate executing) { }
        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }
        Transform ICanvasElement.transform => transform;
    }
    public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IEndDragHandler, IDragHandler, IScrollHandler, ICanvasElement, ILayoutElement, ILayoutGroup
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }
        public RectTransform content { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float elasticity { get; set; } = 0.1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public RectTransform viewport { get; set; }
        public Scrollbar horizontalScrollbar { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility horizontalScrollbarVisibility { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public float horizontalScrollbarSpacing { get; set; }
        public float verticalScrollbarSpacing { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        public Vector2 velocity { get; set; }
        protected RectTransform viewRect => viewport ?? (RectTransform)transform;
        protected Bounds m_ContentBounds, m_ViewBounds;
        Vector2 m_Normalized = new Vector2(0, 1);
        public Vector2 normalizedPosition { get => m_Normalized; set { SetNormalizedPosition(value.x, 0); SetNormalizedPosition(value.y, 1); } }
        public float horizontalNormalizedPosition { get => m_Normalized.x; set => SetNormalizedPosition(value, 0); }
        public float verticalNormalizedPosition { get => m_Normalized.y; set => SetNormalizedPosition(value, 1); }
        protected virtual void SetNormalizedPosition(float value, int axis)
        {
            if (m_Normalized[axis] == value) return; m_Normalized[axis] = value;
            if (content != null) { var vr = viewRect.rect.size; var cs = content.rect.size; var hidden = cs[axis] - vr[axis]; var ap = content.anchoredPosition; ap[axis] = axis == 0 ? -value * Math.Max(0, hidden) : (1 - value) * Math.Max(0, hidden); content.anchoredPosition = ap; }
            onValueChanged.Invoke(m_Normalized);
        }
        protected virtual void SetContentAnchoredPosition(Vector2 position) { if (content != null) content.anchoredPosition = position; }
        public virtual void StopMovement() { velocity = Vector2.zero; }
        public virtual void OnScroll(PointerEventData data) { }
        public virtual void OnInitializePotentialDrag(PointerEventData eventData) { velocity = Vector2.zero; }
        public virtual void OnBeginDrag(PointerEventData eventData) { }
        public virtual void OnEndDrag(PointerEventData eventData) { }
        public virtual void OnDrag(PointerEventData eventData) { }
        protected virtual void LateUpdate() { }
        protected void UpdateBounds() { }
        protected void SetDirty() { }
        protected void SetDirtyCaching() { }
        protected void UpdatePrevData() { }
        public virtual void Rebuild(CanvasUpdate executing) { }
        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => -1;
        public virtual float preferredWidth => -1;
        public virtual float flexibleWidth => -1;
        public virtual float minHeight => -1;
        public virtual float preferredHeight => -1;
        public virtual float flexibleHeight => -1;
        public virtual int layoutPriority => -1;
        public virtual void SetLayoutHorizontal() { }
        public virtual void SetLayoutVertical() { }
        Transform ICanvasElement.transform => transform;
    }
    public class Mask : UIBehaviour, IMaterialModifier
    {
        public bool showMaskGraphic { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
        public Graphic graphic => GetComponent<Graphic>();
        public virtual bool MaskEnabled() => IsActive() && graphic != null;
        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => true;
        public virtual Material GetModifiedMaterial(Material baseMaterial) => baseMaterial;
    }
    public class RectMask2D : UIBehaviour, IClipper
    {
        public Vector4 padding { get; set; }
        public Vector2Int softness { get; set; }
        public Rect canvasRect => rectTransform.rect;
        public RectTransform rectTransform => (RectTransform)transform;
        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera);
        public virtual void PerformClipping() { }
        public void AddClippable(IClippable clippable) { }
        public void RemoveClippable(IClippable clippable) { }
    }

    public class GraphicRaycaster : BaseRaycaster
    {
        public enum BlockingObjects { None, TwoD, ThreeD, All }
        public bool ignoreReversedGraphics { get; set; } = true;
        public BlockingObjects blockingObjects { get; set; }
        public LayerMask blockingMask { get; set; } = -1;
        public override Camera eventCamera { get { var c = GetComponent<Canvas>(); return c == null || c.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.worldCamera; } }
        public override int sortOrderPriority => GetComponent<Canvas>()?.sortingOrder ?? 0;
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var canvas = GetComponent<Canvas>(); if (canvas == null) return;
            foreach (var g in GraphicRegistry.GetRaycastableGraphicsForCanvas(canvas))
                if (g.isActiveAndEnabled && RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, eventData.position, eventCamera) && g.Raycast(eventData.position, eventCamera))
                    resultAppendList.Add(new RaycastResult { gameObject = g.gameObject, module = this, screenPosition = eventData.position, depth = g.depth });
        }
    }
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public enum Unit { Centimeters, Millimeters, Inches, Points, Picas }
        public ScaleMode uiScaleMode { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;
        public float scaleFactor { get; set; } = 1f;
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public Unit physicalUnit { get; set; } = Unit.Points;
        public float fallbackScreenDPI { get; set; } = 96;
        public float defaultSpriteDPI { get; set; } = 96;
        public float dynamicPixelsPerUnit { get; set; } = 1;
        protected virtual void Update() { Handle(); }
        protected virtual void Handle() { var c = GetComponent<Canvas>(); if (c != null && uiScaleMode == ScaleMode.ConstantPixelSize) c.scaleFactor = scaleFactor; }
        protected virtual void HandleConstantPixelSize() { }
        protected virtual void HandleScaleWithScreenSize() { }
        protected void SetScaleFactor(float s) { var c = GetComponent<Canvas>(); if (c != null) c.scaleFactor = s; }
    }

    public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        public virtual bool ignoreLayout { get; set; }
        public virtual float minWidth { get; set; } = -1;
        public virtual float minHeight { get; set; } = -1;
        public virtual float preferredWidth { get; set; } = -1;
        public virtual float preferredHeight { get; set; } = -1;
        public virtual float flexibleWidth { get; set; } = -1;
        public virtual float flexibleHeight { get; set; } = -1;
        public virtual int layoutPriority { get; set; } = 1;
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        protected void SetDirty() { }
    }
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
    {
        protected RectOffset m_Padding = new RectOffset();
        public RectOffset padding { get => m_Padding; set => m_Padding = value; }
        protected TextAnchor m_ChildAlignment;
        public TextAnchor childAlignment { get => m_ChildAlignment; set => m_ChildAlignment = value; }
        protected RectTransform rectTransform => (RectTransform)transform;
        protected List<RectTransform> rectChildren
        {
            get
            {
                var l = new List<RectTransform>();
                for (int i = 0; i < transform.childCount; i++) { var c = transform.GetChild(i) as RectTransform; if (c == null || !c.gameObject.activeInHierarchy) continue; var ig = c.GetComponent<ILayoutIgnorer>(); if (ig != null && ig.ignoreLayout) continue; l.Add(c); }
                return l;
            }
        }
        readonly Vector2[] m_Total = new Vector2[3];
        public virtual void CalculateLayoutInputHorizontal() { }
        public abstract void CalculateLayoutInputVertical();
        public virtual float minWidth => m_Total[0].x;
        public virtual float preferredWidth => m_Total[1].x;
        public virtual float flexibleWidth => m_Total[2].x;
        public virtual float minHeight => m_Total[0].y;
        public virtual float preferredHeight => m_Total[1].y;
        public virtual float flexibleHeight => m_Total[2].y;
        public virtual int layoutPriority => 0;
        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();
        protected float GetTotalMinSize(int axis) => m_Total[0][axis];
        protected float GetTotalPreferredSize(int axis) => m_Total[1][axis];
        protected float GetTotalFlexibleSize(int axis) => m_Total[2][axis];
        protected void SetLayoutInputForAxis(float totalMin, float totalPreferred, float totalFlexible, int axis) { m_Total[0][axis] = totalMin; m_Total[1][axis] = totalPreferred; m_Total[2][axis] = totalFlexible; }
        protected float GetStartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float req = requiredSpaceWithoutPadding + (axis == 0 ? padding.horizontal : padding.vertical); float avail = rectTransform.rect.size[axis]; float surplus = avail - req;
            float align = axis == 0 ? ((int)childAlignment % 3) * 0.5f : ((int)childAlignment / 3) * 0.5f;
            return (axis == 0 ? padding.left : padding.top) + surplus * align;
        }
        protected float GetAlignmentOnAxis(int axis) => axis == 0 ? ((int)childAlignment % 3) * 0.5f : ((int)childAlignment / 3) * 0.5f;
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos) => SetChildAlongAxisWithScale(rect, axis, pos, 1f);
        protected void SetChildAlongAxisWithScale(RectTransform rect, int axis, float pos, float scaleFactor)
        {
            if (rect == null) return; var ap = rect.anchoredPosition; ap[axis] = axis == 0 ? pos + rect.sizeDelta[axis] * rect.pivot[axis] * scaleFactor : -pos - rect.sizeDelta[axis] * (1f - rect.pivot[axis]) * scaleFactor; rect.anchoredPosition = ap;
        }
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size) => SetChildAlongAxisWithScale(rect, axis, pos, size, 1f);
        protected void SetChildAlongAxisWithScale(RectTransform rect, int axis, float pos, float size, float scaleFactor)
        {
            if (rect == null) return; var sd = rect.sizeDelta; sd[axis] = size; rect.sizeDelta = sd; SetChildAlongAxisWithScale(rect, axis, pos, scaleFactor);
        }
        protected void SetDirty() { }
        protected void SetProperty<T>(ref T currentValue, T newValue) { if (!EqualityComparer<T>.Default.Equals(currentValue, newValue)) { currentValue = newValue; SetDirty(); } }
        protected override void OnRectTransformDimensionsChange() { }
        protected virtual void OnTransformChildrenChanged() { }
    }
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childScaleWidth { get; set; }
        public bool childScaleHeight { get; set; }
        public bool reverseArrangement { get; set; }
        protected void CalcAlongAxis(int axis, bool isVertical)
        {
            float pad = axis == 0 ? padding.horizontal : padding.vertical; bool along = (axis == 1) == isVertical; float tmin = pad, tpref = pad, tflex = 0; var ch = rectChildren;
            foreach (var c in ch) { var p = LayoutUtility.GetPreferredSize(c, axis); var m = LayoutUtility.GetMinSize(c, axis); if (along) { tmin += m + spacing; tpref += p + spacing; } else { tmin = Math.Max(m + pad, tmin); tpref = Math.Max(p + pad, tpref); } }
            if (along && ch.Count > 0) { tmin -= spacing; tpref -= spacing; }
            SetLayoutInputForAxis(tmin, Math.Max(tmin, tpref), tflex, axis);
        }
        protected void SetChildrenAlongAxis(int axis, bool isVertical)
        {
            bool along = (axis == 1) == isVertical; float pos = axis == 0 ? padding.left : padding.top; var ch = rectChildren; if (reverseArrangement) ch.Reverse();
            foreach (var c in ch)
            {
                var size = (axis == 0 ? childControlWidth : childControlHeight) ? LayoutUtility.GetPreferredSize(c, axis) : c.sizeDelta[axis];
                if (along) { SetChildAlongAxis(c, axis, pos, size); pos += size + spacing; } else SetChildAlongAxis(c, axis, GetStartOffset(axis, size), size);
            }
        }
    }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal() => CalcAlongAxis(0, false);
        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, false);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, false);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, false);
    }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal() => CalcAlongAxis(0, true);
        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, true);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, true);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, true);
    }
    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft, UpperRight, LowerLeft, LowerRight }
        public enum Axis { Horizontal, Vertical }
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Corner startCorner { get; set; }
        public Axis startAxis { get; set; }
        public Vector2 cellSize { get; set; } = new Vector2(100, 100);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
        public override void CalculateLayoutInputVertical() { }
        public override void SetLayoutHorizontal() { }
        public override void SetLayoutVertical() { }
    }
    public class ContentSizeFitter : UIBehaviour, ILayoutSelfController
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
        public virtual void SetLayoutHorizontal() { Fit(0, horizontalFit); }
        public virtual void SetLayoutVertical() { Fit(1, verticalFit); }
        void Fit(int axis, FitMode m) { if (m == FitMode.Unconstrained) return; var rt = (RectTransform)transform; rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, m == FitMode.MinSize ? LayoutUtility.GetMinSize(rt, axis) : LayoutUtility.GetPreferredSize(rt, axis)); }
        protected void SetDirty() { }
    }
    public class AspectRatioFitter : UIBehaviour, ILayoutSelfController
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1;
        public virtual void SetLayoutHorizontal() { }
        public virtual void SetLayoutVertical() { }
        public bool IsComponentValidOnObject() => true;
        public bool IsAspectModeValid() => true;
    }
    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            foreach (var c in layoutRoot.GetComponentsInChildren<ILayoutElement>()) { c.CalculateLayoutInputHorizontal(); c.CalculateLayoutInputVertical(); }
            foreach (var c in layoutRoot.GetComponentsInChildren<ILayoutController>()) { c.SetLayoutHorizontal(); c.SetLayoutVertical(); }
        }
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }
    public static class LayoutUtility
    {
        public static float GetMinSize(RectTransform rect, int axis) => axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect);
        public static float GetPreferredSize(RectTransform rect, int axis) => axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect);
        public static float GetFlexibleSize(RectTransform rect, int axis) => axis == 0 ? GetFlexibleWidth(rect) : GetFlexibleHeight(rect);
        public static float GetMinWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.minWidth, 0);
        public static float GetPreferredWidth(RectTransform rect) => Math.Max(GetLayoutProperty(rect, e => e.minWidth, 0), GetLayoutProperty(rect, e => e.preferredWidth, 0));
        public static float GetFlexibleWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleWidth, 0);
        public static float GetMinHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.minHeight, 0);
        public static float GetPreferredHeight(RectTransform rect) => Math.Max(GetLayoutProperty(rect, e => e.minHeight, 0), GetLayoutProperty(rect, e => e.preferredHeight, 0));
        public static float GetFlexibleHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleHeight, 0);
        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue) => GetLayoutProperty(rect, property, defaultValue, out _);
        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue, out ILayoutElement source)
        {
            source = null; if (rect == null) return 0; float min = defaultValue; int maxPriority = int.MinValue;
            foreach (var c in rect.GetComponents<ILayoutElement>())
            {
                if (c is Behaviour b && !b.isActiveAndEnabled) continue;
                var prio = c.layoutPriority; if (prio < maxPriority) continue; var p = property(c); if (p < 0) continue;
                if (prio > maxPriority) { min = p; maxPriority = prio; source = c; } else if (p > min) { min = p; source = c; }
            }
            return min;
        }
    }

    /// <summary>uGUI's set-if-changed helper (internal in Unity; the project's components under UnityEngine.UI call it).</summary>
    public static class SetPropertyUtility
    {
        public static bool SetStruct<T>(ref T currentValue, T newValue) where T : struct
        {
            if (EqualityComparer<T>.Default.Equals(currentValue, newValue)) return false;
            currentValue = newValue; return true;
        }
    }

    public class InputField : Selectable, IUpdateSelectedHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler, ISubmitHandler, ICanvasElement, ILayoutElement
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum InputType { Standard, AutoCorrect, Password }
        public enum CharacterValidation { None, Integer, Decimal, Alphanumeric, Name, EmailAddress }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        /// <summary>The project's fork: the edited text, caret and time of the last change (spell checking).</summary>
        public struct ParamsOfEditedText { public string text; public int caretPosition; public float modificationTime; public void Reset() => this = default; }
        public delegate ICollection<RangeInt> IncorrectedWordDeterminerHandler(ParamsOfEditedText currentParams, ref ParamsOfEditedText cachedParams, ICollection<RangeInt> previousIncorrectedWordIndexes);
        /// <summary>The fork's hooks the app sets at start (spell checker, copy/paste menu): held here, nothing is drawn.</summary>
        public static event Action<CopyPasteMenuContext> CopyPasteMenuVisualizer;
        public static event Action CopyPasteMenuCanceler;
        public static event Func<Vector2, float, string, Action<string>, Color> SpellCheckerMenuVisualizer;
        public static event Action ContextMenuHider;
        public static event IncorrectedWordDeterminerHandler IncorrectedWordDeterminer;
        public static Func<string, int, ICollection<RangeInt>, string> IncorrectWordsHighlighter;
        public static Func<string, int, int> HighlightedText2PlaneTextConverter;
        public static Func<int, int, ICollection<RangeInt>, int> CursorCorrector;
        public static Func<bool> SpellCheckerAviabilityDeterminer;
        /// <summary>Extra height kept above the on-screen keyboard (iOS).</summary>
        public float iOSHeightCorrection { get; set; }
        protected Func<bool> isExtendedPasteAvailable; protected Action extendedPaste;
        /// <summary>A paste beside the clipboard's text (an image): offered while isAvailable says so.</summary>
        public void SetPasteFeatureExtension(Func<bool> isAvailable, Action paste) { isExtendedPasteAvailable = isAvailable; extendedPaste = paste; }
        protected void SelectAll() { m_CaretPosition = m_Text.Length; m_CaretSelectPosition = 0; }
        protected enum EditState { Continue, Finish }
        /// <summary>One key press: Escape cancels and Return ends a single-line edit (Finish); any other character is appended.</summary>
        protected EditState KeyPressed(Event evt)
        {
            if (evt.keyCode == KeyCode.Escape) { wasCanceled = true; return EditState.Finish; }
            if ((evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter) && lineType != LineType.MultiLineNewline) return EditState.Finish;
            if (evt.character != 0 && !char.IsControl(evt.character)) Append(evt.character);
            return EditState.Continue;
        }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class EndEditEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        protected string m_Text = "";
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public ContentType contentType { get; set; }
        public InputType inputType { get; set; }
        public TouchScreenKeyboardType keyboardType { get; set; }
        public LineType lineType { get; set; }
        public CharacterValidation characterValidation { get; set; }
        public int characterLimit { get; set; }
        public char asteriskChar { get; set; } = '*';
        public bool readOnly { get; set; }
        public bool shouldHideMobileInput { get; set; }
        public bool shouldActivateOnSelect { get; set; } = true;
        public float caretBlinkRate { get; set; } = 0.85f;
        public int caretWidth { get; set; } = 1;
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 255f / 255f, 192f / 255f);
        public bool multiLine => lineType != LineType.SingleLine;
        public bool wasCanceled { get; protected set; }
        public bool isFocused { get; protected set; }
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public OnChangeEvent onValueChange { get => onValueChanged; set => onValueChanged = value; }
        public OnValidateInput onValidateInput { get; set; }
        public TouchScreenKeyboard touchScreenKeyboard => null;
        protected int m_CaretPosition, m_CaretSelectPosition;
        public int caretPosition { get => m_CaretSelectPosition; set { selectionAnchorPosition = value; selectionFocusPosition = value; } }
        public int selectionAnchorPosition { get => m_CaretPosition; set => m_CaretPosition = Mathf.Clamp(value, 0, m_Text.Length); }
        public int selectionFocusPosition { get => m_CaretSelectPosition; set => m_CaretSelectPosition = Mathf.Clamp(value, 0, m_Text.Length); }
        public virtual string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);
        protected virtual void SetText(string value, bool sendCallback)
        {
            value = value ?? ""; if (m_Text == value) return;
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            m_Text = value; m_CaretPosition = Math.Min(m_CaretPosition, m_Text.Length); m_CaretSelectPosition = Math.Min(m_CaretSelectPosition, m_Text.Length);
            UpdateLabel(); if (sendCallback) SendOnValueChanged();
        }
        protected virtual void UpdateLabel() { if (textComponent != null) textComponent.text = inputType == InputType.Password ? new string(asteriskChar, m_Text.Length) : SpellCheckedLabel(); if (placeholder != null) placeholder.enabled = string.IsNullOrEmpty(m_Text); }
        protected void SendOnValueChanged() => onValueChanged?.Invoke(m_Text);
        protected void SendOnEndEdit() => onEndEdit?.Invoke(m_Text);
        protected void SendOnSubmit() => onSubmit?.Invoke(m_Text);
        public void ActivateInputField() => ActivateInputFieldInternal();
        /// <summary>The fork's activation step: focuses the field; false when it already had focus.</summary>
        protected virtual bool ActivateInputFieldInternal() { if (isFocused) return false; isFocused = true; return true; }
        protected int caretPositionInternal { get => m_CaretPosition; set => m_CaretPosition = Mathf.Clamp(value, 0, m_Text.Length); }
        protected int caretSelectPositionInternal { get => m_CaretSelectPosition; set => m_CaretSelectPosition = Mathf.Clamp(value, 0, m_Text.Length); }
        public virtual void DeactivateInputField() => InnerDeactivateInputField();
        protected void InnerDeactivateInputField() { if (!isFocused) return; isFocused = false; SendOnEndEdit(); }
        /// <summary>The forked InputField's copy/paste menu request: what the field offers and where the menu goes.</summary>
        public class CopyPasteMenuContext
        {
            public bool isExistText;
            public bool isReadOnly;
            public bool isExtendedPasteAvailable;
            public RectTransform layoutAnchor;
            public RectTransform safeClickArea;
            public System.Action copyAction;
            public System.Action copyAllAction;
            public System.Action pasteAction;
            public System.Action onDoneCallback;
        }
        public void ForceLabelUpdate() => UpdateLabel();
        public void MoveTextStart(bool shift) { m_CaretSelectPosition = 0; if (!shift) m_CaretPosition = 0; }
        public void MoveTextEnd(bool shift) { m_CaretSelectPosition = m_Text.Length; if (!shift) m_CaretPosition = m_Text.Length; }
        public virtual void OnUpdateSelected(BaseEventData eventData) { }
        public virtual void OnBeginDrag(PointerEventData eventData) { }
        public virtual void OnDrag(PointerEventData eventData) { }
        public virtual void OnEndDrag(PointerEventData eventData) { }
        public virtual void OnPointerClick(PointerEventData eventData) { ActivateInputField(); if (eventData.button == PointerEventData.InputButton.Right) ShowSpellingMenu(eventData); }
        public virtual void OnSubmit(BaseEventData eventData) { if (!IsActive() || !IsInteractable()) return; if (!isFocused) ActivateInputField(); }
        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); if (shouldActivateOnSelect) ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); base.OnDeselect(eventData); }
        protected char Validate(string text, int pos, char ch)
        {
            if (characterValidation == CharacterValidation.None || !enabled) return ch;
            if (characterValidation == CharacterValidation.Integer) return char.IsDigit(ch) || (ch == '-' && pos == 0) ? ch : '\0';
            if (characterValidation == CharacterValidation.Decimal) return char.IsDigit(ch) || (ch == '-' && pos == 0) || (ch == '.' && !text.Contains(".")) ? ch : '\0';
            if (characterValidation == CharacterValidation.Alphanumeric) return char.IsLetterOrDigit(ch) ? ch : '\0';
            return ch;
        }
        public virtual void Append(string input) { foreach (var c in input) Append(c); }
        protected virtual void Append(char input) { if (readOnly) return; if (onValidateInput != null) input = onValidateInput(m_Text, caretPosition, input); else input = Validate(m_Text, caretPosition, input); if (input == 0) return; var p = Math.Min(m_CaretPosition, m_CaretSelectPosition); var e = Math.Max(m_CaretPosition, m_CaretSelectPosition); text = m_Text.Substring(0, p) + input + m_Text.Substring(e); caretPosition = p + 1; }
        public virtual void ProcessEvent(Event e) { if (e.type == EventType.KeyDown && e.character != 0) Append(e.character); }
        public virtual void Rebuild(CanvasUpdate update) { }
        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0;
        public virtual float preferredWidth => textComponent == null ? 0 : textComponent.preferredWidth;
        public virtual float flexibleWidth => -1;
        public virtual float minHeight => 0;
        public virtual float preferredHeight => textComponent == null ? 0 : textComponent.preferredHeight;
        public virtual float flexibleHeight => -1;
        public virtual int layoutPriority => 1;
        Transform ICanvasElement.transform => transform;
        // The fork's spell checking, while the app's hooks say it is on: the label shows the text with the words the
        // app's determiner flags marked by its highlighter (asked again each frame the field has focus: the determiner
        // decides when to check anew); a right click opens the app's menu for the word at the caret (the stand-in lays
        // out no glyphs, so a click does not move the caret), the word selected in the colour the menu gives, and the
        // menu's answer (a word, or null for none) replaces it and has the text checked anew.
        ParamsOfEditedText m_SpellCheckedParams;
        ICollection<RangeInt> m_IncorrectWords;
        bool IsSpellChecking => inputType != InputType.Password && IncorrectedWordDeterminer != null && IncorrectWordsHighlighter != null && SpellCheckerAviabilityDeterminer?.Invoke() == true;
        string SpellCheckedLabel()
        {
            if (!IsSpellChecking) return m_Text;
            m_IncorrectWords = IncorrectedWordDeterminer(new ParamsOfEditedText { text = m_Text, caretPosition = caretPosition, modificationTime = Time.realtimeSinceStartup }, ref m_SpellCheckedParams, m_IncorrectWords);
            return IncorrectWordsHighlighter(m_Text, 0, m_IncorrectWords);
        }
        protected virtual void LateUpdate() { if (isFocused && IsSpellChecking) UpdateLabel(); }
        void ShowSpellingMenu(PointerEventData eventData)
        {
            if (!IsSpellChecking || SpellCheckerMenuVisualizer == null) return;
            bool inWord(int i) => i >= 0 && i < m_Text.Length && (char.IsLetterOrDigit(m_Text[i]) || m_Text[i] == '\'' || m_Text[i] == '`');
            int start = caretPosition, end = caretPosition;
            while (inWord(start - 1)) start--;
            while (inWord(end)) end++;
            if (start == end) return;
            var asked = m_Text;
            var colorBefore = selectionColor;
            selectionAnchorPosition = start;
            selectionFocusPosition = end;
            selectionColor = SpellCheckerMenuVisualizer(eventData.position, textComponent != null ? textComponent.fontSize : 0, m_Text.Substring(start, end - start), answer =>
            {
                if (answer != null && m_Text == asked) { text = m_Text.Substring(0, start) + answer + m_Text.Substring(end); caretPosition = start + answer.Length; }
                selectionColor = colorBefore;
                m_SpellCheckedParams.Reset();
                m_IncorrectWords = null;
            });
        }
    }

    public class Dropdown : Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler
    {
        public class OptionData
        {
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public OptionData(Sprite image) { this.image = image; }
            public OptionData(string text, Sprite image) { this.text = text; this.image = image; }
            public string text { get; set; }
            public Sprite image { get; set; }
        }
        public class OptionDataList { public List<OptionData> options { get; set; } = new List<OptionData>(); }
        [Serializable] public class DropdownEvent : UnityEvent<int> { }
        public RectTransform template { get; set; }
        public Text captionText { get; set; }
        public Image captionImage { get; set; }
        public Text itemText { get; set; }
        public Image itemImage { get; set; }
        public float alphaFadeSpeed { get; set; } = 0.15f;
        List<OptionData> m_Options = new List<OptionData>();
        public List<OptionData> options { get => m_Options; set { m_Options = value; RefreshShownValue(); } }
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        int m_Value;
        public int value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);
        void Set(int value, bool sendCallback) { if (m_Value == value || options.Count == 0) return; m_Value = Mathf.Clamp(value, 0, options.Count - 1); RefreshShownValue(); if (sendCallback) onValueChanged.Invoke(m_Value); }
        public void RefreshShownValue() { var d = options.Count > 0 && m_Value < options.Count ? options[m_Value] : new OptionData(); if (captionText != null) captionText.text = d.text ?? ""; if (captionImage != null) captionImage.sprite = d.image; }
        public void AddOptions(List<OptionData> options) { this.options.AddRange(options); RefreshShownValue(); }
        public void AddOptions(List<string> options) { foreach (var o in options) this.options.Add(new OptionData(o)); RefreshShownValue(); }
        public void AddOptions(List<Sprite> options) { foreach (var o in options) this.options.Add(new OptionData(o)); RefreshShownValue(); }
        public void ClearOptions() { options.Clear(); m_Value = 0; RefreshShownValue(); }
        public bool IsExpanded { get; private set; }
        public void Show() { IsExpanded = true; }
        public void Hide() { IsExpanded = false; }
        protected virtual GameObject CreateDropdownList(GameObject template) => Instantiate(template);
        protected virtual void DestroyDropdownList(GameObject dropdownList) => Destroy(dropdownList);
        protected virtual GameObject CreateBlocker(Canvas rootCanvas) => new GameObject("Blocker");
        protected virtual void DestroyBlocker(GameObject blocker) => Destroy(blocker);
        public virtual void OnPointerClick(PointerEventData eventData) => Show();
        public virtual void OnSubmit(BaseEventData eventData) => Show();
        public virtual void OnCancel(BaseEventData eventData) => Hide();
    }
}
