/*
 * Displays one sheet's name, version number and provider icon as a row of the compare panel. Its
 * button click is re-raised as OnClick. Init fixes the line toggle's color state once, SetVisible
 * shows or hides the whole row, and Toggle switches the selection background.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ui5;

public class SheerCompareVersioinUI : MonoBehaviour
{
    [SerializeField]
    private GameObject container;
    [SerializeField]
    private GameObject background;
    [SerializeField]
    private ColorToggle5 lineToggle;
    [SerializeField]
    private Button button;
    [SerializeField]
    private Text nameLabel;
    [SerializeField]
    private Text versionNumberLabel;
    [SerializeField]
    private Image providerImage;
    
    public event Action OnClick;

    private void Awake()
    {
        button.onClick.AddListener(() => OnClick?.Invoke());
    }

    public void Init(bool isRed)
    {
        lineToggle.SetState(isRed);
    }

    public void SetVisible(bool visible)
    {
        container.SetActive(visible);
    }

    public void Toggle(bool selected)
    {
        background.SetActive(selected);
    }

    public void SetNameAndVersion(string sheetName, string versionNumber, ICde cde)
    {
        // A null name or version is shown as empty text.
        nameLabel.text = sheetName ?? "";
        versionNumberLabel.text = versionNumber ?? "";
        SetProvider(cde);
    }

    /// <summary>
    /// A null cde clears the override sprite. Otherwise the cde's own sprite is used, falling back
    /// to the shared default sprite when GetSprite24 returns null.
    /// </summary>
    private void SetProvider(ICde cde)
    {
        Sprite sheetProvider = null;
        if (cde != null)
        {
            sheetProvider = cde.GetSprite24()
                            ?? SerializedDataHolder.Instance.defaultCdeSprite24;
        }

        providerImage.overrideSprite = sheetProvider;
    }
}
