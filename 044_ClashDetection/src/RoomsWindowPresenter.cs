/*
 * Presenter for the rooms window. It passes click handling and the properties and tree-selection
 * events through to the singleton RoomsWindowView. It maps the base window states onto view
 * visibility: closed and visible-deactivated hide the view, and visible-active shows it. Hotkey
 * consumption and the help log both work from the triggers list.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using UnityEngine;
using static ralveto.Project.Props5;

public sealed class RoomsWindowPresenter : BaseWindowPresenter<RoomsWindowView>
{
    private List<TriggerData> triggers;

    public static RoomsWindowPresenter Instance { get { return LSingleton<RoomsWindowPresenter>.Instance; } }

    #region events

    /// <summary>
    /// Subscribers attach straight to the view's event, which forwards to the rooms controller, so
    /// no handler list is kept here.
    /// </summary>
    public event Action<EntityID> OnShowProperties
    {
        add { view.OnShowProperties += value; }
        remove { view.OnShowProperties -= value; }
    }

    public event Action<EntityID> OnSelectAndExpandObjectTree
    {
        add { this.view.OnSelectAndExpandObjectTree += value; }
        remove { this.view.OnSelectAndExpandObjectTree -= value; }
    }
    #endregion

    public void HandleClick(EntityID entityID)
    {
        this.view.HandleClick(entityID);
    }

    /// <summary>
    /// The view singleton is fetched once here and handed to the base class, which owns it as view.
    /// </summary>
    public RoomsWindowPresenter() : base(RoomsWindowView.Instance)
    {
    }

    public override void RefreshCanvasHack()
    {
        view.layoutElement.RefreshCanvasHack();
    }

    protected override void EnterClosedState()
    {
        base.EnterClosedState();
        this.Close();
    }

    /// <summary>
    /// A window that stays on screen but loses active state is still hidden from the view.
    /// </summary>
    protected override void EnterVisibleDeactivatedState()
    {
        base.EnterVisibleDeactivatedState();
        this.Close();
    }

    protected override void EnterVisibleActiveState()
    {
        base.EnterVisibleActiveState();
        this.Show();
    }

    private void Show()
    {
        this.view.SetVisible(true);
    }

    private void Close()
    {
        this.view.SetVisible(false);
    }

    protected override void ConsumeWindowSpecificHotkeys(IReusableData inputData)
    {
        Strategy.Consume(inputData, this.triggers);
    }

    protected override void FillWindowSpecificHotkeys(Input2Log log)
    {
        log.Add("Room window");
        // The trigger entries are listed under the heading added just above.
        UIHelperShared.Fill(log, this.triggers, true);
    }

    private void InitHotkeys()
    {
        this.triggers = new List<TriggerData>();
    }
}
