// Written from their callers (GUISelectStampPopup, GUISelectStampForIssueCreation, InfoElements6,
// DynamicElementPresenterFactory): the stamp picker's rows and the delimiter with a localised caption.
using aux;
using info;
using ui6;
using ui.groups_list;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One stamp of the stamp picker, in its category's group; the search matches its abbreviation
/// and description.
/// </summary>
public class StampSelectableToggleablePresenter : SelectableToggleablePresenter<SelectAbrInfoElementView, IStampDataForList>,
    IToggleablePresenterInGroup, ICommonPresenterInGroup, IFilterableByString
{
    public struct InitData
    {
        public IStampDataForList data;
        public string groupId;
        public string orderInGroup;
        public SelectAbrInfoElementView prefab;

        public InitData(IStampDataForList data, string groupId, string orderInGroup, SelectAbrInfoElementView prefab)
        {
            this.data = data;
            this.groupId = groupId;
            this.orderInGroup = orderInGroup;
            this.prefab = prefab;
        }
    }

    public IStampDataForList creationData => data;
    public string groupId { get; set; }
    public string orderInGroup { get; set; }
    public string filterString { get; }

    public StampSelectableToggleablePresenter(InitData initData) : base(initData.data, initData.prefab, initData.prefab.height)
    {
        groupId = initData.groupId;
        orderInGroup = initData.orderInGroup;
        filterString = $"{initData.data.ABR} {initData.data.desc}";
    }

    protected override void RefreshView()
    {
        if (IsViewExist)
        {
            View.Toggle(IsToggled);
            View.Refresh(data.ABR, data.desc);
        }
    }
}

/// <summary>
/// A stamp row: its abbreviation and description, highlighted while toggled.
/// </summary>
public class SelectAbrInfoElementView : BaseView5, IClickable
{
    [SerializeField] private Image background;
    [SerializeField] private Button btn;
    [SerializeField] private ZText abrLabel;
    [SerializeField] private ZText descLabel;
    [SerializeField] private Color highlightedColor;
    [SerializeField] private float _height;

    public event System.Action OnClick;

    public float height => _height;

    private void Awake()
    {
        btn.onClick.AddListener(() => OnClick?.Invoke());
    }

    public void Refresh(string abr, string desc)
    {
        abrLabel.text = abr;
        descLabel.text = desc;
    }

    public void Toggle(bool state)
    {
        background.color = state ? highlightedColor : Color.white;
    }
}

/// <summary>
/// A group delimiter whose caption is a key of the string table, shown in the user's language.
/// </summary>
public class CommonDelimeterWithLocalizedTextView : BaseView5, IDelimiterView
{
    [SerializeField] private RectTransform heightElement;
    [SerializeField] private GameObject labelElement;
    [SerializeField] private ZText label;
    [SerializeField] private float heightWithText;
    [SerializeField] private float heightWithoutText;

    public float HeightWithoutText => heightWithoutText;
    public float HeightWithText => heightWithText;

    public void Refresh(string text, bool labelVisible, float height)
    {
        label.text = labelVisible ? UserText.GetLocalizedString(text) : text;
        labelElement.SetActive(labelVisible);
        heightElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
    }
}
