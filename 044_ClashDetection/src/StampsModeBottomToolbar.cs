/*
 * Stamps-mode toolbar that shows or hides its main container and its dropdown area, and enables a
 * blocker over the toolbar whenever the shared popup-visibility observer reports a change to true.
 * The observer is static, so every toolbar instance shares it. RegisterUI5Popup adds visibility
 * flags to it. Each instance subscribes in Start through Init and unsubscribes in OnDestroy.
 */
using iGUI;
using settings;
using UnityEngine;
using vim;

public class StampsModeBottomToolbar : MonoBehaviour
{
    [SerializeField]
    private iGUIElement container, dropdownContainer;

    [SerializeField]
    public PresetsDropDown_DirectLink presetsDropDown;

    [SerializeField]
    private ui.common.Element blocker;

    public iGUIElement GestureBlockerElement => container;

    /// <summary>
    /// Static, so a popup registered once reaches every toolbar instance, including ones created
    /// later.
    /// </summary>
    private static DynamicAnyPropsObserver observerUI5PopupsVisibility = new DynamicAnyPropsObserver();

    void Start()
    {
        Init();
    }

    protected virtual void Init()
    {
        InitPopupBlocker();
    }

    public virtual void SetVisible(bool visible)
    {
        container.setEnabled(visible);
    }

    public void SetVisibleDropDown(bool visible)
    {
        dropdownContainer.setEnabled(visible);
        // The dropdown's parent rect is refreshed so the layout follows the new enabled state.
        dropdownContainer.container.refreshRect();
    }

    public static void RegisterUI5Popup(IGetEventedProperty<bool> visibilityProp)
    {
        observerUI5PopupsVisibility.AddToAnyFlags(visibilityProp);
    }

    private void InitPopupBlocker()
    {
        // The handler is empty; the blocker does no work of its own when clicked.
        blocker.clickCallback += () => { };

        observerUI5PopupsVisibility.OnChanged += OnUI5PopupsVisibilityChanged;
    }

    private void OnUI5PopupsVisibilityChanged(bool anyPopupVisible)
    {
        blocker.setEnabled(anyPopupVisible);
        // Enabling or disabling the blocker changes the container's contents, so its rect is
        // recomputed.
        container.refreshRect();
    }

    private void OnDestroy()
    {
        observerUI5PopupsVisibility.OnChanged -= OnUI5PopupsVisibilityChanged;
    }
}
