/*
 * Scene-side holder of the picker popup's references, reached through a singleton. On Awake it
 * creates the object pool for the row prefab and sizes the bottom menu and the two buttons for
 * tablet or desktop; visibility is toggled by enabling the canvas, and the title follows the
 * selection mode.
 */
using UnityEngine;
using UnityEngine.UI;
using aux;

public class SearchSetPickerView : MonoBehaviour
{
    public Canvas canvas;
    public Text PopupTitle;

    public SearchSetPickerElementMain RowPrefab;
    public SearchSetPickerIconElement IconLayerPrefab;
    
    public Transform IconsParent;

    public RectTransform content;

    public ScrollRect scrollRect;
    public ScrollRect iconScrollRect;

    public Button btnSelect;
    public Button btnCancel;

    public Button noWhereClickArea;

    public SimpleFilterViewImpl5 Filter;


    static public SearchSetPickerView Instance => Singleton<SearchSetPickerView>.Instance;

    [SerializeField]
    private LayoutElement bottomMenu;

    public GUIGesturesHandler5 GestureHandler;

    private void Awake()
    {
        ObjectPoolExtensions.CreatePool(RowPrefab);

        // The bottom menu is 49 high on tablet and 41 on desktop.
        bottomMenu.minHeight = RuntimePropertiesShared.IsTablet.Value ? 49 : 41;

        RefreshBtnRTByPlatform(btnSelect);
        RefreshBtnRTByPlatform(btnCancel);
    }


    /// <summary>
    /// Tablet buttons are 73 by 30, desktop ones 67 by 24.
    /// </summary>
    private void RefreshBtnRTByPlatform(Button btn)
    {
        ((RectTransform)btn.transform).sizeDelta = new Vector2(RuntimePropertiesShared.IsTablet.Value ? 73 : 67, RuntimePropertiesShared.IsTablet.Value ? 30 : 24);
    }

    public void SetIsVisible(bool value)
    {
        canvas.enabled = value;
    }

    public void RefreshTitle(bool multiSelect)
    {
        PopupTitle.text = multiSelect ? UserText.SearchSetPicker_SelectMany : UserText.SearchSetPicker_SelectOne;
    }
}
