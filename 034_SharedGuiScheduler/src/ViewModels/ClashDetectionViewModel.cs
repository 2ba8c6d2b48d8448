/*
 * Backs a settings form that chooses which clash tests to run (all, by labels or by selection) and
 * whether to run clash detection, sync with the issue tracker, or both. Errors are stored in an
 * ErrorsViewModel and re-raised through INotifyDataErrorInfo. Each test type keeps its own node
 * list, so switching the type leaves earlier picks in place. SelectClashTests shows a cancellable
 * loader, then runs a background task. The task gets or launches a viewer for the chosen project,
 * asks it for clash tests, and back on the UI thread shows a selection dialog whose checked
 * entries replace the current list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using static amazon.lib.RevisionControl;
using PellaTia;
using Evvirel.Clashes;
using DorviLin;
using Scheduler.Library.Tasks.RunContext;
using vim.AppOp;
using static vim.MarkerAPI;
using SharedGui.Commands;
using SharedGui.CustomControls;
using SharedGui.Extensions;
using SharedGui.Scheduler.Controls;
using SharedGui.Scheduler.Data.Type;
using SharedGui.Scheduler.Helpers;
using SharedGui.ViewModels;
using ralveto;
using Scheduler.Library.Wrappers;
using Log = amazon.lib.Log;
using IViewer = amazon.lib.IViewer;
using Void = amazon.lib.Void;
using Result = DorviLin.RPC.Result;

namespace SharedGui.Scheduler.ViewModels;

public class ClashDetectionViewModel : BaseViewModel, INotifyDataErrorInfo
{
    /// <summary>
    /// Error store for this view model; its ErrorsChanged event is forwarded by
    /// ErrorsVm_OnErrorsChanged so bindings see this object as the error source.
    /// </summary>
    private readonly ErrorsViewModel                                                          _errorsVm;
    /// <summary>
    /// Holds exactly three lists, one per test type, created in the constructor; only the ByLabels
    /// and BySelection lists have the CollectionChanged handler attached.
    /// </summary>
    private readonly Dictionary<ClashDetectionTestsType, ObservableCollection<ClashTestTreeNodeViewModel>> _itemsCollections;

    private ProjectItem _evvirelProjectItem;
    private ClashDetectionTestsType _selectedTestsType;
    private bool _isReadOnly;
    private bool _runClashDetection;
    private bool _syncWithIssueTracker;
    /// <summary>
    /// Mirrors "neither action flag set" and is recomputed whenever either flag changes.
    /// </summary>
    private bool _noOptionIsChosen;
    private ClashDetectionTestsSyncType   _testsSyncType;
    
    /// <summary>
    /// Defaults to true unless an object initializer sets it.
    /// </summary>
    public bool IsSupportedVersion { get; init; } = true;

    public ClashDetectionViewModel(ClashDetectionTestsType type, IEnumerable<ClashTestTreeNodeViewModel> collection)
    {
        // Created first because the collection handler and the SelectedTestsType setter both clear
        // errors on it.
        _errorsVm = new ErrorsViewModel(this);
        _errorsVm.ErrorsChanged += ErrorsVm_OnErrorsChanged;
        RemoveTreeNodeCommand   =  new Command<ClashTestTreeNodeViewModel>(RemoveTreeNode);

        ObservableCollection<ClashTestTreeNodeViewModel> byLabels = new ObservableCollection<ClashTestTreeNodeViewModel>();
        byLabels.CollectionChanged += ItemsCollection_OnCollectionChanged;
        ObservableCollection<ClashTestTreeNodeViewModel> bySelection = new ObservableCollection<ClashTestTreeNodeViewModel>();
        bySelection.CollectionChanged += ItemsCollection_OnCollectionChanged;
        _itemsCollections = new Dictionary<ClashDetectionTestsType, ObservableCollection<ClashTestTreeNodeViewModel>>
        {
            { ClashDetectionTestsType.All, new ObservableCollection<ClashTestTreeNodeViewModel>() },
            { ClashDetectionTestsType.ByLabels, byLabels },
            { ClashDetectionTestsType.BySelection, bySelection }
        };

        // For All the incoming nodes are ignored; for the other types each node is copied in, and
        // every Add raises ItemsCollection_OnCollectionChanged.
        if (type != ClashDetectionTestsType.All)
        {
            foreach (ClashTestTreeNodeViewModel treeNode in collection)
            {
                _itemsCollections[type].Add(treeNode);
            }
        }


        // Assigned last so the setter's notifications and its handler call see the already filled
        // list.
        SelectedTestsType = type;
    }


    #region INotifyDataErrorInfo implementation

    public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;
    /// <summary>
    /// Read straight from the error store, so it covers every key, including NoOptionIsChosen and
    /// DummyUid.
    /// </summary>
    public bool                                           HasErrors => _errorsVm.HasErrors;

    #endregion
    
    public Command<ClashTestTreeNodeViewModel> RemoveTreeNodeCommand { get; }

    /// <summary>
    /// Not stored: it resolves to the current type's dictionary entry, so edits made through it
    /// touch only that type's list.
    /// </summary>
    public ObservableCollection<ClashTestTreeNodeViewModel> ItemsCollection => _itemsCollections[SelectedTestsType];
    public bool                                              HasItems        => ItemsCollection.Any();
    
    public ProjectItem EvvirelProjectItem
    {
        get => _evvirelProjectItem;
        set
        {
            SetField(ref _evvirelProjectItem, value);
            
            // EvvirelProjectItemIsSelected is computed from this property, so its change is raised
            // by hand.
            OnPropertyChanged(nameof(EvvirelProjectItemIsSelected));
        }
    }
    public bool EvvirelProjectItemIsSelected => EvvirelProjectItem != null;

    public ClashDetectionTestsType SelectedTestsType
    {
        get => _selectedTestsType;
        set
        {
            // ItemsCollection and HasItems depend on the type, so their notifications are raised
            // manually after the field changes.
            SetField(ref _selectedTestsType, value);

            OnPropertyChanged(nameof(ItemsCollection));
            OnPropertyChanged(nameof(HasItems));
            // Passing null event args refreshes HasItems and clears the list error without adding
            // a new "empty" error, so switching to an empty type is not flagged until a real
            // change or IsValid.
            ItemsCollection_OnCollectionChanged(ItemsCollection, null);
        }
    }
    
    public bool IsReadOnly
    {
        get => _isReadOnly;
        set => SetField(ref _isReadOnly, value);
    }
    
    public bool RunClashDetection
    {
        get => _runClashDetection;
        set
        {
            SetField(ref _runClashDetection, value);
            // Combines with the other flag; e.g. unchecking RunClashDetection while
            // SyncWithIssueTracker is false makes NoOptionIsChosen true and adds the action error.
            NoOptionIsChosen = !value && !SyncWithIssueTracker;
        }
    }
    
    public bool SyncWithIssueTracker
    {
        get => _syncWithIssueTracker;
        set
        {
            SetField(ref _syncWithIssueTracker, value);
            NoOptionIsChosen = !value && !RunClashDetection;
        }
    }
    
    public bool NoOptionIsChosen
    {
        get => _noOptionIsChosen;
        set
        {
            // Clearing before adding keeps repeated true assignments from stacking the same error;
            // after each assignment the key holds the action error only while value is true.
            _errorsVm.ClearErrors(nameof(NoOptionIsChosen));
            if (value)
                _errorsVm.AddError(Resources.Scheduler_ClashDetectionSettings_ActionError, nameof(NoOptionIsChosen));
            
            SetField(ref _noOptionIsChosen, value);
        }
    }

    public ClashDetectionTestsSyncType TestsSyncType
    {
        get => _testsSyncType;
        set => SetField(ref _testsSyncType, value);
    }

    /// <summary>
    /// Returns its own name and serves as the error key for list-level errors that belong to no
    /// real property.
    /// </summary>
    public string DummyUid => nameof(DummyUid);

    /// <summary>
    /// Re-runs both checks eagerly because the errors may never have been raised if the user did
    /// not touch the controls; e.g. BySelection with an empty list adds AddClashTestsError and
    /// returns false.
    /// </summary>
    public bool IsValid()
    {
        NoOptionIsChosen = !RunClashDetection && !SyncWithIssueTracker;
        _errorsVm.ClearErrors(DummyUid);
        if (SelectedTestsType != ClashDetectionTestsType.All && !ItemsCollection.Any())
        {
            string error = SelectedTestsType == ClashDetectionTestsType.ByLabels
                ? Resources.Scheduler_ClashDetectionSettings_AddLabelsError
                : Resources.Scheduler_ClashDetectionSettings_AddClashTestsError;
            _errorsVm.AddError(error, DummyUid);
        }
        
        // NoOptionIsChosen is tested directly as well as through HasErrors.
        return !HasErrors && !NoOptionIsChosen;
    }

    public void ClearErrors()
    {
        _errorsVm.Clear();
    }

    public IEnumerable GetErrors(string propertyName)
    {
        return _errorsVm.GetErrors(propertyName);
    }

    /// <summary>
    /// Checks null, then exact runtime type, then identity. After that it compares the type, both
    /// action flags, the sync type, and only the selected type's list, item by item in order with
    /// TreeNodeComparer. The same nodes in a different order compare unequal; IsReadOnly and the
    /// project item are not compared.
    /// </summary>
    public bool IsSameAs(ClashDetectionViewModel other)
    {
        if (other == null)
        {
            return false;
        }

        if (GetType() != other.GetType())
        { 
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        var comparer = new TreeNodeComparer();

        return _selectedTestsType == other._selectedTestsType &&
               _runClashDetection == other._runClashDetection &&
               _syncWithIssueTracker == other._syncWithIssueTracker &&
               _testsSyncType == other._testsSyncType &&
               _itemsCollections[_selectedTestsType].SequenceEqual(other._itemsCollections[_selectedTestsType], comparer);
    }

    public void SelectClashTests()
    {
        // All needs no picking, so nothing is loaded and no dialog is shown.
        if (SelectedTestsType == ClashDetectionTestsType.All)
            return;
        
        var context = new Context("Schedule");
        
        // Linking lets the loader's Cancel button cancel both the background task and anything
        // downstream that reads the context's token, which is replaced for that reason.
        CancellationTokenSource cts  = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
        context.CancellationToken = cts.Token;

        // Built before the task starts so every exit path inside the task can close it.
        ModalDialog loaderDialog = GetLoaderDialog(cts);
        // Runs without being awaited. Each UI step first awaits AsyncUtil.SynchronizationContextUI
        // so dialogs are closed or shown on the UI thread.
        _ = Task.Run(async () =>
        {
            if (EvvirelProjectItem is null)
            {
                await AsyncUtil.SynchronizationContextUI;
                
                loaderDialog.Close();
                ModalDialog.ShowError(Resources.Error, Resources.Scheduler_ClashDetectionSettings_SelectProjectFirstError, false);
                return;
            }

            AppViewerMirrorClient viewer = null;
            // A TaskRunException shows its Description, or its Message when Description is empty.
            // Aborts and other exceptions are only logged and fall through with viewer still null.
            try
            {
                (viewer, _) = await global::Scheduler.Library.Wrappers.ViewerHelper.GetViewerForClashDetectionOrLaunchNew(new SimpleViewerRuntime
                                                                                           {
                                                                                               RpcClient   = RPC.GetClient<IViewer>(),
                                                                                               ProjectItem = EvvirelProjectItem,
                                                                                               Viewer      = null
                                                                                           }, null,
                                                                                       DorviLin.ServiceClient.Singleton.GetConnector(),
                                                                                       context);
            }
            catch (TaskRunException ex)
            {
                await AsyncUtil.SynchronizationContextUI;

                loaderDialog.Close();
                string error = string.IsNullOrEmpty(ex.Description) 
                    ? ex.Message 
                    : ex.Description;
                ModalDialog.ShowError(Resources.Error, error, false);
                return;
            }
            catch (TaskAbortedException)
            {
                Log.Write("EvvirelApp opening was cancelled.");
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
            }

            // Checked before the null viewer test so a cancelled launch closes quietly instead of
            // reporting that the project could not be opened.
            if (context.CancellationToken.IsCancellationRequested)
            {
                await AsyncUtil.SynchronizationContextUI;
                
                loaderDialog.Close();
                return;
            }
            
            if (viewer == null)
            {
                await AsyncUtil.SynchronizationContextUI;
                
                loaderDialog.Close();
                ModalDialog.ShowError(Resources.Error, Resources.Scheduler_ClashDetectionSettigns_CouldNotOpenProjectError, false);
                return;
            }

            Result? result = null;
            List<SClashesTestWrapper> tests = null;
            // Exceptions other than TaskRunException are swallowed, leaving result null, which the
            // branch below reports as "not found".
            try
            {
                (result, tests) = await LoadClashTestsFromViewer(EvvirelProjectItem?.Reference, context, viewer);
            }
            catch (TaskRunException ex)
            {
                await AsyncUtil.SynchronizationContextUI;

                loaderDialog.Close();
                ModalDialog.ShowError(Resources.Error, ex.Message, false);
                return;
            }
            catch (Exception)
            {
                // ignored
            }

            // True when labels are wanted and no test carries any tag; e.g. three loaded tests all
            // with empty Tags give the labels-not-found message although the load succeeded.
            bool labelsNotFound     = SelectedTestsType == ClashDetectionTestsType.ByLabels
                                      && (tests is null
                                          || !tests.Any(x => x.Tags.Any()));
            // A missing viewer, a null result and empty lists of a successful load are all shown as
            // an information "not found" message. Only other non-success results, such as a wrong
            // project, reach the failure branch.
            if (result is null
                || result.GetValueOrDefault() == Result.FAILURE_RESULT_NO_VIEWER_INSTANCE
                || (result == Result.SUCCESS_RESULT
                    && (labelsNotFound
                        || tests is null
                        || !tests.Any())))
            {
                await AsyncUtil.SynchronizationContextUI;

                loaderDialog.Close();
                string title   = Resources.Info;
                string message = SelectedTestsType == ClashDetectionTestsType.ByLabels
                                     ? Resources.Scheduler_ClashDetectionSettings_LabelsNotFoundMessage
                                     : Resources.Scheduler_ClashDetectionSettings_ClashTestsNotFoundMessage;
                ModalDialog.ShowError(title, message, false);
                return;
            }
            else if (result != Result.SUCCESS_RESULT)
            {
                await AsyncUtil.SynchronizationContextUI;

                loaderDialog.Close();
                string title = SelectedTestsType == ClashDetectionTestsType.ByLabels
                    ? Resources.Scheduler_ClashDetectionSettings_UnableToLoadlabelsTitle
                    : Resources.Scheduler_ClashDetectionSettings_UnableToLoadClashTestsTitle;
                string text = SelectedTestsType == ClashDetectionTestsType.ByLabels
                    ? Resources.Scheduler_ClashDetectionSettings_UnableToLoadlabelsMessage
                    : Resources.Scheduler_ClashDetectionSettings_UnableToLoadClashTestsMessage;
                ModalDialog.ShowError(title, text, false);
                return;
            }
            
            // Opened around item construction and closed after the selection dialog whether it was
            // confirmed or not.
            var cache          = new Cache();
            cache.OpenProject(EvvirelProjectItem?.Reference);
            
            // GetItems is lazy; the ObservableCollection constructor enumerates it here on the
            // background thread, reading ItemsCollection to mark current picks.
            IEnumerable<ClashTestsSelectionItem> items = GetItems(tests, cache);
            var           selectionVm = new ClashTestsSelectionViewModel
                                        {
                                            SelectionTestsType = SelectedTestsType,
                                            Items              = new ObservableCollection<ClashTestsSelectionItem>(items)
                                        };
            
            await AsyncUtil.SynchronizationContextUI;

            loaderDialog.Close();
            // Only an explicit true result applies the selection; cancelling leaves the list
            // unchanged.
            if (GetClashTestsSelectionDialog(selectionVm).ShowDialogWithOverlay() == true)
            {
                // Labels use the name as node id, while selected tests use the test Guid; these
                // are the same ids GetItems matches, so reopening the dialog pre-checks the
                // current picks.
                IEnumerable<ClashTestTreeNodeViewModel> collection = SelectedTestsType switch
                                                                     {
                                                                         ClashDetectionTestsType.ByLabels => selectionVm.Items
                                                                                                                        .Where(vm => vm.IsSelected)
                                                                                                                        .Select(vm => new ClashTestTreeNodeViewModel(vm.Name, vm.Name)),
                                                                         ClashDetectionTestsType.BySelection => selectionVm.Items
                                                                                                                           .Where(vm => vm.IsSelected)
                                                                                                                           .Select(vm => new ClashTestTreeNodeViewModel(vm.Name, vm.ClashTest.Guid)),
                                                                         _ => throw new ArgumentOutOfRangeException(nameof(SelectedTestsType), SelectedTestsType, "Unable to obtain collection"),
                                                                     };

                // The list is replaced whole; each Clear and Add raises the handler, so with
                // nothing checked it ends empty and carries the add error.
                ItemsCollection.Clear();
                foreach (ClashTestTreeNodeViewModel treeNode in collection)
                {
                    ItemsCollection.Add(treeNode);
                }
            }
            cache.CloseProject();
        }, cts.Token);
        
        // Shown after the task is started; the task's exit paths and the Cancel command are what
        // end it.
        loaderDialog.ShowDialogWithOverlay();
    }

    /// <summary>
    /// Builds one selection entry per test in selection mode, or one per distinct tag otherwise.
    /// Each entry is pre-checked when an existing node has a matching id.
    /// </summary>
    private IEnumerable<ClashTestsSelectionItem> GetItems(IEnumerable<SClashesTestWrapper> tests, Cache cache)
    {
        if (SelectedTestsType == ClashDetectionTestsType.BySelection)
        {
            return tests.Select(t => new ClashTestsSelectionItem(t, cache)
                                {
                                    IsSelected = ItemsCollection.Any(vm => vm.NodeId == t.Guid)
                                });
        }
        
        // e.g. tests tagged {A, B} and {B} yield two entries, A and B.
        return tests.SelectMany(t => t.Tags)
                    .Distinct()
                    .Select(label => new ClashTestsSelectionItem(label)
                                     {
                                         IsSelected = ItemsCollection.Any(vm => vm.NodeId == label)
                                     });
    }

    private ModalDialog GetLoaderDialog(CancellationTokenSource cts)
    {
        var title = PellaTia.Resources.LaunchingEvvirelApp;
        var content = new Loader
                      {
                          Size = Loader.LoaderSize.Big,
                          Text = SelectedTestsType == ClashDetectionTestsType.ByLabels
                                     ? PellaTia.Resources.Scheduler_ClashDetectionSettings_WaitingEvvirelToSelectLabelsMessage
                                     : PellaTia.Resources.Scheduler_ClashDetectionSettings_WaitingEvvirelToSelectClashTestsMessage,
                          TextPosition = Dock.Bottom,
                          TextMargin   = new Thickness(0, 15, 0, 0)
                      };
        // The second argument wires the Cancel button to cts, which stops the task and the viewer
        // calls that use the context.
        var dialog = new ModalDialog(null, new Command(_ => cts.Cancel()))
                     {
                         Title        = title,
                         InnerContent = content,
                         ButtonsType  = ModalDialogButtons.Cancel
                     };

        return dialog;
    }

    private ModalDialog GetClashTestsSelectionDialog(ClashTestsSelectionViewModel dataContext)
    {
        var title = SelectedTestsType == ClashDetectionTestsType.ByLabels
                        ? PellaTia.Resources.Scheduler_ClashDetectionSetting_SelectLabelsDialogTitle
                        : PellaTia.Resources.Scheduler_ClashDetectionSetting_SelectClashTestsDialogTitle;
        var content = new ClashTestsSelectionControl
                      {
                          DataContext = dataContext
                      };
        // A resizable 750 by 600 window with no size cap; the outer vertical scrollbar is off,
        // leaving scrolling to the selection control.
        var dialog = new ModalDialog(null, null)
                     {
                         Title                       = title,
                         InnerContent                = content,
                         Width                       = 750,
                         Height                      = 600,
                         MaxWidth                    = double.PositiveInfinity,
                         MaxHeight                   = double.PositiveInfinity,
                         VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                         ResizeMode                  = ResizeMode.CanResize,
                         SizeToContent               = SizeToContent.Manual
                     };
        return dialog;
    }

    /// <summary>
    /// Checks in order that the viewer is connected, has a project, and has the same bucket as the
    /// requested reference. Any failure returns a failure result with an empty list. Only then are
    /// the tests requested over RPC; a non-success reply is passed on with an empty list.
    /// </summary>
    private static async Task<(Result result, List<SClashesTestWrapper> tests)> LoadClashTestsFromViewer(ProjectReference projectReference, Context context, AppViewerMirrorClient viewer)
    {
        var viewerCli = RPC.GetClient<IViewer>();
        if (viewer?.IsConnected != true)
        {
            return (Result.FAILURE_RESULT_NO_VIEWER_INSTANCE, new List<SClashesTestWrapper>());
        }
        
        if (viewer.projectRef == null)
        {
            return (Result.FAILURE_RESULT_WRONG_PROJECT, new List<SClashesTestWrapper>());
        }
        
        if (viewer.projectRef.bucketName != projectReference?.BucketName)
        {
            return (Result.FAILURE_RESULT_WRONG_PROJECT, new List<SClashesTestWrapper>());
        }
        
        var (result, clashTestsResponse) = await viewerCli.RequestClashDetectionTests(viewer, viewer, context, new Void());
        if (result != Result.SUCCESS_RESULT)
        {
            return (result, new List<SClashesTestWrapper>());
        }

        return (Result.SUCCESS_RESULT, clashTestsResponse.Tests);
    }

    /// <summary>
    /// Matches by NodeId rather than by reference, so a parameter that is a different instance with
    /// the same id still removes the stored node; only the first match is removed.
    /// </summary>
    private void RemoveTreeNode(ClashTestTreeNodeViewModel node)
    {
        if (node is null)
            return;

        ClashTestTreeNodeViewModel existingNode = ItemsCollection.FirstOrDefault(n => n.NodeId.Equals(node.NodeId));
        if (existingNode is null)
            return;

        ItemsCollection.Remove(existingNode);
    }

    private void ItemsCollection_OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Only the two handled lists reach here, plus the direct call from SelectedTestsType.
        if (sender is not ObservableCollection<ClashTestTreeNodeViewModel> collection)
            return;

        OnPropertyChanged(nameof(HasItems));
        _errorsVm.ClearErrors(DummyUid);
        // Null args mean a type switch, which must not flag an empty list yet.
        if (e == null)
            return;

        // A non-empty list, or the All type, needs no list error.
        if (collection.Any() || SelectedTestsType == ClashDetectionTestsType.All)
            return;

        string error = SelectedTestsType switch
                       {
                           ClashDetectionTestsType.ByLabels    => Resources.Scheduler_ClashDetectionSettings_AddLabelsError,
                           ClashDetectionTestsType.BySelection => Resources.Scheduler_ClashDetectionSettings_AddClashTestsError,
                           _ => throw new ArgumentOutOfRangeException(nameof(SelectedTestsType), SelectedTestsType, "Unknown clash test selection type"),
                       };
        _errorsVm.AddError(error, DummyUid);
    }

    private void ErrorsVm_OnErrorsChanged(object sender, DataErrorsChangedEventArgs e)
    {
        // Forwarded with this as sender, then HasErrors is refreshed because it is read from the
        // store.
        ErrorsChanged?.Invoke(this, e);
        OnPropertyChanged(nameof(HasErrors));
    }
}
