/*
 * Pushes the bottom toolbar height into the active LayoutChangable components found at Start, and
 * again on each OnValidate, which also raises OnValidateWasFired for listeners.
 */
using System;
using UnityEngine;
using aux;

public sealed class MainBottomToolbarExpanderer : MonoBehaviour
{
    public static MainBottomToolbarExpanderer Instance => Singleton<MainBottomToolbarExpanderer>.Instance;

    [SerializeField]
    private bool isTallToolbarForciblyEnabled;

    private const int iPadPro11BottomGap = 13;

    private LayoutChangable[] expandableElements;

    /// <summary>
    /// A base of 33 plus the gap gives 46 when the extended bar or the forced flag applies, and 33
    /// otherwise.
    /// </summary>
    public int BottomToolbarHeight => 33 + BottomiPadOffsetHeight;

    public int BottomiPadOffsetHeight
    {
        get
        {
            if (!PlatformHelperShared.IsBotomBarExtended && !isTallToolbarForciblyEnabled) return 0;

            return iPadPro11BottomGap;
        }
    }

    public event Action OnValidateWasFired;

    private void Start()
    {
        expandableElements = FindObjectsOfType<LayoutChangable>();
        UpdateLayout();
    }

    private void UpdateLayout()
    {
        // The array is null until Start runs, and OnValidate can fire before that.
        if (expandableElements != null)
        {
            foreach (var item in expandableElements)
            {
                item.Value = BottomToolbarHeight;
            }
        }
    }

    private void OnValidate()
    {
        UpdateLayout();
        OnValidateWasFired?.Invoke();
    }
}
