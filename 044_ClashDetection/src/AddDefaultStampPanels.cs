using System;
using aux;
using Localization;
using ui6;
using ui5;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shown when the project has no stamp templates; one of two panels is chosen by whether the user
/// may create stamps.
/// </summary>
public class AddDefaultStampPanels : MonoBehaviour
{
    [SerializeField] private GameObject container;
    
    [Header("Have Rights")]
    [SerializeField] private GameObject hasRightsPanel = null;
    [SerializeField] private Text text1 = null;
    [SerializeField] private Button addDemoStamps = null;
    [SerializeField] private Text text2 = null;
    [SerializeField] private Button createStamp = null;
    [SerializeField] [Header("optional")]private Text text3 = null;
    [SerializeField] private Button manage = null;
    
    [Space] [Header("Don't Have Rights")] 
    [SerializeField] private GameObject noRightsPanel = null;
    [SerializeField] private Text noRightText = null;
    
    
    
    #region Events

    /// <summary>
    /// Called when user clicks AddDemoStamps button
    /// </summary>
    public event Action OnAddDemoStamps = () => {};

    /// <summary>
    /// Called when user clicks CreateStamp button
    /// </summary>
    public event Action OnCreateStamp = () => {};

    /// <summary>
    /// Called when user clicks Manage button
    /// </summary>
    public event Action OnManageStamps = () => {};

    #endregion
    
    
    private void Start()
    {
        text1.text = UserText.StampsDescription + "\n\n" + UserText.ThisProjectHasNoStampTemplates + "\n\n" + UserText.AddCommonStamps;
        // Listeners only forward to the events, whose empty default handlers let them be raised
        // with no subscriber.
        addDemoStamps.onClick.AddListener(() =>
        {
            OnAddDemoStamps();
        });
        text2.text = UserText.CreateFirstStamp;
        createStamp.onClick.AddListener(() =>
        {
            OnCreateStamp();
        });
        // text3 and manage are optional in the layout and may be left unassigned.
        if (text3 != null)
        {
            text3.text = UserText.StampManagerDescription;
        }
        if (manage != null)
        {
            manage.onClick.AddListener(() =>
            {
                OnManageStamps();
            });
        }
        // The no-rights text shares its first two paragraphs with text1 and differs only in the
        // last.
        noRightText.text = UserText.StampsDescription + "\n\n" + UserText.ThisProjectHasNoStampTemplates + "\n\n" + UserText.YouDontHaveRightsToCreateStamps;
    }

    #region Public Functions

    /// <summary>
    /// Shows panel that default stamps can be added with user having the rights
    /// </summary>
    public void ShowHasRightsPanel()
    {
        // The outer container must be on as well, or neither panel shows.
        ToggleVisible(true);
        TogglePanelVisible(true);
    }

    /// <summary>
    /// Shows panel that says that default stamps cal be added but user doesn't have rights
    /// </summary>
    public void ShowNoRightsPanel()
    {
        ToggleVisible(true);
        TogglePanelVisible(false);
    }

    public void Close()
    {
        ToggleVisible(false);
    }

    #endregion
    
    private void ToggleVisible(bool visible)
    {
        container.SetActive(visible);
    }
    
    /// <summary>
    /// Toggles panels based on user rights
    /// </summary>
    private void TogglePanelVisible(bool hasRights)
    {
        // Exactly one of the two panels is active at a time.
        hasRightsPanel.SetActive(hasRights);
        noRightsPanel.SetActive(!hasRights);
    }
}
