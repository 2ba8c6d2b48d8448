/*
 * Dropdown with one toggle button per eHeaderType, used to switch columns on and off. Awake builds
 * pooled buttons captioned from ClashTestsColumnsHelper. A click only raises OnColumnClicked, so
 * the owner must call SetIsColumnEnabled to change the toggle. Expanding sizes the body, with
 * height set once after the build and width every time from the widest caption. A language change
 * recaptions all buttons and recomputes the width.
 */
using System;
using System.Linq;
using ClashDetection.ResultsPanel;
using Localization;
using static ObjectPool;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using aux;

namespace ClashDetection.TestPanel
{
  public class TestPanelColumnSwitcherDropdown : DropdownWithCanvas
  {
    public event Action<eHeaderType> OnColumnClicked;

    public bool IsActive => Expanded;

    public override bool Expanded
    {
      get => base.Expanded;
      set
      {
        base.Expanded = value;

        if (value)
        {
          // Height is recomputed only on the first expand after BuildButtonList sets the flag,
          // while width is recomputed on every expand.
          if (isHeightDirty)
          {
            isHeightDirty = false;
            RefreshHeight();
          }
          
          RefreshWidth();
        }
      }
    }

    [HeaderAttribute("ColumnSwitcher")] [SerializeField] private ToggleableSmartHoverButton buttonPrefab;
    [SerializeField] private RectTransform bodyRT;
    [SerializeField] private RectTransform content;
    [SerializeField] private RectTransform container;

    private bool isHeightDirty;
    private const float addHeightOffset = 12f;
    private ToggleableSmartHoverButton[] buttons;
    private Action changedLanguageHandler;
    private SmartHoverActionList actionList;

    protected override void Awake()
    {
      base.Awake();
      actionList = new SmartHoverActionList();
      BuildButtonList();

      LocalizationImpl.Instance.OnLanguageWasChanged += LanguageChangedHandler;
    }

    private void OnDestroy()
    {
      LocalizationImpl.Instance.OnLanguageWasChanged -= LanguageChangedHandler;
    }

    public void SetIsColumnEnabled(eHeaderType type, bool value)
    {
      int index = (int)type;
      // The button index equals the enum value, as in BuildButtonList, and out-of-range types are
      // ignored.
      if (index >= 0 && index < buttons.Length)
      {
        buttons[index].SetIsToggled(value);
      }
    }

    private void BuildButtonList()
    {
      // Builds one button per eHeaderType value 0 to 23, so buttons[i] belongs to (eHeaderType)i.
      var num = 24;

      buttonPrefab.CreatePool(num);
      buttons = new ToggleableSmartHoverButton[num];

      for (int i = 0; i < num; i++)
      {
        eHeaderType type = (eHeaderType)i;
        var headerData = ClashTestsColumnsHelper.GetData(type);

        var btn = buttonPrefab.Spawn(content);
        btn.SetCaption(headerData.Name);
        btn.RefreshTooltip(ClashTestsColumnsHelper.GetTooltipCaption(type));

        // Each closure captures its own btn and headerData, because both are declared inside the
        // loop. A language change re-reads headerData.Name for every button.
        changedLanguageHandler += () => btn.SetCaption(headerData.Name);
        btn.SetIsToggled(headerData.IsEnabled);
        actionList.Add(btn, () => OnDropdownbuttonClicked(btn, type));
        
        buttons[i] = btn;
      }

      isHeightDirty = true;
    }

    private void RefreshHeight()
    {
      // Height is the content height plus 12, capped at the container height. For example, content
      // 300 in a 250 container gives 250.
      var height = Mathf.Min(content.rect.height + addHeightOffset, container.rect.height);
      bodyRT.sizeDelta = new Vector2(bodyRT.sizeDelta.x, height);
    }
    
    private void OnDropdownbuttonClicked(ToggleableSmartHoverButton button, eHeaderType type)
    {
      OnColumnClicked?.Invoke(type);
    }

    private void RefreshWidth()
    {
      // Width is the widest caption plus 54. For example, a widest caption of 120 gives a body
      // width of 174.
      var addWidth = 54f;
      float halfWidth = 0f;
      foreach (var button in buttons)
      {
        halfWidth = Mathf.Max(HelperV5.CalculateCaptionWidth(button.Label, button.Caption), halfWidth);

      }

      halfWidth += addWidth;

      bodyRT.sizeDelta = new Vector2(halfWidth, bodyRT.sizeDelta.y);
    }

    private void LanguageChangedHandler()
    {
      // Captions are updated before RefreshWidth, so the width is measured from the new language's
      // text.
      changedLanguageHandler?.Invoke();
      RefreshWidth();
    }
  }
}
