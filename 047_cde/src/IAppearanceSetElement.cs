/*
 * View element that receives its name and its home, selected, shared and broken flags through
 * setters, exposes PositionY and a click area, and raises five click events.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.UI;
using ui6;

public interface IAppearanceSetElement: IViewPrefab
{
    public float PositionY { get; }
    
    void SetName(string name);
    void SetIsHome(bool value);
    void SetIsSelected(bool value);
    void SetIsShared(bool value);
    void SetIsBroken(bool value);
    RectTransform GetClickAreaRT();

    event Action OnClicked;
    event Action OnCheckboxClicked;
    event Action OnArrowClicked;
    event Action OnRightClicked;
    event Action OnDoubleClicked;
}
