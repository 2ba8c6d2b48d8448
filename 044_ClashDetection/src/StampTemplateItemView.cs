/*
 * Pooled row widget that shows a template title and a toggle button. It passes button clicks on as
 * OnClicked and sets its own anchored position and its toggle's visual state.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using aux;
using ui6;

public sealed class StampTemplateItemView : UIBehaviour
{
    [SerializeField] private RectTransform rectTransform;

    [Space]
    [SerializeField] private Text titleLabel;
    [SerializeField] private ToggleButton6 toggleButton;
    
    public event Action OnClicked;
    
    private void FireOnClicked() => OnClicked?.Invoke();
    
    protected override void Start()
    {
        // The click listener is attached in Start, so clicks are forwarded only after the
        // component has started.
        toggleButton.OnClick.AddListener(FireOnClicked);
    }
    
    public void Refresh(string title)
    {
        titleLabel.text = title;
    }
    
    public void SetPosition(float x, float y) => rectTransform.anchoredPosition = new Vector2(x, y);

    /// <summary>
    /// Sets only the visual state, and StampTemplateItem keeps the actual toggle value.
    /// </summary>
    public void SetIsSelected(bool value) => toggleButton.SetState(value);
}
