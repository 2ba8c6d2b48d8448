/*
 * Settings dropdown for section-box conditions with apply, use-current-box and edit actions, each
 * of which closes the dropdown before raising its request.
 */
using System.Collections.Generic;
using System;

public class SectionBoxSettingsDropdown : FindItemsSettingsDropdown
{
    [UnityEngine.SerializeField] private SmartHoverTextButton ApplyTo3DBtn;
    [UnityEngine.SerializeField] private SmartHoverTextButton UseCurrent3DSectionBoxBtn;
    [UnityEngine.SerializeField] private SmartHoverTextButton EditBtn;

    public event Action OnApplyTo3D_Requested;
    public event Action<System.Collections.Generic.List<vim.Marker.Plane>> OnUseCurrent3DSectionBoxAsCondition_Requested;
    public event Action OnEditRequested;

    protected override void Awake()
    {
        base.Awake();
        actionList.Add(ApplyTo3DBtn, () => { Expanded = false; OnApplyTo3D_Requested?.Invoke(); });
        actionList.Add(UseCurrent3DSectionBoxBtn, () => { Expanded = false; UseCurrent3DSection(); });
        actionList.Add(EditBtn, () => { Expanded = false; OnEditRequested?.Invoke(); });
    }
    public override bool Expanded
    {
        get => base.Expanded;

        set
        {
            // The use-current-box action is shown only when the current cut has exactly six
            // planes. A null result gives a null count and hides it. Visibility is set before
            // base.Expanded runs.
            if (value)
            {
                UseCurrent3DSectionBoxBtn.SetActive(MarkersHelperShared.GetCurrentCut_VimPlanes()?.Count == 6);
            }

            base.Expanded = value;
        }
    }

    /// <summary>
    /// Planes are read again at click time instead of reused from when the dropdown opened.
    /// </summary>
    private void UseCurrent3DSection()
    {
        OnUseCurrent3DSectionBoxAsCondition_Requested?.Invoke(MarkersHelperShared.GetCurrentCut_VimPlanes());
    }
}
