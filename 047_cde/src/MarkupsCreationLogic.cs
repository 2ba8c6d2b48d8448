/*
 * Supplies the view-side pieces that the markup editor works with: selection handles, lines and
 * snap markers spawned from prefabs by MarkupUIData5, a shared vector markup view per texture
 * type, and inspector models for arrows, callouts, pens, rectangles and text. MarkupsViewDecorator
 * lets one texture holder at a time own its view: Link or ChangeViewport makes a holder current,
 * and update, remove, render, layer and clear calls from any other holder are ignored. Each
 * inspector model forwards its properties, change event and save call to a ShapeInspectorModel
 * built over the edited shape and its history saver.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using vim;
using UnityEngine.Scripting;
using UnityEngine.UI;
using markup;
using markup.create;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;

public class MarkupChangePositionData {
  public markup.IPositionData from;
  public markup.IPositionData to;

  public MarkupChangePositionData(markup.IPositionData from, markup.IPositionData to) {
    this.from = from;
    this.to = to;
  }

  /// <summary>
  /// Merges a later move into this one. The from value is kept and only to is taken from pData, so
  /// a move A→B followed by B→C becomes A→C.
  /// </summary>
  public void UpdateFromToData(MarkupChangePositionData pData) {
    this.to = pData.to;
  }
}

public class MarkupHandle5 : MonoBehaviour, markup.ISelectionHandle, markup.IRecyclable {

  [SerializeField] UnityEngine.RectTransform container;

  [SerializeField] Color fillSelected;

  [SerializeField] Image fill;

  /// <summary>
  /// An unselected handle falls back to a plain white fill, and a selected one uses the serialized
  /// fillSelected colour.
  /// </summary>
  public void ToggleSelection(bool selected) {
    fill.color = selected ? fillSelected : Color.white;
  }

  public void SetPosition(Vector2 pos) {
    container.anchoredPosition = pos;
  }

  public Vector2 getPosition() {
    return container.anchoredPosition;
  }

  /// <summary>
  /// Recycle(true) resolves to the Recycle(bool) overload available on components, not to this
  /// parameterless method, so the call does not recurse.
  /// </summary>
  public void Recycle() {
    this.Recycle(true);
  }
}

/// <summary>
/// Wraps a spawned Image as a straight selection line that is stretched and rotated to fit each
/// segment.
/// </summary>
public class MarkupSelectionMellavia : markup.ISelectionLine, markup.IRecyclable {

  private UnityEngine.UI.Image line;
  private UnityEngine.RectTransform lineTransform;

  public MarkupSelectionMellavia(UnityEngine.UI.Image line) 
  {
    this.line = line;
    lineTransform = line.rectTransform;
  }

  /// <summary>
  /// Anchors the image at start, sets its width to the segment length and rotates it to the segment
  /// angle. For example, start (0,0) and end (3,4) give width 5 and about 53.13 degrees. The width
  /// never drops below 2, so a zero-length segment still shows a 2-unit stub.
  /// </summary>
  public void SetPosition(Vector2 start, Vector2 end) {
    var ldir = end - start;
    lineTransform.anchoredPosition = start;
    var size = lineTransform.sizeDelta;
    size.x = Math.Max(ldir.magnitude, 2);
    lineTransform.sizeDelta = size;
    lineTransform.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(ldir.y, ldir.x) * Mathf.Rad2Deg);
  }
  public void SetSelectionColor(Color col) {
    line.color = col;
  }

  /// <summary>
  /// Changes only the alpha channel and keeps the colour set by SetSelectionColor.
  /// </summary>
  public void SetAlpha(float a) {
    var col = line.color;
    col.a = a;
    line.color = col;
  }

  /// <summary>
  /// Recycles the wrapped image, not this wrapper object.
  /// </summary>
  public void Recycle() {
    line.Recycle(true);
  }
}

/// <summary>
/// Snap marker wrapper: like the selection line, it only moves the spawned image and recycles it.
/// </summary>
public class MarkupSnap5 : markup.ISnap, markup.IRecyclable {

  private UnityEngine.UI.Image snap;
  private UnityEngine.RectTransform snapTransform;

  public MarkupSnap5(UnityEngine.UI.Image snap) 
  {
    this.snap = snap;
    snapTransform = snap.rectTransform;
  }

  public void SetPosition(UnityEngine.Vector2 p1) 
  {
    snapTransform.anchoredPosition = p1;
  }

  public void Recycle()
  {
    snap.Recycle(true);
  }

}

public class MarkupsViewDecorator
{
  /// <summary>
  /// Holds one decorator per texture type, created on the first Get and kept in a static dictionary
  /// that the code here never clears. Every caller that asks for the same type shares its view.
  /// </summary>
  private static readonly Dictionary<TextureType, MarkupsViewDecorator> decoratorsByTextureType = new Dictionary<TextureType, MarkupsViewDecorator>();

  /// <summary>
  /// The holder that currently owns the view; the guarded methods act only when the caller is this
  /// exact reference.
  /// </summary>
  private IMarkupTextureHolder current;

  public enum TextureType
  {
    None = 0,
    Default = 1,
    Auxillary = 2,
    Raster = 3,
    Vector = 4,
    Normal = 5,
    SheetMarkupsRT = 6,
    OthersSheetMarkupsRT = 7,
  }

  public static MarkupsViewDecorator Get(TextureType textureType)
  {
    if (decoratorsByTextureType.TryGetValue(textureType, out MarkupsViewDecorator res)) {
      return res;
    }
    res = new MarkupsViewDecorator(textureType);
    decoratorsByTextureType.Add(textureType, res);
    return res;
  }

  /// <summary>
  /// The constructor is private, so Get is the only way to obtain a decorator.
  /// </summary>
  MarkupsViewDecorator(TextureType textureType)
  {
    MarkupsView = new VectorDocumentMarkupsView(textureType);
  }


  public VectorDocumentMarkupsView MarkupsView {
    get;
  }

  /// <summary>
  /// Makes holder current without any check, which takes the view and texture from any previous
  /// holder.
  /// </summary>
  public void Link(IMarkupTextureHolder holder)
  {
    ChangeHolder(holder);
  }

  /// <summary>
  /// Returns false without touching the view when caller is not the current holder, so the caller
  /// can tell its update was dropped.
  /// </summary>
  public bool UpdateMarkup(IMarkupTextureHolder caller, IVectorMarkupDrawablePart part)
  {
    if (caller != current) {
      return false;
    }
    MarkupsView.UpdateMarkup(part);
    return true;
  }

  public void RemoveMarkup(IMarkupTextureHolder caller, IVectorMarkupDrawablePart part)
  {
    if (caller != current) {
      return;
    }
    MarkupsView.RemoveMarkup(part);
  }

  public void Render(IMarkupTextureHolder caller, UnityEngine.Rect rect, bool renderOnContentChangeOnly)
  {
    if (caller != current) {
      return;
    }
    // Textures are keyed by this decorator's hash code, the same key that ChangeViewport uses to
    // acquire one. If the lookup fails, Render logs an error and draws nothing.
    if (VectorDocumentProcessor.Instance.TryGetTexture(GetHashCode(), out Texture2D texture)) {
      MarkupsView.Render(rect, texture, renderOnContentChangeOnly);
    } else {
      Debug.LogError("Markups render: no texture found");
    }
  }

  public bool ChangeMarkupLayer(IMarkupTextureHolder caller, IVectorMarkupDrawablePart markupShape, int idx)
  {
    if (caller != current) {
      return false;
    }
    MarkupsView.ChangeMarkupLayer(markupShape, idx);
    return true;
  }

  /// <summary>
  /// Text measurement is not gated on the current holder, so any caller may measure, and the
  /// results arrive through the callback.
  /// </summary>
  public void GetTextExtents(IVectorMarkupDrawablePart part, Action<float, float> callback)
  {
    MarkupsView.GetTextExtents(part, callback);
  }

  public void GetTextLineExtents(string text, float fontSize, Action<float, float> callback)
  {
    MarkupsView.GetTextLineExtents(text, fontSize, callback);
  }


  public void ClearMarkups(IMarkupTextureHolder caller)
  {
    if (caller != current) {
      return;
    }
    MarkupsView.ClearMarkups();
  }

  /// <summary>
  /// A texture is acquired for the new viewport size on every call. The current holder receives it
  /// and the view is forced to re-render. If there is no holder, the caller becomes current through
  /// ChangeHolder. A caller that is neither current nor replacing a null holder gets nothing, and
  /// the view stays with the current holder.
  /// </summary>
  public void ChangeViewport(IMarkupTextureHolder caller, UnityEngine.Vector2 viewportUiSize)
  {
    var texture = VectorDocumentProcessor.Instance.AcquireMarkupTexture(GetHashCode(), viewportUiSize);
    if (current == caller) {
      current.SetTexture(texture);
      MarkupsView.InvalidateRender();
    }
    if (current == null) {
      ChangeHolder(caller);
      MarkupsView.InvalidateRender();
    }
  }

  /// <summary>
  /// The order matters: the old holder loses its texture first, and only then is the texture looked
  /// up. If that lookup fails, the old holder stays current but has no texture. On success the new
  /// holder gets the texture, and the view's markups are cleared so the previous holder's shapes
  /// are not drawn for it.
  /// </summary>
  void ChangeHolder(IMarkupTextureHolder newHolder)
  {
    if (current == newHolder) {
      return;
    }
    current?.SetTexture(null);
    if (!VectorDocumentProcessor.Instance.TryGetTexture(GetHashCode(), out Texture2D texture)) {
      Debug.LogError("Markups view change holder: no texture found");
      return;
    }
    newHolder?.SetTexture(texture);
    MarkupsView.ClearMarkups();
    current = newHolder;
  }
}

public class MarkupUIData5 : markup.IUIData {

  /// <summary>
  /// imgSize defaults to (1,1) and widthPoints to 1000. The initial* getters return the current
  /// field values, not values captured at construction.
  /// </summary>
  public Vector2 imgSize = UnityEngine.Vector2.one;

  public float widthPoints = 1000;

  public markup.MarkupLayerType? layerType { get; set; }

  private Image       linePrefab;
  private MarkupHandle5    handlePrefab;
  private Image       snapPrefab;
  private SnappingSheetHandle5 snappingSheetHandle;

  private Transform   containerLines;
  private Transform   containerHandles;

  public Vector2 initialImgSize {
    get {
      return imgSize;
    }
  }

  public float initialWidthPoints {
    get {
      return widthPoints;
    }
  }

  public MarkupUIData5(Transform containerLines, Image linePrefab, Transform containerHandles, MarkupHandle5 handlePrefab, Image snapPrefab, SnappingSheetHandle5 snappingSheetHandle)
  {
    this.containerLines = containerLines;
    this.containerHandles = containerHandles;
    this.linePrefab = linePrefab;
    this.handlePrefab = handlePrefab;
    this.snapPrefab = snapPrefab;
    this.snappingSheetHandle = snappingSheetHandle;
  }

  /// <summary>
  /// Snaps and handles spawn under containerHandles and lines under containerLines. Snaps and lines
  /// are wrapped around the spawned Image, while a handle is returned as the spawned component
  /// itself.
  /// </summary>
  public ISnap SpawnSnap() {
    return new MarkupSnap5(snapPrefab.Spawn(containerHandles));
  }

  public ISelectionLine SpawnLine() {
    return new MarkupSelectionMellavia(linePrefab.Spawn(containerLines));
  }

  public ISelectionHandle SpawnHandle() {
    return handlePrefab.Spawn(containerHandles);
  }

  public SnappingSheetHandle5 SpawnRulerSnap() {
    return snappingSheetHandle.Spawn(containerHandles);
  }
}

/// <summary>
/// Arrow inspector: its line style and arrowhead settings go straight to the inner shape model, and
/// isLine is fixed at construction.
/// </summary>
public class MPArrowInspectorModel : markup.IArrowInspectorModel {

  private ShapeInspectorModel model;
  bool _isLine = false;

  public MPArrowInspectorModel(markup.IEditableMarkup shape, markup.create.IHistorySaver manager, bool isLine = false) {
    _isLine = isLine;
    model = new ShapeInspectorModel(shape, manager);
  }

  public void SaveShapeProps() => model?.SaveShapeProps();

  /// <summary>
  /// Handlers are registered on the inner ShapeInspectorModel and are not stored here.
  /// </summary>
  public event Action OnModelWasChanged {
    add => model.OnModelWasChanged += value;
    remove => model.OnModelWasChanged -= value;
  }

  public ColorTypeEnum LineColor {
    get {
      return this.model.BorderColor;
    }
    set {
      this.model.BorderColor = value;
    }
  }

  public LineTypeEnum LineType {
    get {
      return this.model.BorderLineType;
    }
    set {
      this.model.BorderLineType = value;
    }
  }

  public int LineWeight {
    get {
      return this.model.BorderWeight;
    }
    set {
      this.model.BorderWeight = value;
    }
  }

  /// <summary>
  /// Incremental change: speed is passed to ChangeBorderWeight on the inner model, which decides
  /// the step.
  /// </summary>
  public void ChangeLineWeight(float speed) {
    model.ChangeBorderWeight(speed);
  }

  public ArrowheadTypeEnum StartArrowheadType {
    get {
      return this.model.StartArrowheadType;
    }
    set {
      this.model.StartArrowheadType = value;
    }
  }

  public ArrowheadTypeEnum EndArrowheadType {
    get {
      return this.model.EndArrowheadType;
    }
    set {
      this.model.EndArrowheadType = value;
    }
  }

  public int ArrowheadSize {
    get {
      return this.model.ArrowheadSize;
    }
    set {
      this.model.ArrowheadSize = value;
    }
  }

  public bool isLine {
    get {
      return _isLine;
    }
  }

  public void ChangeArrowheadSize(float modifier) {
    model.ChangeArrowheadSize(modifier);
  }
}

/// <summary>
/// Callout inspector: arrow line settings plus text and background properties, and isLine is always
/// false.
/// </summary>
public class MPCalloutInspectorModel : markup.ICalloutInspectorModel {

  private ShapeInspectorModel model;

  public MPCalloutInspectorModel(markup.IEditableMarkup shape, markup.create.IHistorySaver manager) {
    model = new ShapeInspectorModel(shape, manager);
  }

  public void SaveShapeProps() => model?.SaveShapeProps();

  public event Action OnModelWasChanged {
    add => model.OnModelWasChanged += value;
    remove => model.OnModelWasChanged -= value;
  }

  public ColorTypeEnum LineColor {
    get {
      return this.model.BorderColor;
    }
    set {
      this.model.BorderColor = value;
    }
  }

  public LineTypeEnum LineType {
    get {
      return this.model.BorderLineType;
    }
    set {
      this.model.BorderLineType = value;
    }
  }

  public int LineWeight {
    get {
      return this.model.BorderWeight;
    }
    set {
      this.model.BorderWeight = value;
    }
  }

  public void ChangeLineWeight(float speed) {
    model.ChangeBorderWeight(speed);
  }

  public ArrowheadTypeEnum StartArrowheadType {
    get {
      return this.model.StartArrowheadType;
    }
    set {
      this.model.StartArrowheadType = value;
    }
  }

  public ArrowheadTypeEnum EndArrowheadType {
    get {
      return this.model.EndArrowheadType;
    }
    set {
      this.model.EndArrowheadType = value;
    }
  }

  public int ArrowheadSize {
    get {
      return model.ArrowheadSize;
    }
    set {
      this.model.ArrowheadSize = value;
    }
  }

  public void ChangeArrowheadSize(float modifier) {
    model.ChangeArrowheadSize(modifier);
  }

  public ColorTypeEnum TextColor {
    get {
      return this.model.TextColor;
    }
    set {
      this.model.TextColor = value;
    }
  }

  public int TextSize {
    get {
      return this.model.TextSize;
    }
    set {
      this.model.TextSize = value;
    }
  }

  public TextAlignmentEnum TextAlignment {
    get {
      return this.model.TextAlignment;
    }
    set {
      this.model.TextAlignment = value;
    }
  }

  public void ChangeTextSize(float modifier) {
    model.ChangeTextSize(modifier);
  }

  public ColorTypeEnum BackgroundColor {
    get {
      return this.model.BackgroundColor;
    }
    set {
      this.model.BackgroundColor = value;
    }
  }

  public OpacityTypeEnum BackgroundOpacity {
    get {
      return this.model.BackgroundOpacity;
    }
    set {
      this.model.BackgroundOpacity = value;
    }
  }

  public bool HasCalloutBorder {
    get {
      return this.model.HasCalloutBorder;
    }
    set {
      this.model.HasCalloutBorder = value;
    }
  }

  public bool isLine {
    get {
      return false;
    }
  }
}

/// <summary>
/// Pen inspector: it exposes only border settings plus the ShapeName supplied by the caller.
/// </summary>
public class MPPenInspectorModel : markup.IInspectorModel {

  private ShapeInspectorModel model;

  public MPPenInspectorModel(markup.IEditableMarkup shape, markup.create.IHistorySaver manager, string shapeName) {
    this.ShapeName = shapeName;
    model = new ShapeInspectorModel(shape, manager);
  }

  public void SaveShapeProps() => model?.SaveShapeProps();

  public event Action OnModelWasChanged {
    add => model.OnModelWasChanged += value;
    remove => model.OnModelWasChanged -= value;
  }

  public string ShapeName {
    get; private set;
  }

  public ColorTypeEnum BorderColor {
    get {
      return this.model.BorderColor;
    }
    set {
      this.model.BorderColor = value;
    }
  }

  public LineTypeEnum BorderLineType {
    get {
      return this.model.BorderLineType;
    }
    set {
      this.model.BorderLineType = value;
    }
  }

  public int BorderWeight {
    get {
      return this.model.BorderWeight;
    }
    set {
      this.model.BorderWeight = value;
    }
  }

  public void ChangeBorderWeight(float speed) {
    model.ChangeBorderWeight(speed);
  }

}

/// <summary>
/// Rectangle inspector: background and border settings only.
/// </summary>
public class MPRectInspectorModel : markup.IPrimitiveInspectorModel {

  private ShapeInspectorModel model;

  public MPRectInspectorModel(markup.IEditableMarkup shape, markup.create.IHistorySaver manager) {
    model = new ShapeInspectorModel(shape, manager);
  }

  public void SaveShapeProps() => model?.SaveShapeProps();

  public event Action OnModelWasChanged {
    add => model.OnModelWasChanged += value;
    remove => model.OnModelWasChanged -= value;
  }

  public ColorTypeEnum BackgroundColor {
    get {
      return this.model.BackgroundColor;
    }
    set {
      this.model.BackgroundColor = value;
    }
  }

  public OpacityTypeEnum BackgroundOpacity {
    get {
      return this.model.BackgroundOpacity;
    }
    set {
      this.model.BackgroundOpacity = value;
    }
  }

  public ColorTypeEnum BorderColor {
    get {
      return this.model.BorderColor;
    }
    set {
      this.model.BorderColor = value;
    }
  }

  public LineTypeEnum BorderLineType {
    get {
      return this.model.BorderLineType;
    }
    set {
      this.model.BorderLineType = value;
    }
  }

  public int BorderWeight {
    get {
      return this.model.BorderWeight;
    }
    set {
      this.model.BorderWeight = value;
    }
  }

  public void ChangeBorderWeight(float speed) {
    model.ChangeBorderWeight(speed);
  }

}

/// <summary>
/// Text inspector: text styling, background and border settings, plus the text content itself
/// through Text.
/// </summary>
public class MPRTextInspectorModel : markup.ITextInspectorModel {

  private ShapeInspectorModel model;

  public MPRTextInspectorModel(markup.IEditableMarkup shape, markup.create.IHistorySaver manager) {
    model = new ShapeInspectorModel(shape, manager);
  }

  public void SaveShapeProps() => model?.SaveShapeProps();

  public event Action OnModelWasChanged {
    add => model.OnModelWasChanged += value;
    remove => model.OnModelWasChanged -= value;
  }

  public ColorTypeEnum TextColor {
    get {
      return this.model.TextColor;
    }
    set {
      this.model.TextColor = value;
    }
  }

  public int TextSize {
    get {
      return this.model.TextSize;
    }
    set {
      this.model.TextSize = value;
    }
  }

  public TextAlignmentEnum TextAlignment {
    get {
      return this.model.TextAlignment;
    }
    set {
      this.model.TextAlignment = value;
    }
  }

  public void ChangeTextSize(float modifier) {
    model.ChangeTextSize(modifier);
  }

  public ColorTypeEnum BackgroundColor {
    get {
      return this.model.BackgroundColor;
    }
    set {
      this.model.BackgroundColor = value;
    }
  }

  public OpacityTypeEnum BackgroundOpacity {
    get {
      return this.model.BackgroundOpacity;
    }
    set {
      this.model.BackgroundOpacity = value;
    }
  }

  public ColorTypeEnum BorderColor {
    get {
      return this.model.BorderColor;
    }
    set {
      this.model.BorderColor = value;
    }
  }

  public LineTypeEnum BorderLineType {
    get {
      return this.model.BorderLineType;
    }
    set {
      this.model.BorderLineType = value;
    }
  }

  public int BorderWeight {
    get {
      return this.model.BorderWeight;
    }
    set {
      this.model.BorderWeight = value;
    }
  }

  public string Text {
    get {
      return model.Text;
    }
    set {
      this.model.Text = value;
    }
  }

  public void ChangeBorderWeight(float speed) {
    model.ChangeBorderWeight(speed);
  }

}
