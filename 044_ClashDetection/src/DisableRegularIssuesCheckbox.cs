/*
 * Checkbox whose click area raises OnClick. SetIsEnabled and SetIsLoadMode choose which of two
 * child objects is shown: the normal one when enabled and not loading, the load one when enabled
 * and loading, and neither when disabled. SetState only sets the toggle and does not change which
 * object is shown.
 */
using ui5;
using System;
using UnityEngine;
using UnityEngine.UI;

public class DisableRegularIssuesCheckbox : MonoBehaviour
{
    [SerializeField] private Button clickArea = null;
    [SerializeField] private Toggle5 toggle = null;
    [SerializeField] private GameObject normalModeObj = null;
    [SerializeField] private GameObject loadModeObj = null;

    private bool Enabled = false;
    private bool loadModeEnabled = false;

    public event Action OnClick;

    private void Awake()
    {
        this.clickArea.onClick.AddListener(() => { OnClick(); });
    }

    public void SetIsEnabled(bool value)
    {
        this.Enabled = value;
        RefreshVisual();
    }

    public void SetState(bool value)
    {
        this.toggle.SetState(value);
    }

    public void SetIsLoadMode(bool value)
    {
        this.loadModeEnabled = value;
        RefreshVisual();
    }

    private void RefreshVisual()
    {
        normalModeObj.SetActive(Enabled && !loadModeEnabled);
        loadModeObj.SetActive(Enabled && loadModeEnabled);
    }
}
