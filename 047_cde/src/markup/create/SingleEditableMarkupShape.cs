/*
 * The base class for markups backed by one SingleShapeData. Every style property reads and writes
 * the data directly. SaveProps stores the current style in PlayerPrefs under keys built from
 * ShapeSaveKey, and LoadProps reads them back, falling back to defaults for missing keys. Text
 * size and line thickness are stored multiplied by widthPoints and divided by it on load. Their
 * keys also depend on the layer type captured at construction.
 */
using aux;
using UnityEngine;
using vim;
using MarkupHelper = aux.MarkupHelper;
using Color = UnityEngine.Color;

namespace markup.create
{
  public abstract class SingleEditableMarkupShape<DATA> : EditableMarkupShapeBase<DATA> where DATA : SingleShapeData
  {
    protected abstract string ShapeSaveKey { get; }
    protected abstract bool HasDefaultOpacity { get; }

    /// <summary>
    /// Captured once in the constructor; it selects the saved size keys and the default sizes in
    /// LoadProps.
    /// </summary>
    private MarkupLayerType layerType;

    protected SingleEditableMarkupShape(DATA data, IUIData uidata) : base(data, uidata)
    {
      // A missing layer type is only logged; construction goes on with the enum's default value
      // from GetValueOrDefault.
      if (uidata.layerType == null)
      {
        Debug.LogError("Error: layer type is not specified");
      }

      layerType = uidata.layerType.GetValueOrDefault();
    }

    public override bool Movable => innerData.Movable;

    public override bool CanEditText => innerData.CanEditText;
    protected float lineThreshold => innerData.lineThreshold;

    public override string text
    {
      get { return innerData.text; }
      set { innerData.text = value; }
    }

    public Color textColor => innerData.textColor;

    public override ColorTypeEnum eTextColor
    {
      get { return innerData.eTextColor; }
      set { innerData.eTextColor = value; }
    }

    public override float textSize
    {
      get { return innerData.textSize; }
      set { innerData.textSize = value; }
    }

    public override TextAlignmentEnum textAlignment
    {
      get { return innerData.textAlignment; }
      set { innerData.textAlignment = value; }
    }

    public override float strokeThickness
    {
      get => innerData.strokeThickness;
      set => innerData.strokeThickness = value;
    }

    public override Color strokeColor => innerData.strokeColor;

    public override ColorTypeEnum eStrokeColor
    {
      get => innerData.eStrokeColor;
      set => innerData.eStrokeColor = value;
    }

    public override LineTypeEnum eStrokeType
    {
      get => innerData.eStrokeType;
      set => innerData.eStrokeType = value;
    }

    public override Color fillColor => innerData.fillColor;

    public override ColorTypeEnum eFillColor
    {
      get => innerData.eFillColor;
      set => innerData.eFillColor = value;
    }

    public override float opacity => innerData.opacity;

    public override OpacityTypeEnum eOpacity
    {
      get => innerData.eOpacity;
      set => innerData.eOpacity = value;
    }

    public override float arrowSize
    {
      get => innerData.arrowSize;
      set => innerData.arrowSize = value;
    }

    public override ArrowheadTypeEnum eArrowStart
    {
      get => innerData.eArrowStart;
      set => innerData.eArrowStart = value;
    }

    public override ArrowheadTypeEnum eArrowEnd
    {
      get => innerData.eArrowEnd;
      set => innerData.eArrowEnd = value;
    }

    public override IPinMarkup As2DPin()
    {
      return null;
    }

    public override bool hasCalloutBorder
    {
      get { return false; }
      set { }
    }

    #region Save/Load

    /// <summary>
    /// Subclasses can return another bucket, which changes the keys that text, alignment, fill and
    /// opacity are saved under.
    /// </summary>
    protected virtual Save.TextAndBackgroundBucket GetTextAndBackgroundBucket =>
      Save.TextAndBackgroundBucket.Private;

    protected virtual Save.LineThicknessBucket GetLineThicknessBucket =>
      Save.LineThicknessBucket.Private;

    private string GetKey_TextColor =>
      Save.GetKey_TextColor(ShapeSaveKey, GetTextAndBackgroundBucket);

    private string GetKey_TextAligment =>
      Save.GetKey_TextAligment(ShapeSaveKey, GetTextAndBackgroundBucket);

    /// <summary>
    /// The text size and line thickness keys include the layer type, so the sheet and other layers
    /// keep separate saved sizes.
    /// </summary>
    private string GetKey_TextSize => Save.GetKey_TextSize(ShapeSaveKey, layerType, GetTextAndBackgroundBucket);

    private string GetKey_LineThickness =>
      Save.GetKey_LineThickness(ShapeSaveKey, layerType, GetLineThicknessBucket);

    /// <summary>
    /// Stroke colour, stroke type and the arrow keys use only the shape key and the property name,
    /// with no bucket or layer.
    /// </summary>
    private string GetKey_LineColor => Save.GetKey(ShapeSaveKey, nameof(eStrokeColor));
    private string GetKey_LineType => Save.GetKey(ShapeSaveKey, nameof(eStrokeType));

    private string GetKey_FillColor => Save.GetKey_FillColor(ShapeSaveKey, GetTextAndBackgroundBucket);
    private string GetKey_Opacity => Save.GetKey_Opacity(ShapeSaveKey, GetTextAndBackgroundBucket);

    private string GetKey_ArrowSize => Save.GetKey(ShapeSaveKey, nameof(arrowSize));
    private string GetKey_ArrowStart => Save.GetKey(ShapeSaveKey, nameof(eArrowStart));
    private string GetKey_ArrowEnd => Save.GetKey(ShapeSaveKey, nameof(eArrowEnd));

    public override void SaveProps()
    {
      PlayerPrefs.SetInt(GetKey_TextColor, (int) eTextColor);
      // Sizes are saved scaled by widthPoints and unscaled in LoadProps, so a round trip keeps the
      // value while widthPoints stays the same.
      PlayerPrefs.SetFloat(GetKey_TextSize, textSize * widthPoints);
      PlayerPrefs.SetInt(GetKey_TextAligment, (int) textAlignment);

      PlayerPrefs.SetFloat(GetKey_LineThickness, strokeThickness * widthPoints);
      PlayerPrefs.SetInt(GetKey_LineColor, (int) eStrokeColor);
      PlayerPrefs.SetInt(GetKey_LineType, (int) eStrokeType);

      PlayerPrefs.SetInt(GetKey_FillColor, (int) eFillColor);
      PlayerPrefs.SetInt(GetKey_Opacity, (int) eOpacity);

      // Arrow size is saved and loaded without scaling.
      PlayerPrefs.SetFloat(GetKey_ArrowSize, arrowSize);
      PlayerPrefs.SetInt(GetKey_ArrowStart, (int) eArrowStart);
      PlayerPrefs.SetInt(GetKey_ArrowEnd, (int) eArrowEnd);
    }

    public override void LoadProps()
    {
      float width;
      float lineWidth;
      // Sheet layers use fixed defaults of 12 and 10; other layers use 24 and 20 scaled by the UI
      // DPI factor.
      if (layerType == MarkupLayerType.SHEET)
      {
        width = 12f;
        lineWidth = 10f;
      }
      else
      {
        width = 24f * RetinaSupport.uiDPIScale;
        lineWidth = 20f * RetinaSupport.uiDPIScale;
      }

      // -1 marks a missing key, and any value of zero or below also falls back; for a sheet with
      // nothing saved, textSize becomes 12 / widthPoints.
      var textSize = GetSavedFloat(GetKey_TextSize, -1f);
      if (textSize > 0f)
        this.textSize = textSize / widthPoints;
      else
        this.textSize = width / widthPoints;
      // The default passed in is the current value, so a missing key leaves the property unchanged
      // after conversion.
      eTextColor = MarkupHelper.Convert2ColorEnum(GetSavedInt(GetKey_TextColor, (int) eTextColor));
      textAlignment = MarkupHelper.Convert2AlignmentEnum(GetSavedInt(GetKey_TextAligment, (int) textAlignment));

      var strokeThickness = GetSavedFloat(GetKey_LineThickness, -1f);
      if (strokeThickness > 0f)
        this.strokeThickness = strokeThickness / widthPoints;
      else
        this.strokeThickness = lineWidth * 0.2f / widthPoints;
      eStrokeColor = MarkupHelper.Convert2ColorEnum(GetSavedInt(GetKey_LineColor, (int) eStrokeColor));
      eStrokeType = MarkupHelper.Convert2StrokeEnum(GetSavedInt(GetKey_LineType, (int) eStrokeType));

      eFillColor = MarkupHelper.Convert2ColorEnum(GetSavedInt(GetKey_FillColor, (int) eFillColor));
      // Opacity defaults to Opacity70 or None by shape type, not to the current value.
      var defaultOpacity = (int) (HasDefaultOpacity ? OpacityTypeEnum.Opacity70 : OpacityTypeEnum.None);
      eOpacity = MarkupHelper.Convert2OpacityEnumFromInt(GetSavedInt(GetKey_Opacity, defaultOpacity));

      arrowSize = GetSavedFloat(GetKey_ArrowSize, arrowSize);
      eArrowStart = MarkupHelper.Convert2ArrowEnum(GetSavedInt(GetKey_ArrowStart, (int) eArrowStart));
      eArrowEnd = MarkupHelper.Convert2ArrowEnum(GetSavedInt(GetKey_ArrowEnd, (int) eArrowEnd));
    }

    private int GetSavedInt(string key, int defaultValue) => PlayerPrefs.GetInt(key, defaultValue);
    private float GetSavedFloat(string key, float defaultValue) => PlayerPrefs.GetFloat(key, defaultValue);

    #endregion
  }
}
