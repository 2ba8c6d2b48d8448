/*
 * The strip of filter tabs. In Awake each button gets the FilterEnum value equal to its array
 * index, so the inspector order of buttons must match the enum order. SetValue is the single path
 * that changes the selection: it stores the value, lets every button select or deselect itself,
 * and raises OnChangeState. A width observer polled every frame shares the strip's width among the
 * buttons.
 */
using aux;
using System;
using ui6;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using AppProfiler;

public class AppearanceProfilerToggleGroup : MonoBehaviour
{
    private FilterEnum value;

    [SerializeField]
    private AppearanceProfilerToggleGroupItem[] buttons;
    
    [SerializeField]
    private RectTransform rectTransform;
    private WidthChangeObserver widthChangeObs;
    
    public event Action<FilterEnum> OnChangeState;

    private void Awake()
    {
        for (int i = 0; i < buttons.Length; i++)
        {
            // Button i stands for (FilterEnum)i.
            buttons[i].ApplyGroup((FilterEnum)i);
            buttons[i].OnClick += Item_ClickHandler;
        }
        
        // This raises OnChangeState during Awake, before most outside code can have subscribed.
        SetValue(FilterEnum.All);

        widthChangeObs = new WidthChangeObserver(rectTransform);
        widthChangeObs.OnChanged += OnChangeWidth;
    }

    private void Update()
    {
        widthChangeObs.Tick();
    }

    private void OnChangeWidth()
    {
        // The width is always divided by 4, whatever buttons.Length is; a strip 400 wide gives
        // each button 100.
        float width = rectTransform.rect.width / 4f;
        foreach (var b in buttons)
        {
            b.SetWidth(width);
        }
    }

    
    private void Item_ClickHandler(FilterEnum value)
    {
        SetValue(value);
    }
   
    public void SetValue(FilterEnum value) {
        this.value = value;

        foreach (var b in buttons)
            b.SetState(value);

        
        // The event is raised even when the value does not change.
        OnChangeState?.Invoke(value);
    }
    
    public AppearanceProfilerToggleGroupItem[] GetButtons()
    {
        return buttons;
    }
}
