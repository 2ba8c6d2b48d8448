/*
 * Shows one property row of a preset: a category-and-property picker, a remove button, a drag
 * handle, a drop area and top and bottom drop borders. Awake turns remove clicks and user changes
 * in the picker into OnRemoveClicked and OnUserChangeCatOrProp. It also initializes the picker
 * with the data source held by the Panels3D singleton. A presenter drives the row: it pushes an
 * attribute in with SetProp, reads the picked category and property back, switches edit mode, and
 * moves the row.
 */
using System;
using aux;
using input2;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.UI;
using ui6;
using ralveto.db;
using static ralveto.Project.Props5.Search.PropertyCondition;

public class PresetEditorElementProperty : BaseView5
{
    [SerializeField] private CategoryAndPropertyPickers categoryAndPropPicker = null;
    [SerializeField] private Button removeBtn = null;

    [SerializeField] private GameObject clickBlocker = null;
    public RectTransform draggedArea;
    public RectTransform dropArea;
    public GameObject topBorder;
    public GameObject botBorder;

    [SerializeField] private Button buttonCategory = null;
    [SerializeField] private Button buttonProperty = null;

    public RectTransform rectTransform => thisContainer;
    public event Action OnRemoveClicked;
    public event Action OnUserChangeCatOrProp;

    private void Awake()
    {
        removeBtn.onClick.AddListener(() => { OnRemoveClicked?.Invoke(); });
        thisContainer = transform as RectTransform;

        PropertyConditionDataSource _dataSource = LSingleton<Panels3D>.Instance.dataSource;
        this.categoryAndPropPicker.Init( _dataSource );

        categoryAndPropPicker.OnUserChangedSelection += OnUserChangeSelection_Handler;
    }

    public void SetIsInteractble(bool value)
    {
        buttonCategory.interactable = value;
        buttonProperty.interactable = value;
    }

    public void ConsumeInput(IReusableData inputData)
    {
        categoryAndPropPicker.Consume(inputData);
    }

    private void OnUserChangeSelection_Handler()
    {
        OnUserChangeCatOrProp?.Invoke();
    }

    public CategoryData GetCategory() => categoryAndPropPicker.currentCategory;

    public PropertyData GetProperty() => categoryAndPropPicker.currentProperty;

    public void SetProp(AttribBase attr)
    {
        // A non-null attribute fills the picker with its category name and display name plus a
        // property built from the attribute itself.
        if (attr != null) 
        {
            this.categoryAndPropPicker.SetData(
                new CategoryData(new NameType(attr.category_name, attr.category_display_name)),
                new PropertyData(attr));
        }
        else
        {
            // A null attribute clears both the category and the property in the picker.
            categoryAndPropPicker.SetData(null, null);
        }
    }

    /// <summary>
    /// Edit mode shows the remove button and the drag handle and turns the click blocker off.
    /// Read-only mode hides both and turns the blocker on.
    /// </summary>
    public void ToggleCanBeEdited(bool value)
    {
        removeBtn.gameObject.SetActive(value);
        
        draggedArea.gameObject.SetActive(value);

        clickBlocker.SetActive(!value);
    }
    
    /// <summary>
    /// Hands the caller's list to the picker so it can collect the rects of its active dropdown
    /// gesture blockers.
    /// </summary>
    public void GetActiveDropdownGesturesHandlers([NotNull] System.Collections.Generic.List<RectTransform> list)
    {
        this.categoryAndPropPicker.GetActiveGesturesBlockers(list);
    }
    
    public override void SetPosition(float x, float y)
    {
        base.SetPosition(x, y);
        // Whenever the row is repositioned, an open picker dropdown is collapsed, except while VR
        // is active.
        if (!VRManagerShared.Active)
        {
            categoryAndPropPicker.Collapse();
        }
    }
}
