/*
 * Shows one row of the preset list and passes input from its child widgets on as plain events: a
 * selection-toggle click, a click, a right click and a double click. It displays the name, the
 * selected style, the current-preset marker and the shared icon. Height is measured lazily: a
 * caller marks it dirty, the next Update reads the caption's preferred layout height once and
 * reports it through OnHeightUpdated, and the listener decides the size. On tablet the selection
 * toggle is shown and the caption's left inset changes.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ui5;
using ui6;

public class PresetEditorElementPreset : BaseView5
{
	private const float textLeftOffsetTablet = 2f;
	private const float textLeftOffsetNotTablet = 12f;
	
    [SerializeField] private Text nameCaption;
    [SerializeField] private ButtonToggle5 selectionToggle;
    [SerializeField] private MultiStateButton6 multyStyle;
    [SerializeField] private Image shareIcon;
    
    [SerializeField] private GameObject isCurrentPreset;
    [SerializeField] private RightClickArea rightClickArea;
    [SerializeField] private DoubleClickButton doubleClickBtn;

    public RectTransform rectTransform => thisContainer;
    
    public event Action OnSelectToggleClick;
    public event Action OnClick;
    public event Action<float> OnHeightUpdated;
    public event Action OnRightClick;
    public event Action OnDoubleClick;

    private bool isHeightDirty = false;
  
	private void Awake ()
    {
        selectionToggle.clickCallback += () => { OnSelectToggleClick?.Invoke(); };
        doubleClickBtn.onClick.AddListener(() =>
        {
             OnClick?.Invoke();
        });
        // thisContainer is assigned here, so rectTransform and SetHeight rely on Awake having run
        // first.
        thisContainer = transform as RectTransform;
        rightClickArea.onRightClick += () => { OnRightClick?.Invoke(); };
        doubleClickBtn.onDoubleClick.AddListener(() => { OnDoubleClick?.Invoke(); });

        // The toggle is active only when IsTablet is true. The caption's left inset is then 2
        // units instead of 12, and its bottom offset is kept as it was.
        selectionToggle.gameObject.SetActive(RuntimePropertiesShared.IsTablet.Value);

        if (RuntimePropertiesShared.IsTablet.Value)
        {
	        nameCaption.rectTransform.offsetMin = new Vector2(textLeftOffsetTablet, nameCaption.rectTransform.offsetMin.y);
        }
        else
        {
	        nameCaption.rectTransform.offsetMin = new Vector2( textLeftOffsetNotTablet, nameCaption.rectTransform.offsetMin.y);
        }
    }

    private void Update()
    {
        // Deferring to Update folds several SetHeightDirty calls made in one frame into a single
        // measurement and a single OnHeightUpdated.
        if (!isHeightDirty) return;
        isHeightDirty = false;
        RefreshNameHeight();
    }

    public void SetHeight(float h)
    {
        var d = rectTransform.sizeDelta;
        d.y = h;
        rectTransform.sizeDelta = d;
    }

    public void SetSelected(bool value)
    {
        selectionToggle.SetState(value);
        // State index 1 is the selected style and 0 the unselected one, kept in step with the
        // toggle.
        multyStyle.SetState(value ? 1 : 0);
    }

    public void SetCurrentPreset(bool value)
    {
        isCurrentPreset.SetActive(value);
    }

    public void SetName(string name)
    {
       
        this.nameCaption.text = name;
    }

    public void SetHeightDirty() => isHeightDirty = true;

    public void SetIsShared(bool value) => shareIcon.gameObject.SetActive(value);

    private void RefreshNameHeight()
    {
	    // Only the caption's preferred height is measured and reported; this view never resizes
	    // itself here.
	    float height = LayoutUtility.GetPreferredHeight(this.nameCaption.rectTransform); 
		 
	    OnHeightUpdated?.Invoke(height);
    }
}
