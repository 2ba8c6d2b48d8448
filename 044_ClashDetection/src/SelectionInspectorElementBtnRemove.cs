/*
 * Remove button at the end of an inspector row: its button click and right click are re-raised as
 * OnClick and OnRightClick, and on wake its height is set to HelperV5.UIElementHeight with the
 * width kept.
 */
using System;
using SelInspector;
using UnityEngine;
using UnityEngine.UI;

public class SelectionInspectorElementBtnRemove : MonoBehaviour
{
    [SerializeField] private Button RemoveBtn;
    [SerializeField] private RightClickArea rightClickArea;
    public event Action OnClick;
    public event Action OnRightClick;
    [HideInInspector] public RectTransform rectTransform;

    private void Awake() 
    {
        RemoveBtn.onClick.AddListener(() =>
        {
            OnClick.Invoke();
        });
        
        rightClickArea.onRightClick += ()=> OnRightClick?.Invoke();
        
        rectTransform = transform as RectTransform;
        
        var rect = rectTransform.sizeDelta;
        rectTransform.sizeDelta = new Vector2(rect.x, HelperV5.UIElementHeight);
    }
}
