/*
 * Represents one node of a search set tree, either a folder or a search set, and owns that node's
 * pooled row views: a main view, an icon view and a toggle view. The views exist only between
 * Create and Release. Every setter stores its state first and pushes it to the views only when
 * they exist, so Create can replay the full state onto freshly spawned views. Row Width is
 * recomputed from the measured caption, the hierarchy depth and an icon area whose size depends on
 * the shared and broken flags. Parent and children links form the tree, and SetContext, Release,
 * Sort and SetLevel walk down it recursively.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using vim;
using aux;
using SSet;
using Vector2 = UnityEngine.Vector2;

namespace SearchSetPickerComponent
{
	public class SearchSetPresenter : ISearchSetSortingData
	{
		/// <summary>
		/// Shared by every instance; GetWarningCaption's nested calls only reach leaves, which
		/// return before touching the builder, so reusing it there does not clobber text mid-build.
		/// </summary>
		private static readonly TextGenerator TextGen = new TextGenerator();
		private static readonly StringBuilder stringBuilder = new StringBuilder();

		public class Context
		{
			public SearchSetPickerSetMainView MainViewPrefab;
			public SearchSetPickerIconElement IconViewPrefab;
			public SearchSetPickerToggleView ToggleViewPrefab;

			public Transform MainViewParent;
			public Transform IconViewParent;
			public Transform ToggleParent;
		}

		/// <summary>
		/// Widths in unscaled UI units; RefreshIconFlexWidth picks one of the three icon sizes.
		/// </summary>
		private const int leftOffset = 54;
		private const int noneIconSize = 18;
		private const int oneIconSize = 34;
		private const int bothIconSize = 58;

		public event System.Action 							OnExpandClicked;
		public event System.Action 							OnClick;
		public event System.Action							OnToggleButtonClicked;

		public SearchSetPicker.DataTypeEnum					type;
		public int											HierarchyLevel;
		public bool											isFiltered;

		private SearchSetPickerSetMainView					mainView;
		private SearchSetPickerIconElement 					iconView;
		private SearchSetPickerToggleView 					toggleView;

		private bool										isSelectable;
		private bool 										isOpenByUser;
		private bool 										isOpenAuto;

		public SearchSetPresenter							Parent;
		public List<SearchSetPresenter> 					children = new List<SearchSetPresenter>();

		private string										name;
		private bool										enableToggle;
		private TextGenerationSettings						txtGenSettings;
		private Context										context;
		
		private int											iconFlexWidth;
		private MultistateCheckbox.eCheckboxState			checkboxState;
		private bool										isInteractable;

		public MarkerSearchSet MarkerSearchSet { get; private set; }
		public bool IsViewerExist => mainView != null && iconView != null;

		public bool IsBroken	{ get; private set; }
		public bool IsShared 	{ get; private set; }
		public bool IsExpanded { get => isOpenAuto; }
		public string Name { get => name; }
		public bool IsFolder { get => type == SearchSetPicker.DataTypeEnum.Folder; }
		public float Width { get; private set; }
		public bool IsSelected { get; private set; }

		/// <summary>
		/// Type comes from data.IsFolder(); the initial Width is computed for level 0, and SetLevel
		/// recomputes it when the node is placed deeper.
		/// </summary>
		public SearchSetPresenter(MarkerSearchSet data, TextGenerationSettings txtGenSettings, bool isSelectable = true, bool enabledToggle = true)
		{
			this.enableToggle = enabledToggle;
			IsShared = data.IsShared();

			MarkerSearchSet = data;
			name = data.Name;

			this.isSelectable = isSelectable;

			if (data.IsFolder())
			{
				type = SearchSetPicker.DataTypeEnum.Folder;
			}
			else
			{
				type = SearchSetPicker.DataTypeEnum.SearchSet;
			}

			this.txtGenSettings = txtGenSettings;
			RefreshIconFlexWidth();
		}

		/// <summary>
		/// Must run before Create, which spawns views from the context's prefabs under its parents;
		/// it is passed to every descendant.
		/// </summary>
		public void SetContext(Context context)
		{
			this.context = context;

			if (children != null)
			{
				foreach (var child in children)
				{
					child.SetContext(context);
				}
			}
		}

		public void SetIsInteractable(bool value)
		{
			isInteractable = value;
			if (IsViewerExist)
			{
				toggleView.SetIsInteractable(value);
			}
		}

		/// <summary>
		/// The caption is measured at the DPI scale, divided back to unscaled units and rounded.
		/// Example: level 2, caption 100, one icon gives 54 + 16 + 100 + 34 = 204.
		/// </summary>
		private void RecalcWidth(TextGenerationSettings settings)
		{
			settings.scaleFactor = RetinaSupport.uiDPIScale;
			float txtWidth = Mathf.Round(TextGen.GetPreferredWidth(name, settings) / RetinaSupport.uiDPIScale);
			Width = leftOffset + 8 * HierarchyLevel + txtWidth + iconFlexWidth;
		}

		public void SetIsSelected(bool value)
		{
			IsSelected = value;

			if(IsViewerExist)
			{
				mainView.SetIsSelected(IsSelected);
				iconView.SetIsSelected(IsSelected);
			}
		}

		public void SetCheckboxState(MultistateCheckbox.eCheckboxState state)
		{
			this.checkboxState = state;
			if(IsViewerExist)
			{
				toggleView.Refresh(checkboxState);
			}
		}

		public void SetIsBroken(bool value)
		{
			IsBroken = value;

			RefreshIconFlexWidth();
			RefreshIsBrokenIconView();
		}

		/// <summary>
		/// An expanded folder hides its broken icon because its children show their own; a
		/// collapsed folder shows the combined caption.
		/// </summary>
		private void RefreshIsBrokenIconView()
		{
			if(IsViewerExist)
			{
				if(IsFolder && IsExpanded)
				{
					iconView.SetIsBroken(false, null);
				}
				else
				{
					var warningCaption = GetWarningCaption();
					iconView.SetIsBroken(IsBroken, warningCaption);
				}
			}
		}

		/// <summary>
		/// A leaf returns its own status string. A folder with one broken leaf uses the single-set
		/// format; with more it writes a header with the count, then at most 10 leaf captions one
		/// per line, then "..." once the cap is reached. Example: 12 broken leaves give the header
		/// with 12, 10 lines and "...". A folder with no broken leaves returns an empty string.
		/// </summary>
		private string GetWarningCaption()
		{
			if(children.Count == 0)
			{
				if(MarkerSearchSet != null)
				{
					return HelperV5.searchSetStatusUtil.GetNodeStatusString(MarkerSearchSet);
				}
			}
			else
			{
				stringBuilder.Clear();
				var enumOfBroken = GetEnumOfBrokenSets();
				// The iterator is lazy, so counting walks the whole subtree, and FirstOrDefault or
				// the loop below walk it again.
				var brokenCount = enumOfBroken.Count(s => true);

				if(brokenCount == 1)
				{
					stringBuilder.AppendFormat(UserText.SS_FolderWithOneProblematicSet, enumOfBroken.FirstOrDefault().GetWarningCaption());
				}
				else if(brokenCount > 1)
				{
					stringBuilder.AppendFormat(UserText.SS_FolderWithFewProblematicSets, brokenCount);
					var count = 0;
					foreach (var item in enumOfBroken)
					{
						stringBuilder.AppendLine(item.GetWarningCaption());
						count++;
						if(count >= 10)
						{
							break;
						}
					}
					if(count >= 10)
					{
						stringBuilder.Append("...");
					}
				}
				return stringBuilder.ToString().Trim();
			}
			return string.Empty;
		}

		/// <summary>
		/// Lazy depth-first walk that yields only leaves whose Status is not None. A folder with
		/// children never checks its own status, and an empty folder is treated as a leaf.
		/// </summary>
		private IEnumerable<SearchSetPresenter> GetEnumOfBrokenSets()
		{
			if(this.children.Count > 0)
			{
				foreach(var presenter in this.children)
				{
					foreach(var subPresenter in presenter.GetEnumOfBrokenSets())
					{
						yield return subPresenter;
					}
				}
			}
			else if(MarkerSearchSet != null)
			{
				if(MarkerSearchSet.Status != vim.MarkerSearchSet.SearchSetStatus.None)
				{
					yield return this;
				}
			}
		}

		public void SetIsShared(bool value)
		{
			IsShared = value;

			RefreshIconFlexWidth();
			
			if(IsViewerExist)
			{
				// The shared icon is shown only on top-level rows.
				iconView.SetIsShared(value && HierarchyLevel == 0);
			}
		}

		/// <summary>
		/// An expanded folder does not count as broken here, matching RefreshIsBrokenIconView.
		/// Example: shared and broken gives 58, only one of them gives 34, neither gives 18. The
		/// result depends on IsExpanded at the moment of the call.
		/// </summary>
		private void RefreshIconFlexWidth()
		{
			var isThisBroken = IsFolder ? IsBroken && !IsExpanded : IsBroken;

			if(IsShared && isThisBroken)
			{
				this.iconFlexWidth = bothIconSize;
			}
			else if(IsShared || isThisBroken)
			{
				this.iconFlexWidth = oneIconSize;
			}
			else
			{
				this.iconFlexWidth = noneIconSize;
			}

			RecalcWidth(txtGenSettings);

			if(IsViewerExist)
			{
				mainView.SetIconLayoutWidth(this.iconFlexWidth);
			}
		}

		/// <summary>
		/// Spawns views only when none exist, then replays all stored state onto them. Unlike
		/// Release, it does not recurse into children.
		/// </summary>
		public void Create()
		{
			if(!IsViewerExist)
			{
				mainView = ElementsPool.Spawn(context.MainViewPrefab, context.MainViewParent);
				iconView = ElementsPool.Spawn(context.IconViewPrefab, context.IconViewParent);
				toggleView = ElementsPool.Spawn(context.ToggleViewPrefab, context.ToggleParent);

				mainView.SetIsSelected(IsSelected);
				mainView.SetIsFolder(type == SearchSetPicker.DataTypeEnum.Folder);
				mainView.SetCaption(Name);
				mainView.SetIsExpanded(IsExpanded);
				mainView.SetIsExpandable(type == SearchSetPicker.DataTypeEnum.Folder && children.Count > 0);
				mainView.SetHierarchyLevel(HierarchyLevel);
				mainView.SetIconLayoutWidth(iconFlexWidth);

				toggleView.Refresh(this.checkboxState);

				RefreshIsBrokenIconView();
				iconView.SetIsShared(IsShared && HierarchyLevel == 0);
				iconView.SetIsSelected(IsSelected);
				toggleView.SetIsInteractable(isInteractable);

				SubscribeToEvents();
			}
		}
		
		/// <summary>
		/// Unsubscribes before returning views to the pool so that reused views cannot call back
		/// into this presenter. It recurses into every descendant even when this node had no views.
		/// </summary>
		public void Release()
		{
			if(IsViewerExist)
			{
				UnsubscribeFromEvents();
				ElementsPool.Release(mainView);
				ElementsPool.Release(iconView);
				ElementsPool.Release(toggleView);

				mainView = null;
				iconView = null;
				toggleView = null;
			}

			foreach (var child in children)
			{
				child.Release();
			}
		}

		private void SubscribeToEvents()
		{
			// Only folders listen for expand clicks; removing a handler that was never added is a
			// no-op in C#, so UnsubscribeFromEvents can remove it unconditionally.
			if(type == SearchSetPicker.DataTypeEnum.Folder)
			{
				mainView.OnExpandClick += ExpandArea_ClickHandler;
			}
			mainView.OnClick += ClickHandler;

			toggleView.OnClick += ToggleClickHandler;
		}
		
		private void UnsubscribeFromEvents()
		{
			mainView.OnExpandClick -= ExpandArea_ClickHandler;
			mainView.OnClick -= ClickHandler;

			toggleView.OnClick -= ToggleClickHandler;
		}

		private void ToggleClickHandler()
		{
			// Toggle and row clicks are dropped while the row is not interactable, but expand
			// clicks are not.
			if(isInteractable)
			{
				OnToggleButtonClicked?.Invoke();
			}
		}

		private void ClickHandler()
		{
			if(isInteractable)
			{
				OnClick?.Invoke();
			}
		}
		
		private void ExpandArea_ClickHandler()
		{
			OnExpandClicked?.Invoke();
		}

		/// <summary>
		/// isOpenByUser remembers the last state set with byUser true, while isOpenAuto is the
		/// displayed state; this restores the user's choice.
		/// </summary>
		public void ReturnToUserOpenState()
		{
			SetIsExpanded(isOpenByUser, true);
		}

		/// <summary>
		/// Commits the currently displayed expansion as the user's choice.
		/// </summary>
		public void SetCurrentIsOpenAsUser()
		{
			SetIsExpanded(IsExpanded, true);
		}

		public void SetIsExpanded(bool value, bool byUser)
		{
			if(byUser)
			{
				isOpenByUser = value;
			}
			isOpenAuto = value;

			if(IsViewerExist)
			{
				mainView.SetIsExpanded(value);
			}

			RefreshIsBrokenIconView();
		}
		
		public void SetPosition(float y)
		{
			if(IsViewerExist)
			{
				// Rows stack downward, so y is negated; all three views share the same position.
				var pos = new Vector2(0, -y);
				mainView.SetPosition(pos);
				iconView.SetPosition(pos);
				toggleView.SetPosition(pos);
			}
		}

		public void RunActionRecursive(System.Action<SearchSetPresenter> action)
		{
			// Each child runs the action on itself inside its own recursive call.
			action?.Invoke(this);
			foreach (var child in children)
			{
				child.RunActionRecursive(action);
			}
		}

		public void Sort()
		{
			// Only this node's children are ordered, recursively; the list of root presenters is
			// not sorted here.
			children.Sort((presenter, setPresenter) => SearchSetController.SearchSetComparer(presenter, setPresenter));

			foreach (var child in children)
			{
				child.Sort();
			}
		}

		public void SetLevel(int lvl)
		{
			// Stops when the level is unchanged, which also ends the recursion, so descendants are
			// assumed to be consistent already. Example: moving a node under a level-1 parent sets
			// it to 2 and its children to 3.
			if(lvl != HierarchyLevel)
			{
				HierarchyLevel = lvl;
				if(IsViewerExist)
				{
					mainView.SetHierarchyLevel(lvl);
				}

				RecalcWidth(txtGenSettings);

				foreach (var child in children)
				{
					child.SetLevel(lvl + 1);
				}
			}
		}

		public void SetName(string name)
		{
			this.name = name;

			if(IsViewerExist)
			{
				mainView.SetCaption(name);
			}
		}

		public void AddChild(SearchSetPresenter data)
		{
			// Detaching from the previous parent first keeps the node in exactly one children
			// list.
			data.Parent?.children.Remove(data);

			children.Add(data);
			data.Parent = this;
			data.SetLevel(HierarchyLevel + 1);
		}
	}
}
