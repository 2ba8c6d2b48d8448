/*
 * Top-level row of the test list showing a name. Awake forwards its click, toggle, right-click and
 * double-click areas each to its own event. SetIsSelected sets the click area's state to 1 or 0,
 * SetName sets the caption, and SetPosition places the row.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using SelInspector;
using ui6;

namespace ClashDetection.TestPanel
{
  public class MainRowElement : MonoBehaviour
  {
    public event Action OnClicked;
    public event Action OnToggleClicked;
    public event Action OnRightClicked;
    public event Action OnDoubleClicked;
    
    public ButtonStateController ButtonStateController;
    
    [SerializeField] private RectTransform RectTransform;
    [SerializeField] private Text NameCaption;
    [SerializeField] private Button ToggleClickArea;
    [SerializeField] private MultiStateButton6 ClickArea;
    [SerializeField] private RightClickArea rightClickArea;
    [SerializeField] private DoubleClickButton doubleClickHandler;
    
    
    private void Awake()
    {
      ClickArea.OnClick.AddListener(() => OnClicked?.Invoke());
      // The toggle area raises OnToggleClicked rather than OnClicked, so listeners can tell a
      // toggle apart from an ordinary click.
      ToggleClickArea.onClick.AddListener(() => OnToggleClicked?.Invoke());
      rightClickArea.onRightClick += () => OnRightClicked?.Invoke();
      doubleClickHandler.onDoubleClick.AddListener(() => OnDoubleClicked?.Invoke());
    }

    public void SetIsSelected(bool value)
    {
      ClickArea.SetState(value ? 1 : 0);
    }

    public void SetName(string value)
    {
      NameCaption.text = value;
    }

    public void SetPosition(float x, float y)
    {
      // y is negated, so callers pass a downward distance from the anchor.
      RectTransform.anchoredPosition = new Vector2(x, -y);
    }
  }
}
