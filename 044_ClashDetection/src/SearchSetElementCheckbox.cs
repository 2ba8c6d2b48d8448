/*
 * Per-row checkbox-column view that shows selection through a toggle and re-raises clicks on its
 * area as OnClick; Awake caches its container.
 */
using System;
using ui5;
using ui6;
using UnityEngine;
using UnityEngine.UI;

public class SearchSetElementCheckbox : BaseView5
{
    [SerializeField] ButtonToggle5 toggle;
    [SerializeField] Button clickArea;

    public event Action OnClick;

    private void Awake()
    {
        clickArea.onClick.AddListener(() => OnClick?.Invoke());
        thisContainer = transform as RectTransform;
    }

    public RectTransform rectTransform => thisContainer;

    public void SetIsSelected(bool value) => toggle.SetState(value);
}
