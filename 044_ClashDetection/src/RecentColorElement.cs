/*
 * View for one recent-color swatch. It shows the color, a selection mark and a removal mark, and
 * forwards button clicks through OnClick. Its square size is set once in Awake: 36 on tablets and
 * 30 otherwise, matching the presenter height used for grid layout.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class RecentColorElement : ui6.BaseView5
{
    [SerializeField]
    private Image imageColor;

    [SerializeField]
    private GameObject selectObject;

    [SerializeField]
    private Button clickArea;

    [SerializeField]
    private GameObject removeImageObject;

    private Color color;

    public Color Color => color;

    public event Action OnClick;

    private float size => RuntimePropertiesShared.IsTablet.Value ? 36 : 30;

    private void Awake()
    {
        // The event is read at click time, so handlers subscribed after Awake still fire.
        clickArea.onClick.AddListener(() => OnClick?.Invoke());

        RefreshSizeByPlatform();
    }

    private void RefreshSizeByPlatform()
    {
        thisContainer.sizeDelta = new Vector2(size, size);
    }

    public void SetColor(Color _color)
    {
        color = _color;
        imageColor.color = _color;
    }

    public void SetIsSelected(bool value)
    {
        selectObject.SetActive(value);
    }

    public void SetIsRemoveMode(bool value)
    {
        removeImageObject.SetActive(value);
    }
}
