/*
 * Unity controllers that drive an info panel for one issue, a stamp, a stamp template, or several
 * issues at once. The base class subscribes to marker permission changes, the runtime
 * change-operations flag and team user changes, and forwards them to the GUI mode held in
 * guiCurrent. It removes those subscriptions on destroy. The issue-level subclass also relays
 * marker events and attach-helper state events to the current info container when it implements
 * the matching responder interface. IssueInfoController6 switches between a single and a multiple
 * GUI, clearing the one it leaves, and shows apply and cancel only in multiple mode while the
 * block area is interactable.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;
using static ralveto.Project;
using input2;
using Common.Observers;
using ui6;
using static ColorsDef;
using ralveto;
using aux;

namespace info
{
    /// <summary>
    /// T is the GUI mode type, and guiCurrent is the active mode that receives input, fills,
    /// refreshes and clears. Init runs from Awake, so the serialized ge field must be assigned
    /// before the component awakes.
    /// </summary>
    public abstract class InfoControllerBase6<T> : MonoBehaviour, IToggleConsumer, IConsumer where T : class, IControllableInfo
    {
        protected T guiCurrent;

        [SerializeField] protected InfoElements6 ge;
        
        protected Markers2 markers;

        private RuntimeProperties runtimeProperties;
        
        private ProjectTeamManagerObserver projectTeamManagerObserver;

        private void Awake()
        {
            Init();
        }
        
        /// <summary>
        /// Reports false when no GUI mode is current; otherwise it defers to the mode's own flag.
        /// </summary>
        bool IToggleConsumer.IsActive => guiCurrent != null && guiCurrent.IsActive;
        
        /// <summary>
        /// Overrides must call base.Init first, because subclasses subscribe through markers, which
        /// is assigned here.
        /// </summary>
        protected virtual void Init()
        {
            markers = Singleton<Markers2>.Instance;
            runtimeProperties = RuntimeProperties.Instance;
            projectTeamManagerObserver = new ProjectTeamManagerObserver();

            markers.OnPermissionsChanged += PermissionsChangedHandler;
            runtimeProperties.IsChangeOperationsEnabled.OnChanged += IsChangeOperationsEnabledChangedHandler;
            projectTeamManagerObserver.TeamUserChanged += TeamUserChangedHandler;
            
            ge.Init();
        }

        /// <summary>
        /// The observer is dereferenced without a check, so this relies on Init having created it.
        /// </summary>
        protected virtual void Unsubscribe()
        {
            if (markers != null)
            {
                markers.OnPermissionsChanged -= PermissionsChangedHandler;
            }
            if (runtimeProperties != null)
            {
                runtimeProperties.IsChangeOperationsEnabled.OnChanged -= IsChangeOperationsEnabledChangedHandler;
            }
            projectTeamManagerObserver.TeamUserChanged -= TeamUserChangedHandler;
        }
        
        private void OnDestroy()
        {
            Unsubscribe();
            // The observer is created per controller in Init, so the controller clears it after
            // detaching its handler.
            projectTeamManagerObserver.Clear();
        }
        
        private void PermissionsChangedHandler()
        {
            RefreshFieldsAccessibility();
        }

        private void IsChangeOperationsEnabledChangedHandler(bool value)
        {
            RefreshFieldsAccessibility();
        }
        
        /// <summary>
        /// The changed user itself is not inspected; any change triggers a full refresh of the
        /// current GUI mode, if there is one.
        /// </summary>
        private void TeamUserChangedHandler(ralveto.Project.TeamUser teamUser)
        {
            guiCurrent?.Refresh();
        }
       
        /// <summary>
        /// Permission changes and the change-operations flag both funnel into this single refresh
        /// of field accessibility on the current GUI mode.
        /// </summary>
        private void RefreshFieldsAccessibility()
        {
            guiCurrent.RefreshFieldsAccessibility();
        }
       
        /// <summary>
        /// Virtual so that subclasses can reset their own state after the GUI mode is cleared.
        /// </summary>
        public virtual void Clear()
        {
            guiCurrent.Clear();
        }
        
        /// <summary>
        /// Input forwarding does nothing when no GUI mode is current.
        /// </summary>
        void IConsumer.Consume(IReusableData inputData)
        {
            guiCurrent?.Consume(inputData);
        }

        void IConsumer.Fill(Input2Log log)
        {
            guiCurrent?.Fill(log);
        }
    }

    /// <summary>
    /// Adds currentInfoItem, the data container behind the displayed issue. Marker and attach
    /// events reach it only through the responder interfaces it implements, and a container that
    /// implements none of them ignores those events.
    /// </summary>
    public abstract class IssueInfoControllerBase6<T> : InfoControllerBase6<T> where T : class, IControllableInfo
    {
        protected IIssueInfoContainer currentInfoItem;
        
        private ProcoreIssueAttachHelper procoreIssueAttachHelper;

        /// <summary>
        /// base.Init runs first so that markers is already assigned before the extra subscriptions
        /// are made.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            procoreIssueAttachHelper = ProcoreHelper.IssueAttachHelper;

            markers.OnMarkersChanged += OnMarkersChanged;
            markers.OnMarkerCommentsAdded += OnMarkerCommentsAdded;
            markers.OnCommentsReaded += OnCommentsRead;
            markers.OnMarkerReaded += OnMarkerRead;
            
            procoreIssueAttachHelper.OnIssueAttachStateRequestedToChange += OnProcoreAttachStateRequestedToChange;
            procoreIssueAttachHelper.OnIssueAttachStateFailedToChange += OnProcoreAttachStateFailedToChange;
        }
        
        /// <summary>
        /// Removes the base subscriptions, then each one added in Init, with null checks on sources
        /// that Init may not have set.
        /// </summary>
        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            if (markers != null)
            {
                markers.OnMarkersChanged -= OnMarkersChanged;
                markers.OnMarkerCommentsAdded -= OnMarkerCommentsAdded;
                markers.OnCommentsReaded -= OnCommentsRead;
                markers.OnMarkerReaded -= OnMarkerRead;
            }

            if (procoreIssueAttachHelper != null)
            {
                procoreIssueAttachHelper.OnIssueAttachStateRequestedToChange -= OnProcoreAttachStateRequestedToChange;
                procoreIssueAttachHelper.OnIssueAttachStateFailedToChange -= OnProcoreAttachStateFailedToChange;
            }
        }

        /// <summary>
        /// The as-cast plus null-conditional call drops the event when there is no current item or
        /// it lacks the interface; allIssuesPositionChanged is not passed on.
        /// </summary>
        private void OnMarkersChanged(List<IssueChange> changes, bool allIssuesPositionChanged)
        {
            (currentInfoItem as IRespondToIssueFieldChange)?.HandleFieldChanged(changes);
        }
        
        private void OnMarkerCommentsAdded(MarkerComponent marker)
        {
            (currentInfoItem as IRespondToIssueTagsTeamChanges)?.HandleMarkerCommentsAdded(marker);
        }

        private void OnCommentsRead(MarkerComponent comp)
        {
            (currentInfoItem as IRespondToIssueTagsTeamChanges)?.HandleCommentsReaded(comp);
        }
        
        private void OnMarkerRead(MarkerComponent comp)
        {
            (currentInfoItem as IRespondToIssueTagsTeamChanges)?.HandleMarkerReaded(comp);
        }
        
        private void OnProcoreAttachStateRequestedToChange(MarkerComponent marker)
        {
            (currentInfoItem as IRespondToIssueProcoreChangeRequest)?.HandleProcoreAttachStateRequestedToChange(marker);
        }
        
        private void OnProcoreAttachStateFailedToChange(MarkerComponent marker, ResultInfo result)
        {
            (currentInfoItem as IRespondToIssueProcoreChangeRequest)?.HandleProcoreAttachStateFailedToChange(marker, result);
        }
        
        /// <summary>
        /// The container is dropped after the GUI is cleared, so later marker events no longer
        /// reach it.
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            currentInfoItem = null;
        }
    }
    
    /// <summary>
    /// Stamp controller that always uses guiSingle and builds its container with a take-photo
    /// callback and, when applicable, a 2D-to-3D position action.
    /// </summary>
    public class StampInfoController6 : IssueInfoControllerBase6<SingleIssueInfoMode>, iMarkerPanel
    {
        [SerializeField] 
        private SingleIssueInfoMode guiSingle;
        
        public event Action<bool> OnTogglingSingleEditGUI;
        public event Action OnTakePhoto;

        /// <summary>
        /// guiSingle is initialised with ge before it becomes current, since later Refresh calls go
        /// straight to it.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            guiSingle.Init(ge);
            
            guiCurrent = guiSingle;
            ge.OnToggledEditGUI += HandleSingleToggledEditGUI;
        }
        
        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            ge.OnToggledEditGUI -= HandleSingleToggledEditGUI;
        }

        /// <summary>
        /// A null comp clears the panel and, through the base Clear, sets currentInfoItem to null;
        /// otherwise every call builds a fresh container that replaces the previous one.
        /// </summary>
        public void Refresh(MarkerComponent comp, ClashPair? clash)
        {
            guiCurrent = guiSingle;
            
            if (comp == null)
            {
                Clear();
                return;
            }
            
            Action takePhotoAction = null;
            // The photo action is offered only when a camera is available; otherwise the container
            // gets null.
            if (PhotoTaker.HasCamera())
            {
                takePhotoAction = () =>
                {
                    OnTakePhoto?.Invoke();
                };
            }
            
            // For example, an issue without a selected camera in a project with a loaded scene
            // gets the position action; an issue with a camera, or any issue when no scene is
            // loaded, gets null.
            bool show2dTo3dConvertButton = LoadedProject.HasScene() && comp.selectedData.Camera == null;

            var infoItem = new SingleIssueInfoContainer(
                comp,
                clash,
                takePhotoAction,
                issueLocationClickHandler: null,
                gridsClickHandler: null,
                set3dPositionAction: show2dTo3dConvertButton
                    ? () =>
                    {
                        // The token is read when the action runs, not when the container is built;
                        // the async call is not awaited and its exceptions go to HandleExceptions.
                        var cancellationToken = ProjectHelperShared.ProjectOrAppCancellationToken;
                        MarkersHelper.Adjust3dPositionFor2dIssueAsync(comp, cancellationToken).HandleExceptions();
                    }
                    : null);
            
            currentInfoItem = infoItem;
            
            guiSingle.Refresh(infoItem);
        }

        private void HandleSingleToggledEditGUI(bool editVisible)
        {
            OnTogglingSingleEditGUI?.Invoke(editVisible);
        }
    }
    
    /// <summary>
    /// Stamp-template controller; it derives from the plain base, so it keeps no issue container
    /// and receives no marker events.
    /// </summary>
    public class ManageStampsInfoController6 : InfoControllerBase6<SingleIssueInfoMode>
    {
        [SerializeField] 
        private GameObject container;
        
        [SerializeField] 
        private SingleIssueInfoMode guiSingle;
        
        public event Action<bool> OnTogglingSingleEditGUI;
        
        protected override void Init()
        {
            base.Init();
            guiSingle.Init(ge);
            ge.OnToggledEditGUI += HandleSingleToggledEditGUI;
            
            guiCurrent = guiSingle;
        }

        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            ge.OnToggledEditGUI -= HandleSingleToggledEditGUI;
        }

        /// <summary>
        /// Write-only; it toggles the serialized container object.
        /// </summary>
        public bool IsVisible
        {
            set { container.gameObject.SetActive(value); }
        }
        
        /// <summary>
        /// The template is handed to the GUI as the info item; a null template clears the GUI
        /// instead.
        /// </summary>
        public void Refresh(StampTemplateIssueInfoContainer template)
        {
            guiCurrent = guiSingle;

            if (template == null)
            {
                Clear();
                return;
            }

            guiSingle.Refresh(template);
        }
        
        private void HandleSingleToggledEditGUI(bool editVisible)
        {
            OnTogglingSingleEditGUI?.Invoke(editVisible);
        }
    }

    /// <summary>
    /// Main issue panel controller that switches between guiSingle and guiMultiple. guiCurrent
    /// decides which GUI receives forwarded input and edit toggles, and the apply and cancel
    /// buttons belong only to multiple mode.
    /// </summary>
    public class IssueInfoController6 : IssueInfoControllerBase6<IControllableInfo>
    {
        [SerializeField] 
        private GameObject container;
        
        [SerializeField] 
        private SingleIssueInfoMode guiSingle;
        
        [SerializeField] 
        private MultiIssueInfoMode guiMultiple;
        
        [SerializeField] 
        private BlockArea blockArea;

        [SerializeField] 
        private Button applyButton;
        
        [SerializeField] 
        private Button cancelButton;

        public event Action OnAppliedMultiEdit;
        public event Action OnCanceledMultiEdit;

        public event Action<bool> OnTogglingSingleEditGUI;
        public event Action<IssueLocationPropType, string> OnIssueLocationClick;
        public event Action<string, string> OnGridsClick;

        /// <summary>
        /// Any guiCurrent other than guiSingle, including null, counts as multiple.
        /// </summary>
        private bool IsCurrentGUIMultiple => !IsCurrentGUISingle;
        private bool IsCurrentGUISingle => guiCurrent == guiSingle;

        protected override void Init()
        {
            base.Init();
            guiSingle.Init(ge);
            guiMultiple.Init(ge);
            
            applyButton.onClick.AddListener(TryApplyMultiEditChanges);
            cancelButton.onClick.AddListener(DispatchMultiEditCanceled);

            guiMultiple.OnApplied += DispatchMultiEditApplied;
            
            ge.OnToggledEditGUI += Ge_OnToggledEditGUI;

            // Starts in single mode; button visibility is only set once a refresh or ToggleBlock
            // runs.
            guiCurrent = guiSingle;

            if (container == null)
            {
                Debug.LogError("container == null");
            }
        }

        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            applyButton.onClick.RemoveListener(TryApplyMultiEditChanges);
            cancelButton.onClick.RemoveListener(DispatchMultiEditCanceled);

            guiMultiple.OnApplied -= DispatchMultiEditApplied;
            
            ge.OnToggledEditGUI -= Ge_OnToggledEditGUI;
        }

        /// <summary>
        /// In multiple mode an edit toggle only re-evaluates apply and cancel, and isEditMode is
        /// ignored; in single mode the value is forwarded to listeners.
        /// </summary>
        private void Ge_OnToggledEditGUI(bool isEditMode)
        {
            if (IsCurrentGUIMultiple)
            {
                HandleTogglingEditGUI();
            }
            else
            {
                HandleSingleToggledEditGUI(isEditMode);
            }
        }

        private void HandleSingleToggledEditGUI(bool editVisible)
        {
            OnTogglingSingleEditGUI?.Invoke(editVisible);
        }
        
        private void HandleTogglingEditGUI()
        {
            RefreshApplyCancelMultieditButtons();
        }

        public void ForceCloseAnyEditPanel()
        {
            guiCurrent.ForceCloseAnyEditPanel();
        }
        
        /// <summary>
        /// Single mode always hides both buttons. In multiple mode they follow the block area, so
        /// an enabled overlay image, which makes Interactable false, hides them.
        /// </summary>
        private void RefreshApplyCancelMultieditButtons()
        {
            if (IsCurrentGUISingle)
            {
                applyButton.gameObject.SetActive(false);
                cancelButton.gameObject.SetActive(false);
            }
            else
            {
                applyButton.gameObject.SetActive(blockArea.Interactable);
                cancelButton.gameObject.SetActive(blockArea.Interactable);
            }
        }

        /// <summary>
        /// Passing true enables the overlay image, which makes Interactable false and hides apply
        /// and cancel in multiple mode.
        /// </summary>
        public void ToggleBlock(bool blocked)
        {
            blockArea.Interactable = !blocked;

            RefreshApplyCancelMultieditButtons();
        }
        
        /// <summary>
        /// Only containers implementing ITemporaryDataHolder have multi-edit data to clear; other
        /// containers are left untouched.
        /// </summary>
        public void ClearMultieditData()
        {
            (currentInfoItem as ITemporaryDataHolder)?.ClearTemporaryData();
        }
        
        /// <summary>
        /// Leaving multiple mode clears guiMultiple first. A null marker then clears the single GUI
        /// and currentInfoItem. Otherwise a new container is built with the location and grid
        /// dispatchers and without photo or position actions.
        /// </summary>
        public void RefreshSingleView(MarkerComponent markerComp, ClashPair? clashId)
        {
            if (IsCurrentGUIMultiple)
            {
                guiMultiple.Clear();
            }
            guiCurrent = guiSingle;

            if (markerComp == null)
            {
                Clear();
            }
            else
            {
                var infoItem = new SingleIssueInfoContainer(
                    markerComp,
                    clashId,
                    photoTakeAction: null,
                    issueLocationClickHandler: DispatchIssueLocationClick,
                    gridsClickHandler: DispatchGridsClick,
                    set3dPositionAction: null);
                
                currentInfoItem = infoItem;
                guiSingle.Refresh(infoItem);
            }
            
            RefreshApplyCancelMultieditButtons();
        }
        
        /// <summary>
        /// The notification and the event fire only when there is a subscriber, so without a
        /// listener a click does nothing.
        /// </summary>
        private void DispatchIssueLocationClick(IssueLocationPropType type, string value)
        {
            if (OnIssueLocationClick != null)
            {
                IssueInfoShared.ShowOpenLocationNotification(type, value);
                OnIssueLocationClick?.Invoke(type, value);
            }
        }
        private void DispatchGridsClick(string gridX, string gridY)
        {
            if (OnGridsClick != null)
            {
                IssueInfoShared.ShowOpenGridNotification(gridX, gridY);
                OnGridsClick?.Invoke(gridX, gridY);
            }
        }

        /// <summary>
        /// If currentInfoItem is already a multi container, it is reused with the new list, so
        /// anything it holds is kept across selection changes. Otherwise a new container replaces
        /// whatever was there, including a single one.
        /// </summary>
        public void RefreshMultipleView(List<MarkerComponent> markerComps)
        {
            if (IsCurrentGUISingle)
            {
                guiSingle.Clear();
            }
            guiCurrent = guiMultiple;

            if (markerComps == null)
            {
                Clear();
            }
            else
            {
                MultiIssueInfoContainer infoItem;

                if (currentInfoItem is MultiIssueInfoContainer multiIssueInfoItem)
                {
                    multiIssueInfoItem.RefreshIssueList(markerComps);
                    infoItem = multiIssueInfoItem;
                }
                else
                {
                    infoItem = new MultiIssueInfoContainer(markerComps);
                    currentInfoItem = infoItem;
                }

                guiMultiple.Refresh(infoItem);
            }
            RefreshApplyCancelMultieditButtons();
        }

        /// <summary>
        /// Does not change guiCurrent; the open data goes straight to guiMultiple.
        /// </summary>
        public void OpenWithMultipleView(MultiEditIssuesOpenData openData)
        {
            guiMultiple?.RefreshByOpenData(openData);
        }
        
        /// <summary>
        /// Apply clicks are ignored outside multiple mode. Completion is reported later through
        /// guiMultiple.OnApplied, which raises OnAppliedMultiEdit.
        /// </summary>
        private void TryApplyMultiEditChanges()
        {
            if (IsCurrentGUIMultiple)
            {
                guiMultiple.Apply();
            }
        }

        private void DispatchMultiEditApplied()
        {
            OnAppliedMultiEdit?.Invoke();
        }

        private void DispatchMultiEditCanceled()
        {
            OnCanceledMultiEdit?.Invoke();
        }

        /// <summary>
        /// The overlay image is the block state: enabled means blocked, so Interactable is the
        /// inverse of image.enabled.
        /// </summary>
        [Serializable]
        private class BlockArea
        {
            [SerializeField] 
            private Image image;
            
            public bool Interactable
            {
                get { return !image.enabled; }
                set { image.enabled = !value; }
            }
        }
    }
}
