/*
 * Drives the regular stamp-management mode, which keeps the info panel and common toolbar showing
 * and refreshes the info panel for whichever stamp or category is selected. The constructor builds
 * the delete and export button data, shows the view, fills the info panel from the current
 * selection and registers the info panel for input, in that order. List clicks change nothing in
 * this mode, and the buttons only raise events for an owner to handle. Close hides the view again
 * and empties the info panel.
 */
using System;

using ui6;
using ui5;
using aux;
using input2;
using input2.tools;
using info;
using vim;

public class ManageStampsRegularMode : IManageStampMode, input2.IConsumer
{
	/// <summary>
	/// UI surface whose info panel shows the selection and whose common toolbar this mode toggles.
	/// </summary>
	IManageStampRegularUI ui;
	/// <summary>
	/// Visibility flag held by the caller; this mode writes to it but does not own it.
	/// </summary>
	EventedProperty<bool> isInfoVisible;
	ManageStampsInfoController6 infoPanel;
	
	ToggleButtonData _deleteBtnData; public ToggleButtonData deleteBtnData => _deleteBtnData;
	ToggleButtonData _exportBtnData; public ToggleButtonData exportBtnData => _exportBtnData;

	/// <summary>
	/// Each event starts with an empty delegate, so raising it with no subscribers does not throw.
	/// </summary>
	public event Action<vim.MarkerPreset> OnDuplicate = delegate { };
	public event Action OnDeleteClick = delegate { };
	public event Action OnExportClick = delegate { };

	// QUEUE
	ConsumersQueueAll queue;



	public ManageStampsRegularMode(ManageStampsSharedData shared,
		IStampListElement currentSelection,
		ManageStampsInfoController6 infoPanel,
		EventedProperty<bool> isInfoVisible,
		IManageStampRegularUI ui)
    {
        this.ui = ui;

        this.isInfoVisible = isInfoVisible;
		this.infoPanel = infoPanel;
		
		// Both buttons start visible, interactable and untoggled; a click only raises the matching
		// event.
		_deleteBtnData = new ToggleButtonData
		{
			isVisible = new EventedProperty<bool>(true),
			isInteractable = new EventedProperty<bool>(true),
			state = new EventedProperty<bool>(false),
			clickHandler = () => OnDeleteClick()
		};

		_exportBtnData = new ToggleButtonData
		{
			isVisible = new EventedProperty<bool>(true),
			isInteractable = new EventedProperty<bool>(true),
			state = new EventedProperty<bool>(false),
			clickHandler = () => OnExportClick()
		};


		// Shows the view before the first info refresh; the hotkey queue is created last, so input
		// can only reach the info panel once the constructor has finished.
		ToggleView(true);

		UpdateInfo(currentSelection);

		InitHotkeys();
	}

	/// <summary>
	/// Undoes the constructor's ToggleView(true) and clears the panel, so no stale selection stays
	/// visible after the mode ends.
	/// </summary>
	public void Close()
	{
		ToggleView(false);

		infoPanel.Refresh(null);
    }

    private void InitHotkeys()
    {
        // Every input given to this mode goes through this queue to the info panel, its only
        // registered consumer.
        queue = new ConsumersQueueAll("Select Stamp Mode", true);
        queue.Register(infoPanel);
    }

    void IConsumer.Consume(IReusableData inputData)
    {
        queue.Consume(inputData);
    }

    void IConsumer.Fill(Input2Log log)
    {
        queue.Fill(log);
    }

    /// <summary>
    /// Sets the shared info-visibility flag and the common toolbar together, so the two cannot get
    /// out of step.
    /// </summary>
    private void ToggleView(bool visible)
	{
		isInfoVisible.Value = visible;
		ui.ToggleCommonToolbarVisible(visible);
	}

	public ManageStampsUI.ViewMode ListElementsMode => ManageStampsUI.ViewMode.REGULAR;
	public bool IsInfoPanelVisible => true;

	public void HandleSelectionChanged(IStampListElement element)
	{
		UpdateInfo(element);
	}

	/// <summary>
	/// A selected stamp becomes the main preset and its category the additional one. A selected
	/// category becomes main with no additional preset. With no selection, or no data, the panel is
	/// cleared. The duplicate callback captures main, so it always duplicates the preset that was
	/// shown.
	/// </summary>
	private void UpdateInfo(IStampListElement current)
    {
        if (current != null)
        {
            var stampPreset = current.TryGetStampData();
            var categoryPreset = current.TryGetCategoryData();
            MarkerPreset main = null;
            MarkerPreset additional = null;
            if (stampPreset != null)
            {
                main = stampPreset;
                additional = categoryPreset;
            }
            else
            {
                main = categoryPreset;
            }

            if (main != null)
            {
                ui.infoPanel.Refresh(new StampTemplateIssueInfoContainer(main, additional,
                    () => OnDuplicate?.Invoke(main)));
                return;
            }

        }

        ui.infoPanel.Refresh(null);
    }

    /// <summary>
    /// Clicks on categories and stamps are ignored here; only selection changes update the info
    /// panel.
    /// </summary>
    public void HandleCategoryModel_Click(StampCategoryPresenterSpecific categoryModel, IHasMultiSelectedState previousSelectedElement)
	{
	}

	public void HandleStamp_Click(StampCategoryPresenterSpecific categoryModel, StampTypePresenterSpecific stampModel, IHasMultiSelectedState previousSelectedElement)
	{
	}
}
