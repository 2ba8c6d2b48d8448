/*
 * Drives the documents info panel. Init ties visibility to the panel container, a toggle button
 * and the close button, builds three states over one shared view, and starts in the none state.
 * Refresh picks a state from the selected nodes and passes the nodes to it. Input and logging
 * reach the sheets view only while it is active. Init must run before Refresh, Consume or Fill,
 * because those use the view and states it assigns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using input2;
using documents.v2.infoPanel.multiEditTags;
using DocumentsInfoPanelView = documents.v2.infoPanel.DocumentsInfoPanelView;

namespace documents.v2.infoPanel;

public class DocumentsInfoPanel : IToggleConsumer
{
  private DocumentsInfoPanelView view;
  private StateMachine<StateBase> stateMachine = new();
  private EventedProperty<bool>   isVisible    = new(true);
  private NoneState               noneState;
  private CommonState             commonState;
  private SheetsState             sheetsState;

  public bool            IsActive  => isVisible.Value;
  public IGetEventedProperty<bool> IsVisible => isVisible;


  public void Init
  (
    DocumentsInfoPanelView           view,
    DocumentsGallery2View.PanelContainer panel,
    ui7.ToggleButton7                toggleButton,
    bool                             visible,
    IGetEventedProperty<bool>        canEditTags,
    Action<DocumentNode>             openNodeAction,
    MultiEditTagsPopup               multiEditTagsPopup
  )
  {
    this.view      = view;
    // The value is set before the handler below is attached, so the container's first update uses
    // the requested visibility.
    isVisible.Value = visible;
    isVisible.SetHandlerAndCall(value => panel.Container.gameObject.SetActive(value));

    LinkWithToggle(toggleButton);

    panel.CloseButton.onClick.AddListener(OnButtonCloseClickedHandler);

    noneState   = new NoneState(view);
    commonState = new CommonState(view);
    sheetsState = new SheetsState(view, openNodeAction, canEditTags, multiEditTagsPopup);

    EnterToNoneState();
  }


  public void Refresh(IReadOnlyList<DocumentNode> nodes)
  {
    // The state changes only when it differs from the current one, so selecting the same kind of
    // nodes again keeps the state instead of entering it again.
    void tryToChangeState()
    {
      if (nodes.Count == 0)
      {
        if (stateMachine.CurrentState != noneState)
          EnterToNoneState();

        return;
      }

      // One folder anywhere in the selection selects the common state. For example, two sheets
      // plus a folder go to common, and two sheets alone go to sheets.
      if (nodes.Any(n => n.IsFolder))
      {
        if (stateMachine.CurrentState != commonState)
          EnterToCommonState();
      }
      else
      {
        if (stateMachine.CurrentState != sheetsState)
          EnterToSheetsState();
      }
    }

    tryToChangeState();

    // This runs after any state change, so a newly entered state still receives the nodes it was
    // chosen for.
    stateMachine.CurrentState.Refresh(nodes);
  }


  private void EnterToNoneState() => stateMachine.ChangeStateTo(() => noneState);


  private void EnterToCommonState() => stateMachine.ChangeStateTo(() => commonState);


  private void EnterToSheetsState() => stateMachine.ChangeStateTo(() => sheetsState);


  public void Consume(IReusableData inputData)
  {
    if (view.SheetsView.IsActive)
      view.SheetsView.Consume(inputData);
  }


  public void Fill(Input2Log log)
  {
    if (view.SheetsView.IsActive)
      view.SheetsView.Fill(log);
  }


  private void LinkWithToggle(ui7.ToggleButton7 toggleButton)
  {
    // Toggle changes and close clicks both go through isVisible, whose handler moves the container
    // and the toggle button together.
    toggleButton.OnIsToggledChanged += value =>
                                       {
                                         isVisible.Value = value;
                                         StatisticController.Event_Info(value);
                                       };

    isVisible.SetHandlerAndCall(value => toggleButton.SetIsToggled(value, true));
  }


  private void OnButtonCloseClickedHandler()
  {
    isVisible.Value = false;
    StatisticController.Event_Info(false);
  }
}
