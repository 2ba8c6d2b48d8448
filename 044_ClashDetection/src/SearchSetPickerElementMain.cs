/*
 * Main row view of the search-set picker: shows the name, file or folder icon, expand arrow,
 * indent and selection style, and turns its Unity button clicks into plain C# events that the row
 * data object subscribes to. Instances are pooled, so all state is set through the Set methods
 * each time a row is bound.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ui5;
using ui6;
using aux;
using Object = UnityEngine.Object;

public class SearchSetPickerElementMain : ui6.BaseView5
{
    public Text Name;
    [SerializeField]
    private ColorToggleInteractable5 toggleStyle;

    [SerializeField]
    private Button toggleButton;

    [SerializeField]
    private Button expandBtn;
    [SerializeField]
    private DoubleClickButton clickArea;

    [SerializeField]
    private GameObject arrowObj;

    [SerializeField]
    private GameObject arrowOpened;

    [SerializeField]
    private GameObject arrowClosed;

    [SerializeField]
    private UnityEngine.UI.Image iconImg;

    [SerializeField]
    private LayoutElement hierarchyLevelElt;

    [SerializeField]
    private MultiStateButton6 multistyle;

    [SerializeField]
    private Sprite file;
    [SerializeField]
    private Sprite folder;
    

    public event Action OnClick;

    public event Action OnDoubleClick;

    public event Action OnExpandBtnClick;

    public event Action OnToggleBtnClicked;

    /// <summary>
    /// Listeners are added once per instance and survive pooled reuse; subscribers come and go
    /// through the C# events instead.
    /// </summary>
    new void Awake()
    {
        expandBtn.onClick.AddListener(
            () => {
                OnExpandBtnClick?.Invoke();
            }
        );

        clickArea.onClick.AddListener(() => {OnClick?.Invoke(); });
        clickArea.onDoubleClick.AddListener(() => { OnDoubleClick?.Invoke(); });
        toggleButton.onClick.AddListener(() => { OnToggleBtnClicked?.Invoke(); });
        thisContainer = this.transform as RectTransform;
    }
    public void SetIsToggleEnabled(bool value)
    {
        toggleButton.gameObject.SetActive(value);
    }
    public void SetIsSelectable(bool value)
    {
        clickArea.button.interactable = value;
    }
    public void SetName(string name)
    {
        this.Name.text = name;
    }

    public void SetIsSelected(bool value)
    {
        // State 1 is the selected style and 0 the normal one; the toggle style follows the same
        // flag.
        multistyle.SetState(value ? 1 : 0);
        toggleStyle.SetState(value);
    }

    public void SetIsOpen(bool value)
    {
        if (value)
        {
            arrowOpened.SetActive(true);
            arrowClosed.SetActive(false);
        }
        else
        {
            arrowClosed.SetActive(true);
            arrowOpened.SetActive(false);
        }
    }

    public void SetLevel(int level)
    {
        // 8 units of indent per level, the same step used in the row's width calculation.
        hierarchyLevelElt.minWidth = level * 8;
    }

    /// <summary>
    /// Also hides the arrow, so arrow visibility must be set after this call.
    /// </summary>
    public void SetIsFolder(bool isFolder)
    {
        iconImg.sprite = isFolder ? folder : file;
        SetArrowIsVisible(false);
    }

    public void SetArrowIsVisible(bool value)
    {
        arrowObj.SetActive(value);
    }

    public RectTransform rectTransform => thisContainer;
}
