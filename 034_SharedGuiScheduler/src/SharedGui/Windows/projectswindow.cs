/*
 * Shows the user's projects in a filterable, sortable list and reports one choice back through a
 * callback passed to Init. UiProjectItem wraps each ProjectItem with a display category and a sort
 * date, both computed once. ProjectsWindow keeps Projects in step with RevisionControl's static
 * add, change, delete and load-ended events, and edits Projects on the UI thread. Init must run
 * after construction. Until a handler is attached to OnWindowClosed, which Init does, closing is
 * cancelled unless CloseWindow is used. The callback fires at most once: (item, true) on OK,
 * (null, false) on Cancel, or (null, null) when the window closes.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using ralveto;
using vim;
using vim.AppOp;
using static amazon.lib.RevisionControl;

namespace SharedGui.Windows
{
	public class UiProjectItem : ProjectItem
	{
		public string Type { get; }

		public DateTime Modified { get; }

		/// <summary>
		/// Type and Modified are fixed here, so OnProjectsListChanged replaces the whole wrapper to
		/// pick up new state.
		/// </summary>
		public UiProjectItem(ProjectItem other)
			: base(other)
		{
			Type = GetProjectType();
			Modified = GetModifiedDate();
		}

		/// <summary>
		/// Check order decides ties. A cloud item that is not valid is reported as Offline even if
		/// it is archived, and an archived one as Archived even if suspended.
		/// </summary>
		private string GetProjectType()
		{
			if (!base.IsCloud)
			{
				return PellaTia.Resources.ProjectFilter_Local;
			}
			if (!base.IsValidCloud)
			{
				return PellaTia.Resources.ProjectFilter_Offline;
			}
			if (base.CloudArchived)
			{
				return PellaTia.Resources.ProjectFilter_Archived;
			}
			if (base.CloudSuspended)
			{
				return PellaTia.Resources.ProjectFilter_Suspended;
			}
			if (base.Reference.IsLocalStorage)
			{
				return PellaTia.Resources.ProjectFilter_SharedLocation;
			}
			return PellaTia.Resources.ProjectFilter_Cloud;
		}

		private DateTime GetModifiedDate()
		{
			// DateTime.MinValue means no recorded access. The code then falls back to the cache
			// date, or to the cloud date when the cache is not valid.
			DateTime lastAccess = vim.Marker.api.ProjectLastAccess(base.Reference);
			if (lastAccess != DateTime.MinValue)
			{
				return lastAccess;
			}
			if (!base.IsValidCache)
			{
				return base.CloudModified;
			}
			return base.CacheModified;
		}
	}
	public partial class ProjectsWindow : Window
	{
		public enum ProjectFilterToApply
		{
			None = 0,
			LocalOnly = 1,
			CloudOnly = 2
		}

		/// <summary>
		/// Projects_Filter casts ProjectsCategoryFilterSelectedIndex straight to
		/// ProjectsFilterType. If this list feeds the category selector, its order must follow that
		/// enum's values.
		/// </summary>
		public List<string> ProjectsCategoryFilterSource { get; } = new List<string>(new string[5]
		{
			PellaTia.Resources.Active,
			PellaTia.Resources.ProjectFilter_Cloud,
			PellaTia.Resources.ProjectFilter_Local,
			PellaTia.Resources.ProjectFilter_SharedLocation,
			PellaTia.Resources.ProjectFilter_Inactive
		});

		public ObservableCollection<UiProjectItem> Projects { get; } = new ObservableCollection<UiProjectItem>();

		/// <summary>
		/// One-shot result callback. Every path nulls it before invoking it, which keeps later
		/// paths from reporting a second result.
		/// </summary>
		private Action<ProjectItem, bool?> _onProjectSelected;

		/// <summary>
		/// Set only by CloseWindow, to let Closing proceed regardless of OnWindowClosed.
		/// </summary>
		private bool _forceClose;

		private ProjectFilterToApply _defaultProjectFilter;

		public static readonly DependencyProperty ProjectsCategoryFilterSelectedIndexProperty = DependencyProperty.Register("ProjectsCategoryFilterSelectedIndex", typeof(int), typeof(ProjectsWindow), new PropertyMetadata((object)0));

		public static readonly DependencyProperty TitleFilterTextProperty = DependencyProperty.Register("TitleFilterText", typeof(string), typeof(ProjectsWindow), new PropertyMetadata((object)null));

		public static readonly DependencyProperty SelectedProjectItemProperty = DependencyProperty.Register("SelectedProjectItem", typeof(UiProjectItem), typeof(ProjectsWindow), new PropertyMetadata((object)null));

		public int ProjectsCategoryFilterSelectedIndex
		{
			get
			{
				return (int)GetValue(ProjectsCategoryFilterSelectedIndexProperty);
			}
			set
			{
				SetValue(ProjectsCategoryFilterSelectedIndexProperty, value);
			}
		}

		public string TitleFilterText
		{
			get
			{
				return (string)GetValue(TitleFilterTextProperty);
			}
			set
			{
				SetValue(TitleFilterTextProperty, value);
			}
		}

		public UiProjectItem SelectedProjectItem
		{
			get
			{
				return (UiProjectItem)GetValue(SelectedProjectItemProperty);
			}
			set
			{
				SetValue(SelectedProjectItemProperty, value);
			}
		}

		public event Action OnWindowClosed;

		public ProjectsWindow()
		{
			InitializeComponent();
			base.Closing += OnWindowClosing;
		}

		public void Init(ProjectFilterToApply filter, Action<ProjectItem, bool?> onProjectSelected)
		{
			_defaultProjectFilter = filter;
			// Shows at most one of the two restriction banners, and neither for None.
			BorderCloudOnly.Visibility = ((filter != ProjectFilterToApply.CloudOnly) ? Visibility.Collapsed : Visibility.Visible);
			BorderLocalOnly.Visibility = ((filter != ProjectFilterToApply.LocalOnly) ? Visibility.Collapsed : Visibility.Visible);
			_onProjectSelected = onProjectSelected;
			GridMain.Visibility = global::System.Windows.Visibility.Visible;
			GridAuthenticate.Visibility = global::System.Windows.Visibility.Collapsed;
			ListCollectionView listCollectionView = CollectionViewSource.GetDefaultView(Projects) as ListCollectionView;
			if (listCollectionView != null)
			{
				CollectionView view = listCollectionView;
				view.Filter = Projects_Filter;
				view.SortDescriptions.Clear();
				// The default order is most recently modified first, which matches
				// SortProjectsRecentButton_Checked.
				view.SortDescriptions.Add(new SortDescription("Modified", ListSortDirection.Descending));
			}
			// Handlers are attached before loading starts, so updates raised during the load reach
			// Projects.
			Subscribe_RevisionControl();
			amazon.lib.RevisionControl.OnProjectsListLoadEnded += OnProjectsListLoadEnded;
			// The current ProjectList is added first on the UI thread, then a fresh load is
			// started. Its updates arrive through the subscribed events, and ProjectsProgress
			// stays visible until load-ended fires.
			Task.Run(async delegate
			{
				await InitProjectsList().ConfigureAwait(continueOnCapturedContext: false);
				await amazon.lib.RevisionControl.LoadProjectsListAsync(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
			});
			ProjectsProgress.Visibility = global::System.Windows.Visibility.Visible;
			SignIcon0.updateProperties();
			SignIcon1.updateProperties();
			CheckLicenses();
			// Attaching this handler also makes OnWindowClosed non-null, which stops
			// OnWindowClosing from cancelling an ordinary close.
			this.OnWindowClosed += Select_WindowClosed;
		}

		public void CloseWindow()
		{
			_forceClose = true;
			Close();
		}

		protected override void OnClosed(EventArgs e)
		{
			this.OnWindowClosed?.Invoke();
			base.OnClosed(e);
		}

		private void Subscribe_RevisionControl()
		{
			amazon.lib.RevisionControl.OnProjectsListAdded += OnProjectsListAdded;
			amazon.lib.RevisionControl.OnProjectsListChanged += OnProjectsListChanged;
			amazon.lib.RevisionControl.OnProjectsListDeleted += OnProjectsListDeleted;
		}

		/// <summary>
		/// Also removes the load-ended handler, which Init and Authenticate_OkClick attach
		/// separately from Subscribe_RevisionControl.
		/// </summary>
		private void Unsubscribe_RevisionControl()
		{
			amazon.lib.RevisionControl.OnProjectsListAdded -= OnProjectsListAdded;
			amazon.lib.RevisionControl.OnProjectsListChanged -= OnProjectsListChanged;
			amazon.lib.RevisionControl.OnProjectsListDeleted -= OnProjectsListDeleted;
			amazon.lib.RevisionControl.OnProjectsListLoadEnded -= OnProjectsListLoadEnded;
		}

		private void OnProjectsListLoadEnded()
		{
			ProjectsProgress.Visibility = global::System.Windows.Visibility.Collapsed;
		}

		private async Task InitProjectsList()
		{
			// Switches to the UI context before touching Projects, which the bound collection view
			// observes.
			await AsyncUtil.SynchronizationContextUI;
			OnProjectsListAdded(amazon.lib.RevisionControl.ProjectList);
		}

		private void OnProjectsListAdded(IReadOnlyList<ProjectItem> list)
		{
			if (list == null)
			{
				return;
			}
			// Where is lazy, so ProjectsIndexOf runs as each item is reached and sees items
			// already added in this loop. A duplicate reference later in the same list is
			// therefore skipped.
			foreach (ProjectItem item in list.Where((ProjectItem i) => IsV5Project(i)).Where(delegate(ProjectItem i)
			{
				return ProjectsIndexOf(i.Reference) < 0;
			}))
			{
				Projects.Add(new UiProjectItem(item));
			}
		}

		/// <summary>
		/// Only updates projects already shown. Changed items that are absent are not added, and
		/// shown items that no longer pass IsV5Project are removed.
		/// </summary>
		private void OnProjectsListChanged(IReadOnlyList<ProjectItem> list)
		{
			foreach (ProjectItem item in list)
			{
				int index = ProjectsIndexOf(item.Reference);
				if (index >= 0)
				{
					if (IsV5Project(item))
					{
						Projects[index] = new UiProjectItem(item);
					}
					else
					{
						Projects.RemoveAt(index);
					}
				}
			}
		}

		private void OnProjectsListDeleted(IReadOnlyList<ProjectItem> list)
		{
			// Lazy query: each index is computed just before its RemoveAt, so earlier removals in
			// the same loop are already reflected in later indices.
			IEnumerable<int> indices = from i in from i in list
				select ProjectsIndexOf(i.Reference)
				where i >= 0
				select i;
			foreach (int item in indices)
			{
				Projects.RemoveAt(item);
			}
		}

		/// <summary>
		/// Cloud items need a CloudVersion that does not sort ordinally before
		/// ProjectParams.ClassVersion. Local items and cloud items that are not valid always pass.
		/// </summary>
		private static bool IsV5Project(ProjectItem projectItem)
		{
			if (projectItem.IsCloud && projectItem.IsValidCloud)
			{
				return !(string.CompareOrdinal(projectItem.CloudVersion, ProjectParams.ClassVersion) < 0);
			}
			return true;
		}

		/// <summary>
		/// Exact reference equality wins. Otherwise, for a non-empty BucketName, the first item
		/// with the same bucket counts as a match. -1 means not found.
		/// </summary>
		private int ProjectsIndexOf(ProjectReference item)
		{
			for (int i = 0; i < Projects.Count; i++)
			{
				if (Projects[i].Reference.Equals((object)item))
				{
					return i;
				}
			}
			if (string.IsNullOrEmpty(item.BucketName))
			{
				return -1;
			}
			for (int j = 0; j < Projects.Count; j++)
			{
				if (object.Equals(Projects[j].Reference.BucketName, item.BucketName))
				{
					return j;
				}
			}
			return -1;
		}

		/// <summary>
		/// Applies three filters in turn: the cloud/local restriction from Init, the selected
		/// category, then the title text.
		/// </summary>
		private bool Projects_Filter(object item)
		{
			ProjectItem projectItem = item as ProjectItem;
			if (projectItem == null)
			{
				return false;
			}
			bool isCloud = projectItem.IsCloud;
			switch (_defaultProjectFilter)
			{
			case ProjectFilterToApply.CloudOnly:
				if (!isCloud)
				{
					return false;
				}
				break;
			case ProjectFilterToApply.LocalOnly:
				if (isCloud)
				{
					return false;
				}
				break;
			}
			if (!projectItem.MatchesFilter((ProjectsFilterType)ProjectsCategoryFilterSelectedIndex))
			{
				return false;
			}
			string titleFilterText = TitleFilterText;
			if (string.IsNullOrEmpty(titleFilterText))
			{
				return true;
			}
			// Items without a title pass any title filter.
			if (string.IsNullOrEmpty(projectItem.Title))
			{
				return true;
			}
			// Case-insensitive substring match, so "plan" matches a title "Site Plan".
			return projectItem.Title.Contains(titleFilterText, StringComparison.InvariantCultureIgnoreCase);
		}

		/// <summary>
		/// Hides the authenticate banner and shows it again only if the refreshed licenses contain
		/// one that is neither validly authenticated nor frozen. It is skipped once a result has
		/// already been reported.
		/// </summary>
		private void CheckLicenses()
		{
			BorderAuthenticate.Visibility = global::System.Windows.Visibility.Collapsed;
			amazon.lib.RevisionControl.RequestUpdateUserLicenses(delegate(ResultInfo resultInfo)
			{
				if (resultInfo.IsOk && this._onProjectSelected != null)
				{
					List<vim.UserInfo.License> licenses = vim.UserInfo.CurrentUser?.GetLicenses();
					if (licenses != null && licenses.Any(delegate(vim.UserInfo.License lic)
					{
						return !lic.isValidAuth && !lic.frozen;
					}))
					{
						BorderAuthenticate.Visibility = global::System.Windows.Visibility.Visible;
					}
				}
			});
		}

		private void OnWindowClosing(object sender, CancelEventArgs e)
		{
			// Blocks closing from the title bar both before Init and after a result is reported,
			// since Select_WindowClosed has been detached by then. From that point only
			// CloseWindow closes the window.
			if (!_forceClose && this.OnWindowClosed == null)
			{
				e.Cancel = true;
			}
		}

		private void ProjectsCategoryFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			ListBox lstProjects = LstProjects;
			// Refreshes re-run Projects_Filter over every item, but only once the list has an
			// ItemsSource.
			if (lstProjects != null && lstProjects.ItemsSource != null)
			{
				CollectionViewSource.GetDefaultView(Projects).Refresh();
			}
		}

		private void ProjectsTitleFilter_TextChanged(object sender, TextChangedEventArgs e)
		{
			ListBox lstProjects = LstProjects;
			if (lstProjects != null && lstProjects.ItemsSource != null)
			{
				CollectionViewSource.GetDefaultView(Projects).Refresh();
			}
		}

		private void ProjectsTitleFilterClearButton_Click(object sender, RoutedEventArgs e)
		{
			TitleFilterText = string.Empty;
			ListBox lstProjects = LstProjects;
			if (lstProjects != null && lstProjects.ItemsSource != null)
			{
				CollectionViewSource.GetDefaultView(Projects).Refresh();
			}
		}

		private void SortProjectsRecentButton_Checked(object sender, RoutedEventArgs e)
		{
			ListCollectionView listCollectionView = CollectionViewSource.GetDefaultView(Projects) as ListCollectionView;
			if (listCollectionView != null)
			{
				CollectionView view = listCollectionView;
				view.SortDescriptions.Clear();
				view.SortDescriptions.Add(new SortDescription("Modified", ListSortDirection.Descending));
			}
		}

		private void SortProjectsByNameButton_Checked(object sender, RoutedEventArgs e)
		{
			if (LstProjects?.ItemsSource != null)
			{
				// Unlike the recent-sort handler, this one changes sorting only when LstProjects
				// has an ItemsSource.
				ListCollectionView listCollectionView = CollectionViewSource.GetDefaultView(Projects) as ListCollectionView;
				if (listCollectionView != null)
				{
					CollectionView view = listCollectionView;
					view.SortDescriptions.Clear();
					view.SortDescriptions.Add(new SortDescription("Title", ListSortDirection.Ascending));
				}
			}
		}

		private void Projects_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			Projects_Open();
		}

		private void Projects_KeyUp(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				Projects_Open();
			}
		}

		private void Projects_Open()
		{
			if (SelectedProjectItem != null)
			{
				Select_Ok(SelectedProjectItem);
			}
		}

		/// <summary>
		/// Detaches the close handler and the list events before invoking the callback. This way a
		/// close triggered from inside the callback cannot report a second (null, null) result.
		/// </summary>
		private void Select_Ok(ProjectItem projectItem)
		{
			if (_onProjectSelected == null)
			{
				return;
			}
			this.OnWindowClosed -= Select_WindowClosed;
			Unsubscribe_RevisionControl();
			Action<ProjectItem, bool?> onProjectSelected = _onProjectSelected;
			_onProjectSelected = null;
			onProjectSelected(projectItem, true);
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			if (SelectedProjectItem != null)
			{
				Select_Ok(SelectedProjectItem);
			}
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			if (_onProjectSelected != null)
			{
				this.OnWindowClosed -= Select_WindowClosed;
				Unsubscribe_RevisionControl();
				Action<ProjectItem, bool?> onProjectSelected = _onProjectSelected;
				_onProjectSelected = null;
				onProjectSelected(null, false);
			}
		}

		/// <summary>
		/// Reached through OnClosed when no result was reported yet, and reports (null, null).
		/// </summary>
		private void Select_WindowClosed()
		{
			if (_onProjectSelected != null)
			{
				this.OnWindowClosed -= Select_WindowClosed;
				Unsubscribe_RevisionControl();
				Action<ProjectItem, bool?> onProjectSelected = _onProjectSelected;
				_onProjectSelected = null;
				onProjectSelected(null, null);
			}
		}

		private void Authenticate_ReturnTopmost()
		{
			Activate();
			// Restores Topmost from the debug setting after AuthenticateButton_Click cleared it
			// for the browser login.
			base.Topmost = ralveto.Utils.Debug.Topmost;
			Focus();
		}

		private void AuthenticateButton_Click(object sender, RoutedEventArgs e)
		{
			GridMain.Visibility = global::System.Windows.Visibility.Collapsed;
			GridAuthenticate.Visibility = global::System.Windows.Visibility.Visible;
			AuthenticateProgress.Visibility = global::System.Windows.Visibility.Visible;
			SsoError.Visibility = global::System.Windows.Visibility.Hidden;
			AuthenticateOk.IsEnabled = false;
			base.Topmost = false;
			// The callback checks that the authenticate grid is still visible, so a result that
			// arrives after the user cancelled is ignored. On success the login path is opened in
			// the shell and OK is enabled. On failure the main grid returns.
			amazon.lib.RevisionControl.RequestSsoLicenseInit(null, delegate(ResultInfo resInfo, string pathToLogin)
			{
				if (GridAuthenticate.Visibility == global::System.Windows.Visibility.Visible)
				{
					if (resInfo.IsOk)
					{
						ralveto.Utils.ShellExecute(pathToLogin);
						AuthenticateOk.IsEnabled = true;
						AuthenticateProgress.Visibility = global::System.Windows.Visibility.Collapsed;
					}
					else
					{
						GridMain.Visibility = global::System.Windows.Visibility.Visible;
						GridAuthenticate.Visibility = global::System.Windows.Visibility.Collapsed;
						AuthenticateProgress.Visibility = global::System.Windows.Visibility.Collapsed;
						Authenticate_ReturnTopmost();
					}
				}
			});
		}

		private void Authenticate_OkClick(object sender, RoutedEventArgs e)
		{
			amazon.lib.RevisionControl.RequestSsoLicenseCheck(delegate(ResultInfo resultInfo)
			{
				if (resultInfo.IsOk)
				{
					GridMain.Visibility = global::System.Windows.Visibility.Visible;
					GridAuthenticate.Visibility = global::System.Windows.Visibility.Collapsed;
					// Init's handler is still attached; it is attached once so the list's unsubscribe removes it.
					amazon.lib.RevisionControl.OnProjectsListLoadEnded -= OnProjectsListLoadEnded;
					amazon.lib.RevisionControl.OnProjectsListLoadEnded += OnProjectsListLoadEnded;
					// Starts a fresh list load. Updates flow through the events still attached
					// from Init, and load-ended hides the progress shown next.
					Task.Run(() => amazon.lib.RevisionControl.LoadProjectsListAsync(CancellationToken.None));
					ProjectsProgress.Visibility = global::System.Windows.Visibility.Visible;
					CheckLicenses();
					Authenticate_ReturnTopmost();
				}
				else
				{
					// The user stays on the authenticate grid and can retry or cancel.
					SsoError.Visibility = global::System.Windows.Visibility.Visible;
				}
			});
		}

		private void Authenticate_CancelClick(object sender, RoutedEventArgs e)
		{
			GridMain.Visibility = global::System.Windows.Visibility.Visible;
			GridAuthenticate.Visibility = global::System.Windows.Visibility.Collapsed;
			AuthenticateProgress.Visibility = global::System.Windows.Visibility.Collapsed;
			Authenticate_ReturnTopmost();
		}
	}
}
