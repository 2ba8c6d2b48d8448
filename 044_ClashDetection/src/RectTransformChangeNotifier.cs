/*
 * Raises OnDimensionsChanged whenever Unity reports that this RectTransform's size changed.
 */
using System;
using UnityEngine.EventSystems;

public sealed class RectTransformChangeNotifier : UIBehaviour
{
    public event Action OnDimensionsChanged;
    protected override void OnRectTransformDimensionsChange()
    {
        OnDimensionsChanged?.Invoke();
    }
}
