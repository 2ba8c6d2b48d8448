/*
 * Shows a popup for a project with no stamps, in one of two variants: with rights, the user can
 * add demo stamps, create a stamp or manage stamps; without rights, no actions are offered. One
 * visibility property drives the canvas. While the popup is visible it also marks itself active as
 * an input blocker. Each action closes the popup first and then calls the callback passed to the
 * last show call.
 */
using UnityEngine;
using ui5;
using input2;
using input2.tools;
using aux;
using System;
using UnityEngine.UI;
using ui6;

public class ProjectHasNoStampsPopup : MonoBehaviour, IToggleConsumer, IConsumer
{
	[SerializeField] private Canvas canvas;
	[SerializeField] private AddDefaultStampPanels contentPanel;
	[SerializeField] private GUIGesturesHandler5 gestureHandler;
    [SerializeField] Button okButton;
    [SerializeField] Button cancelButton;

    event Action OnAddDemoStamps;
    event Action OnCreateStamp;
    event Action OnManageStamps;

    EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

    /// <summary>
    /// Replaces any callbacks from an earlier show, so only the latest caller gets the choice.
    /// </summary>
    public void ShowHasRightsPanel(Action OnAddDemoStamps, Action OnCreateStamp, Action OnManageStamps)
    {
        this.OnAddDemoStamps = OnAddDemoStamps;
        this.OnCreateStamp = OnCreateStamp;
        this.OnManageStamps = OnManageStamps;
        contentPanel.ShowHasRightsPanel();
        HelperV5.HackRefreshCanvasPixelPerfect(this.gameObject);

		VisibleProp.Value = true;
    }

    /// <summary>
    /// Clears the callbacks, so handlers from an earlier ShowHasRightsPanel cannot fire from this
    /// variant.
    /// </summary>
    public void ShowNoRightsPanel()
    {
        OnAddDemoStamps = null;
        OnCreateStamp = null;
        OnManageStamps = null;
		contentPanel.ShowNoRightsPanel();
        HelperV5.HackRefreshCanvasPixelPerfect(this.gameObject);

		VisibleProp.Value = true;
    }

	public void Close()
	{
		VisibleProp.Value = false;
	}


	/// <summary>
	/// Wiring is done once here, so the show methods only need to set content and visibility.
	/// </summary>
	private void Awake()
	{
		VisibleProp.OnChanged += VisibleProp_OnChanged;

		contentPanel.OnAddDemoStamps += ContentPanel_OnAddDemoStamps;
		contentPanel.OnCreateStamp += ContentPanel_OnCreateStamp;
		contentPanel.OnManageStamps += ContentPanel_OnManageStamps;

        okButton.onClick.AddListener(Close);
        cancelButton.onClick.AddListener(Close);

		iGUIHelper.RegisterUI5Msg(VisibleProp);
		LSingleton<Input2>.Instance.RegisterBlocker(this);
		LSingleton<Panels3D>.Instance.AddGestureBlocker(gestureHandler);
	}

	/// <summary>
	/// Reads the callback before closing and calls it after, so the popup is already hidden when
	/// the handler runs.
	/// </summary>
	private void ContentPanel_OnManageStamps()
	{
        Action handler = OnManageStamps;
        Close();
        handler?.Invoke();
	}

    private void ContentPanel_OnCreateStamp()
    {
        Action handler = OnCreateStamp;
        Close();
        handler?.Invoke();
    }

    private void ContentPanel_OnAddDemoStamps()
	{
        Action handler = OnAddDemoStamps;
        Close();
        handler?.Invoke();
    }

	private void VisibleProp_OnChanged(bool visible)
	{
		canvas.enabled = visible;
	}

	/// <summary>
	/// The blocker counts as active only while the popup is visible.
	/// </summary>
	bool IToggleConsumer.IsActive => VisibleProp.Value;

	/// <summary>
	/// Consumes all input while active, so nothing reaches the consumers behind the popup.
	/// </summary>
	void IConsumer.Consume(IReusableData inputData)
	{
		inputData.ConsumeAllData();
	}

	void IConsumer.Fill(Input2Log log)
	{
	}

	public IGestureHandler GetBloker()
	{
		return gestureHandler;
	}
}
