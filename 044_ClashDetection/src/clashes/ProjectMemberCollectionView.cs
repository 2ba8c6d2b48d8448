/*
 * Shows a filterable, sortable list of project members and turns user clicks and search edits into
 * events for a presenter. The presenter pushes state back through the Repaint methods. Start
 * connects each UI element's callback to one of the public events. RepaintCollectionBlock switches
 * between the list and a warning panel. RepaintSelectionBlock and RepaintOrderBlock update the
 * select-all checkbox, the selection count and the sort-direction toggles. Release drops all
 * outside subscribers, but the UI callbacks set up in Start stay connected.
 */
using System;
using aux;
using ui5;
using ui6;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace clashes
{
  public sealed class ProjectMemberCollectionView : UIBehaviour
  {
    [Header("Common")]
    [SerializeField] private CanvasGroup collectionBlocker = null;
    [SerializeField] private SimpleFilterViewImpl6 searchView = null;

    [Header("Sorting")]
    [SerializeField] private Area5 sortByNameElement = null;
    [SerializeField] private Toggle5 nameOrderElement = null;

    [Space]
    [SerializeField] private Area5 sortByCanViewElement = null;
    [SerializeField] private Toggle5 canViewOrderElement = null;

    [Space]
    [SerializeField] private Area5 sortByRoleElement = null;
    [SerializeField] private Toggle5 roleOrderElement = null;

    [Space]
    [Header("Collection")]
    [SerializeField] private CustomHeightListBuilder5 listBuilder = null;
    [SerializeField] private ProjectMemberView itemPrefab = null;

    [Space]
    [SerializeField] private MultistateArea5 selectAllElement = null;

    [Header("Warning")]
    [SerializeField] private GameObject collectionHolder = null;
    [SerializeField] private GameObject warningHolder = null;

    [Space]
    [SerializeField] private GameObject warningProgressHolder = null;
    [SerializeField] private GameObject warningMessageHolder = null;

    [Space]
    [SerializeField] private Text progressMessageElement = null;
    [SerializeField] private Text warningMessageElement = null;
    [SerializeField] private Area5 requestCollectionDataElement = null;

    [Header("Info")]
    [SerializeField] private Text selectionInfoElement = null;

    /// <summary>
    /// These four events are raised only by the handlers attached in Start, and Release sets all of
    /// them to null.
    /// </summary>
    public                              event Action OnSelectAllClicked;
    public                              event Action<string> OnFilterValueChanged;
    public                              event Action OnRequestProjectMembers;
    public                              event Action<ProjectMemberCollectionPresenter.WayOfSortingEnum> OnWayOfSortingClicked;

    public ProjectMemberView            ItemPrefab => itemPrefab;
    public IListBuilder                 ListBuilder => listBuilder;

    protected override void             Start()
    {
      base.Start();

      // These handlers are added once in Start and are never removed here. After Release they
      // still fire, but the null-conditional invoke turns them into no-ops.
      selectAllElement.Area.onPointerClickWasOccurred += _ => OnSelectAllClicked?.Invoke();

      searchView.OnFilterValueChanged += () => OnFilterValueChanged?.Invoke(searchView.Value);
      requestCollectionDataElement.onPointerClickWasOccurred += _ => OnRequestProjectMembers?.Invoke();

      sortByNameElement.onPointerClickWasOccurred += _ => OnWayOfSortingClicked?.Invoke(ProjectMemberCollectionPresenter.WayOfSortingEnum.ByName);
      sortByCanViewElement.onPointerClickWasOccurred += _ => OnWayOfSortingClicked?.Invoke(ProjectMemberCollectionPresenter.WayOfSortingEnum.ByCanView);
      // The role header maps to WayOfSortingEnum.Default, not to a separate role value.
      // RepaintOrderBlock uses the same mapping for roleOrderElement, so keep the two in step.
      sortByRoleElement.onPointerClickWasOccurred += _ => OnWayOfSortingClicked?.Invoke(ProjectMemberCollectionPresenter.WayOfSortingEnum.Default);
    }

    /// <summary>
    /// The checkbox state is 0 when nothing is toggled, 1 when the toggled count equals the
    /// interactable count, and 2 otherwise. Example: 8 items, 5 interactable, 5 toggled gives state
    /// 1 and the text "5 of 8 selected". With 3 toggled it gives state 2. When no items are
    /// interactable, the select-all area is disabled.
    /// </summary>
    public void RepaintSelectionBlock(int toggledItemsCounter, int interacableItemsCounter, int totalItemsCounter)
    {
      int state = toggledItemsCounter == 0 ? 0 : toggledItemsCounter == interacableItemsCounter ? 1 : 2;
      bool interacable = interacableItemsCounter != 0;
      selectAllElement.Area.interactable = interacable;
      selectAllElement.State = state;

      string patern = aux.UserText.GetLocalizedString("{0} of {1} selected");
      selectionInfoElement.text = string.Format(patern, toggledItemsCounter, totalItemsCounter);
    }

    public void RepaintOrderBlock(SortingWay wayOfSorting)
    {
      // Each order toggle is shown only if its sort key is the active one. Every toggle, hidden or
      // not, gets the current IsInverse state.
      void SetActiveState(Toggle5 toggle, ProjectMemberCollectionPresenter.WayOfSortingEnum wayOfSortingEnum)
      {
        toggle.gameObject.SetActive(wayOfSortingEnum == wayOfSorting.SortingEnum);
        toggle.SetState(wayOfSorting.IsInverse);
      }

      SetActiveState(nameOrderElement, ProjectMemberCollectionPresenter.WayOfSortingEnum.ByName);
      SetActiveState(canViewOrderElement, ProjectMemberCollectionPresenter.WayOfSortingEnum.ByCanView);
      SetActiveState(roleOrderElement, ProjectMemberCollectionPresenter.WayOfSortingEnum.Default);
    }

    public void OnViewWillAppear()
    {
      // The search text is cleared each time the view is about to appear, so an earlier filter
      // does not carry over.
      searchView.Value = string.Empty;
    }

    /// <summary>
    /// A null or empty string counts as no message. If either message is present, the list is
    /// hidden and the warning panel is shown. Inside that panel, the progress and warning parts are
    /// shown independently, so both can appear together.
    /// </summary>
    public void RepaintCollectionBlock(string progressMessage, string warningMessage)
    {
      bool progressMessageIsEnabled = !string.IsNullOrEmpty(progressMessage);
      bool warningMessageIsEnabled = !string.IsNullOrEmpty(warningMessage);
      bool visibleOnlyItems = progressMessageIsEnabled || warningMessageIsEnabled;

      collectionHolder.SetActive(!visibleOnlyItems);
      warningHolder.SetActive(visibleOnlyItems);

      warningProgressHolder.SetActive(progressMessageIsEnabled);
      warningMessageHolder.SetActive(warningMessageIsEnabled);

      progressMessageElement.text = progressMessage;
      warningMessageElement.text = warningMessage;
    }

    public string SearchFilterValue => searchView.Value;

    /// <summary>
    /// This property is write-only. It also sets the select-all area's interactable flag, which
    /// RepaintSelectionBlock sets too, so whichever call runs last decides that flag.
    /// </summary>
    public bool Interactable
    {
      set
      {
        collectionBlocker.interactable = value;
        selectAllElement.Area.interactable = value;
      }
    }

    public void Release()
    {
      // Only outside subscribers are cleared. The UI callbacks set up in Start remain attached.
      OnSelectAllClicked = null;
      OnFilterValueChanged = null;
      OnRequestProjectMembers = null;
      OnWayOfSortingClicked = null;
    }
  }
}
