/*
 * Holds two inspector models that store shape or text style values and raise OnModelWasChanged
 * only when a value actually changes, plus the image-backed markup drawer built on
 * InnerMarkupsDrawer. MarkupShapeDrawer5 turns issue markup data into drawable markups through
 * Refresh and remembers the issue marker each markup came from, so a mouse hit maps back to its
 * issue. MarkupShapeDrawer5Base supplies the UI side: the rendered texture goes into an Image
 * sprite, and visibility also toggles the container objects.
 */
using aux;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using static UnityEngine.EventSystems.PointerEventData;
using static global::SheetsHelper;
using vim;
using Vector2 = UnityEngine.Vector2;
using Color = UnityEngine.Color;

namespace markup
{
  public class TestPrimitiveInspectorModel : IPrimitiveInspectorModel
  {
    private vim.ColorTypeEnum _backgroundColor;
    private OpacityTypeEnum _opacity;
    private vim.ColorTypeEnum _borderColor;
    private int _weight;
    private LineTypeEnum _lineType;
    /// <summary>
    /// Does nothing; the inspector can call it, but no values are saved.
    /// </summary>
    public void SaveShapeProps()
    { }

    public vim.ColorTypeEnum BackgroundColor
    {
      get => _backgroundColor; set
      {
        // Equal values return early, so listeners are not notified for no-op sets.
        if (_backgroundColor == value)
        { return; }

        _backgroundColor = value;
        OnModelWasChanged?.Invoke();
      }
    }

    public OpacityTypeEnum BackgroundOpacity
    {
      get => _opacity; set
      {
        if (_opacity == value)
        { return; }

        _opacity = value;
        OnModelWasChanged?.Invoke();
      }
    }

    public vim.ColorTypeEnum BorderColor
    {
      get => _borderColor; set
      {
        if (_borderColor == value)
        { return; }

        _borderColor = value;
        OnModelWasChanged?.Invoke();
      }
    }

    public int BorderWeight
    {
      get => _weight; set
      {
        if (_weight == value)
        { return; }

        _weight = value;
        OnModelWasChanged?.Invoke();
      }
    }

    public LineTypeEnum BorderLineType
    {
      get => _lineType; set
      {
        if (_lineType == value)
        { return; }

        _lineType = value;
        OnModelWasChanged?.Invoke();
      }
    }

    /// <summary>
    /// The cast truncates toward zero: speed 0.4 adds 0, 1.3 adds 2, -0.7 subtracts 1. There is no
    /// clamp, so repeated calls can make the weight negative.
    /// </summary>
    public void ChangeBorderWeight(float speed)
    {
      if (Mathf.Approximately(speed, 0.0f))
      { return; }

      BorderWeight += (int)(speed * 2);
    }

    public event Action OnModelWasChanged;
  }
  public class TestTextInspectorModel : ITextInspectorModel
  {
    private vim.ColorTypeEnum _textColor;
    private int _textSize;
    private TextAlignmentEnum _textAlignment;
    private vim.ColorTypeEnum _backgroundColor;
    private OpacityTypeEnum _opacity;
    private vim.ColorTypeEnum _borderColor;
    private int _weight;
    private LineTypeEnum _lineType;

    public void SaveShapeProps()
    { }

    public vim.ColorTypeEnum TextColor
    {
      get => _textColor;
      set
      {
        if (_textColor == value)
        { return; }

        _textColor = value;
        OnModelWasChanged?.Invoke();
      }
    }

    public int TextSize
    {
      get => _textSize;
      set
      {
        if (_textSize == value)
        { return; }

        _textSize = value;
        OnModelWasChanged?.Invoke();
      }
    }

    public TextAlignmentEnum TextAlignment
    {
      get => _textAlignment;
      set
      {
        if (_textAlignment == value)
        { return; }

        _textAlignment = value;
        OnModelWasChanged?.Invoke();
      }
    }

    /// <summary>
    /// Same truncation as ChangeBorderWeight: speed 0.6 adds 1 to the text size, 0.3 adds nothing.
    /// </summary>
    public void ChangeTextSize(float speed)
    {
      if (Mathf.Approximately(speed, 0f))
      { return; }

      TextSize += (int)(speed * 2);
    }

    public vim.ColorTypeEnum BackgroundColor
    {
      get => _backgroundColor;
      set
      {
        if (_backgroundColor == value)
        { return; }

        _backgroundColor = value;
        OnModelWasChanged?.Invoke();
      }
    }

    public OpacityTypeEnum BackgroundOpacity
    {
      get => _opacity;
      set
      {
        if (_opacity == value)
        { return; }

        _opacity = value;
        OnModelWasChanged?.Invoke();
      }
    }

    public vim.ColorTypeEnum BorderColor
    {
      get => _borderColor;
      set
      {
        if (_borderColor == value)
        { return; }

        _borderColor = value;
        OnModelWasChanged?.Invoke();
      }
    }

    public int BorderWeight
    {
      get => _weight;
      set
      {
        if (_weight == value)
        { return; }

        _weight = value;
        OnModelWasChanged?.Invoke();
      }
    }

    public LineTypeEnum BorderLineType
    {
      get => _lineType;
      set
      {
        if (_lineType == value)
        { return; }

        _lineType = value;
        OnModelWasChanged?.Invoke();
      }
    }

    public void ChangeBorderWeight(float speed)
    {
      if (Mathf.Approximately(speed, 0.0f))
      { return; }

      BorderWeight += (int)(speed * 2);
    }
    public event Action OnModelWasChanged;
  }
  /// <summary>
  /// Class implements displaying of markups in 3 steps:
  ///   1. Create textMarkups using info you got from server (See IMarkupProvider for step 1 implementation example)
  ///   2. on every Update call decide: if .SaveShapeProps was called - then do temporary shape. 
  ///                                                   else - do we Update.
  ///   3. on every Update call decide: if Evaluating && there is temporary shape - then temporary shape.Draw 
  ///                                                    else - Draw all created Update Shapes
  /// </summary>
  public class MarkupShapeDrawer5 : MarkupShapeDrawer5Base<IDrawbleMarkup>, IHasClickableIssueMarkups
  {
    /// <summary>
    /// Maps each drawable markup to the issue marker it was built from; a later issue sharing the
    /// same markup overwrites the entry.
    /// </summary>
    private Dictionary<IDrawbleMarkup, MarkerComponent> shape2issue = new Dictionary<IDrawbleMarkup, MarkerComponent>();
    public void Show(List<IssueAndMarkups> issueAndMarkups, IVectorTexureView vectorView, Rect rect, Rect? customVectorDocumentViewportUIRect )
    {
      // Passed to Refresh as the populate step, so it runs after Clear has emptied both the markup
      // list and this map.
      Action add = () =>
      {
        // A null list is treated as empty, so Refresh still clears and renders.
        if(issueAndMarkups == null)
        { issueAndMarkups =  new List<IssueAndMarkups>();  }
        foreach (var byIssue in issueAndMarkups)
        {
          foreach (var data in byIssue.rawMarkups)
          {
            var drawbleMarkup = data.GetDrawbleMarkup();
            if (drawbleMarkup != null)
            {
              drawbleMarkup.ChangeImageSize(rect.size);
              shape2issue[drawbleMarkup] = byIssue.marker;
              // Appended in issue order, so markups of later issues are drawn above earlier ones
              // and win hit tests.
              AddMarkup(drawbleMarkup, -1);
            }
          }
        }
      }; 
      Refresh(add, vectorView, rect, customVectorDocumentViewportUIRect);
    }

    /// <summary>
    /// Returns the marker of the front markup under the screen point, or null when nothing is hit
    /// or the hit markup has no recorded issue.
    /// </summary>
    public MarkerComponent IsMouseOverIssueMarkup(Vector2 mouse)
    {
      var foundMarkup = IsMouseOverMarkup(mouse);
      if (foundMarkup != null && shape2issue.TryGetValue(foundMarkup, out var marker))
      { return marker; }
      return null;
    }

    public override void Clear()
    {
      // The map is emptied before the base class removes the markups.
      shape2issue.Clear();
      base.Clear();
    }

  }

  public class MarkupShapeDrawer5Base<T> : InnerMarkupsDrawer<T>, IMarkupMouseTransformer where T : class, IDrawbleMarkup
  {
    [SerializeField]
    private GameObject container;
    [SerializeField]
    protected Image img;

    protected override void SetTexture(Texture2D texture)
    {
      // Each new texture replaces the Image sprite with a fresh one built from it.
      img.sprite = TextureHelper.CreateSprite(texture);
    }

    public override bool Visible 
    { 
      get => base.Visible;
      set
      {
        // Base logic runs first, linking and rendering on show, before the UI objects are
        // switched.
        base.Visible = value;

        container.SetActive(value);
        img.gameObject.SetActive( value );
      }
    }
    public void SetMarkupsOpacity(float alpha = 1)
    {
      // Tints the image white with the given alpha, so only its transparency changes.
      img.color = new Color(1, 1, 1, alpha);
    }
  }
}
