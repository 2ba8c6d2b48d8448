/*
 * Shows one sheet import row and turns its UI clicks into plain events. Awake wires each button to
 * an event of this view once. The model's RefreshView calls ResetEvents and then subscribes again,
 * so a recycled view reports clicks only to its current model. Refresh copies the model's state
 * into labels, toggles and input fields. Typing or picking a name from the suggestion list writes
 * editingName and editingDescription straight back into the model. Update keeps showing the
 * suggestion list while the name field is focused during editing.
 */
using aux;
using System;
using System.Linq;
using ui5;
using UnityEngine;
using UnityEngine.UI;
using ralveto;

public class SheetImportElementView : MonoBehaviour, IView5
{ 
    [SerializeField]
    private RectTransform rect;
    [SerializeField]
    private Toggle5 toggleErrorPanel;
    [SerializeField]
    private Toggle5 toggleEditMode;
    [SerializeField]
    private Text nameText;
    [SerializeField]
    private Text importErrorText;
    [SerializeField]
    private Text stickText;
    [SerializeField]
    private Text descText;
    [SerializeField]
    private InputField nameInputField;
    [SerializeField]
    private InputField descInputField;
    [SerializeField]
    private Button startEditBtn;
    [SerializeField]
    private Button confirmEditBtn;
    [SerializeField]
    private Button cancelEditBtn;
    [SerializeField]
    private ListSelectName selectNameScroll;
    [SerializeField]
    private Toggle5 toggleExclude;
    [SerializeField]
    private Button excludeBtn;
    [SerializeField]
    private Button includeBtn;
    [SerializeField]
    private Image regognitionImg;
    [SerializeField]
    private Text nameText2;
    [SerializeField]
    private Button importedImgBtn;
    [SerializeField]
    private Image importedImg;
    [SerializeField]
    private Button rotateBtn;
    [SerializeField]
    private Toggle5 selectedNewToggle;
    [SerializeField]
    private ToggleActive5 wouldRemove3dOverlayWarningContainer;
    [SerializeField]
    private Button wouldRemove3dOverlayWarningButton;
    [SerializeField]
    private Toggle5 toggleEmptyConnection;
    [SerializeField]
    private ColorToggle5 greyBackgroundToggle;
    [SerializeField]
    private UIDocumentPreview oldImg;
    [SerializeField]
    private Text replaceText;
    [SerializeField]
    private Button oldImgBtn;
    [SerializeField]
    private Button disconnectBtn;
    [SerializeField]
    private Button changeConnectionBtn;
    [SerializeField]
    private Toggle5 selectedOldToggle;
    [SerializeField]
    private Image triangleTo;
    [SerializeField]
    private Button connectBtn;

    /// <summary>
    /// This is assigned in Refresh; the input and selection handlers use it without a null check,
    /// so they rely on Refresh having run first.
    /// </summary>
    private SheetImportElementModel model;
    public bool reparentOnRecycle => true;

    public event Action OnEdit = () => { };
    public event Action OnEditCancel = () => { };
    public event Action OnEditConfirm = () => { };
    public event Action OnConnectClicked = () => { };
    public event Action OnDisconnectClicked = () => { };
    public event Action OnExcludeClicked = () => { };
    public event Action OnIncludeClicked = () => { };
    public event Action OnImportedDocClicked = () => { };
    public event Action OnOldDocClicked = () => { };
    public event Action OnRotateClicked = () => { };

    /// <summary>
    /// Every event is replaced by a no-op rather than having handlers removed one by one, which
    /// discards all subscribers left from the previous model.
    /// </summary>
    public void ResetEvents()
    {
        OnEdit = () => { };
        OnEditCancel = () => { };
        OnEditConfirm = () => { };
        OnConnectClicked = () => { };
        OnDisconnectClicked = () => { };
        OnExcludeClicked = () => { };
        OnIncludeClicked = () => { };
        OnImportedDocClicked = () => { };
        OnOldDocClicked = () => { };
        OnRotateClicked = () => { };
    }

    /// <summary>
    /// The UI listeners are added once per view lifetime and only raise this view's events, so
    /// changing models needs no listener changes. Both connect and change-connection raise
    /// OnConnectClicked.
    /// </summary>
    private void Awake()
    {
        startEditBtn.onClick.AddListener(() => OnEdit());
        cancelEditBtn.onClick.AddListener(() => OnEditCancel());
        confirmEditBtn.onClick.AddListener(() => OnEditConfirm());
        connectBtn.onClick.AddListener(() => OnConnectClicked());
        changeConnectionBtn.onClick.AddListener(() => OnConnectClicked());
        disconnectBtn.onClick.AddListener(() => OnDisconnectClicked());
        excludeBtn.onClick.AddListener(() => OnExcludeClicked());
        includeBtn.onClick.AddListener(() => OnIncludeClicked());
        oldImgBtn.onClick.AddListener(() => OnOldDocClicked());
        importedImgBtn.onClick.AddListener(() => OnImportedDocClicked());
        rotateBtn.onClick.AddListener(() => OnRotateClicked());
        nameInputField.onValueChanged.AddListener(NameVauleChange);
        descInputField.onValueChanged.AddListener(DescValueChange);
        wouldRemove3dOverlayWarningButton.onClick.AddListener(ShowOverlaysWarning);

        selectNameScroll.Init();
        selectNameScroll.OnSelected += HandleNameSelected;
    }

    /// <summary>
    /// Picking an existing sheet fills both the name and the description from that sheet; any other
    /// entry fills only the name.
    /// </summary>
    private void HandleNameSelected(IGotName name)
    {
        if (name is SheetFilterWrapper wrapper)
        {
            var sheet = wrapper.sheet;
            if (sheet != null)
            {
                nameInputField.text = sheet.Name();
                // The model is given the field's text as it was set, after the field's own change
                // handler has run.
                model.editingName = nameInputField.text;
                descInputField.text = sheet.GetDescription();
                model.editingDescription = descInputField.text;
            }
        }
        else
        {
            nameInputField.text = name.nameStr;
            model.editingName = name.nameStr;
        }
    }

    private void NameVauleChange(string name)
    {
        model.editingName = name.FormatStringFromInputField();
    }

    private void DescValueChange(string desc)
    {
        model.editingDescription = desc.FormatStringFromInputField();
    }

    /// <summary>
    /// y is a downward offset. For example, y = 120 places the row at anchored position (0, -120).
    /// </summary>
    public void Repaint(float y)
    {
        rect.anchoredPosition = new Vector2(0f, -y);
    }

    public void Refresh(SheetImportElementModel _model)
    {
        model = _model;
        // A failed document shows only the error panel text and skips all other fields.
        toggleErrorPanel.SetState(model.isFailedDocumentStub);
        if (model.isFailedDocumentStub)
        {
            importErrorText.text = string.Format(UserText.InvalidDocument, System.IO.Path.GetFileName(model.filePath));
        }
        else
        {
            nameText.text = model.sheetName;
            // The separator label is shown only when there is a non-empty description.
            stickText.gameObject.SetActive(!string.IsNullOrEmpty(model.description));
            descText.text = model.description ?? string.Empty;

            toggleEditMode.SetState(model.isEditing);
            nameInputField.text = model.editingName;
            descInputField.text = model.editingDescription;
            RefreshNameScroll();

            wouldRemove3dOverlayWarningContainer.SetState(model.connectionWouldRemove3DOverlays);

            nameText2.text = model.pagedDocName;

            selectedNewToggle.SetState(model.selectedNew);
            selectedOldToggle.SetState(model.selectedOld);

            ralveto.Project.Sheet doc2Replace = model.doc2Replace;
            // Without a connection, the empty-connection state is shown, the arrow is hidden and
            // the old preview is cleared.
            toggleEmptyConnection.SetState(doc2Replace == null);
            triangleTo.gameObject.SetActive(doc2Replace != null);
            if (doc2Replace != null)
            {
                replaceText.text = doc2Replace.GetFullNameWithRevision();
                oldImg.Refresh(doc2Replace);
            }
            else
            {
                oldImg.Clear();
            }

            greyBackgroundToggle.SetState(model.isExcluded);
            toggleExclude.SetState(model.isExcluded);
            startEditBtn.gameObject.SetActive(!model.isExcluded);
            rotateBtn.gameObject.SetActive(!model.isExcluded);
            disconnectBtn.gameObject.SetActive(!model.isExcluded);
            // The change-connection button appears only for rows that are not excluded, like the
            // other actions.
            changeConnectionBtn.gameObject.SetActive(!model.isExcluded);
            // Connect also needs at least one sheet in the project to connect to.
            connectBtn.gameObject.SetActive(HelperV5.IsProjectHasSheets() && !model.isExcluded);
        }
    }

    /// <summary>
    /// The label joins the name and description with a hyphen, such as "A101-Plan", or is just
    /// "A101" when there is no description.
    /// </summary>
    private void ShowOverlaysWarning()
    {
        var textKey = $"{model.sheetName ?? ""}";
        if (!string.IsNullOrEmpty(model.description))
            textKey += $"-{model.description}";
        var msg = string.Format(UserText.SheetOverlaysWillBeLostFormat, textKey);
        SingletonShared<IMessageBoxPopup>.Instance.ShowWarning(msg);
    }

    private void Update()
    {
        // OnSelect callback in selectNameScroll works wrong. It triggers after InputField onValueChanged even.
        // So, it's easier to poll actual status
        if (!Input.GetMouseButton(0) && model != null)
            selectNameScroll.gameObject.SetActive(model.isEditing && nameInputField.isFocused);
    }

    public void UpdateThumbnailTexture(Sprite img)
    {
        importedImg.sprite = img;
    }

    public void UpdateStampTexture(Sprite img)
    {
        regognitionImg.sprite = img;
    }

    /// <summary>
    /// The suggestions are the project's existing sheets, and the list is filled only while
    /// editing.
    /// </summary>
    private void RefreshNameScroll()
    {
        selectNameScroll.gameObject.SetActive(model.isEditing && nameInputField.isFocused);
        selectNameScroll.IsActive = model.isEditing;
        if (model.isEditing)
            selectNameScroll.Refresh(model.existingSheets.Select(m => new SheetFilterWrapper(m)).ToList<IGotName>());
        else
            selectNameScroll.Clear();
    }

    /// <summary>
    /// The sprites are detached before the model releases their textures, so the view never keeps a
    /// released texture.
    /// </summary>
    public void BeforeRelease()
    {
        UpdateThumbnailTexture(null);
        UpdateStampTexture(null);
    }
}
