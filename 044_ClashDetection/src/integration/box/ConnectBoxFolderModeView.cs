/*
 * Screen view for choosing a Box folder to connect. It shows a filterable list of folders, a path
 * trail for the current folder, and a top bar with refresh, connect and cancel buttons. It does no
 * loading itself. Instead it raises events for cancel, refresh, opening the root or a folder, and
 * connecting the selected folder. Callers drive what it shows through ShowLoadingFolders,
 * ShowFolders, ShowEmpty, ShowError, SetTreeTraceFolder and SetConnectionProgressVisible, and each
 * Show method first clears the list and the selection. Keyboard input passes through a consumer
 * queue that holds an Escape trigger for cancel and the list itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using static amazon.lib.Box;
using application.logic;
using cde;
using cde.treetrace;
using cde.util;
using info;
using input2;
using input2.tools;
using loader;
using UnityEngine;
using UnityEngine.UI;
using aux;
using ui;
using ui.groups_list;
using ui5;
using ui6;
using com.evvirel.shared.Runtime;

namespace integration.box
{
	public class ConnectBoxFolderModeView : Screen5, IToggleConsumer, IConsumer, ITreeTraceElementOpener
	{
		[SerializeField] private Canvas canvas;

		[Header("Top Toolbar")]
		[SerializeField] private ZText topbarLabel;
		[SerializeField] private Button refreshBtn;
		[SerializeField] private Button connectFolderBtn;
		[SerializeField] private Button cancelBtn;
		[SerializeField] private GameObject connectingAnimHolder;
		[SerializeField] private RawImageAnimation connectingAnim;

		[Header("TreeTrace")]
		[SerializeField] private TreeTrace treeTrace;

		[Header("Search")]
		[SerializeField] private SimpleFilterViewImpl5 searchView;

		[Header("List")]
		[SerializeField] private CustomHeightListBuilder5 listBuilder;
		[SerializeField] private ConnectBoxFolderItem itemPrefab;
		[SerializeField] private DelimeterView5 delimeterPrefab;

		[Header("No items views")]
		[SerializeField] private ZText noItemsLabel;
		[SerializeField] private GameObject foldersLoadingAnimHolder;
		[SerializeField] private RawImageAnimation foldersLoadingAnim;

		/// <summary>
		/// Presenters for the folders currently shown. The list is refreshed from this collection,
		/// and search flags entries here rather than removing them.
		/// </summary>
		private List<ConnectBoxFolderItemPresenter> presenters = new List<ConnectBoxFolderItemPresenter>();

		/// <summary>
		/// Drives the path trail. Clicks on its elements come back through OpenIn to the Open
		/// overloads below.
		/// </summary>
		private ITreeTraceController ttController = new TreeTraceController(null);
		private GroupsListGeneric<ConnectBoxFolderItemPresenter> itemsList;
		private ConnectBoxFolderItemModel currentFolder;
		/// <summary>
		/// Folder the user selected in the list, or null. The connect button is passive while this
		/// is null.
		/// </summary>
		private ConnectBoxFolderItemModel selectedFolder;
		private ConsumersQueueAll queue;

		public event Action OnCancelRequested;
		public event Action OnRefreshRequested;
		public event Action OnOpenRootRequested;
		public event Action<ItemShort> OnOpenFolderRequested;
		public event Action<ItemShort> OnConnectFolderRequested;

		protected override void Awake()
		{
			base.Awake();
			forceHideOnStart = false;
		}
		protected override void Start()
		{
			base.Start();
			// InitList has to run before InitHotkeys, because the input queue registers itemsList,
			// which is still null until InitList builds it.
			InitList();
			InitHotkeys();
			searchView.OnFilterValueChanged += HandleSearchValueChanged;
			connectFolderBtn.onClick.AddListener(HandleConnectBtnClick);
			cancelBtn.onClick.AddListener(HandleCancelBtnClick);
			refreshBtn.onClick.AddListener(HandleRefreshBtnClick);
			ttController.InitView(treeTrace);
			ttController.OnElementClick += TtController_OnElementClick;
		}
		private void InitList()
		{
			// Pools for the row and separator prefabs are created before the list is built.
			ObjectPoolExtensions.CreatePool(itemPrefab, 1);
			ObjectPoolExtensions.CreatePool(delimeterPrefab, 1);

			itemsList = new GroupsListGeneric<ConnectBoxFolderItemPresenter>(listBuilder, CreateDelimiter, null, NameComparer.Instance, false);
			itemsList.ToggleMultiOpertaions(false);
			itemsList.OnItemsSelectedByEnter += HandleItemsSelectedByEnter;
			itemsList.FullRefresh(presenters, true);
			// The list accepts input only while the canvas is shown.
			itemsList.IsActive = canvas.enabled;
		}
		private IDelimeterInGroup CreateDelimiter()
		{
			return new DelimeterPresenter(delimeterPrefab);
		}
		/// <summary>
		/// Stores the folder whose path the trail shows; passing null clears the trail.
		/// </summary>
		public void SetTreeTraceFolder(ConnectBoxFolderItemModel currentFolder)
		{
			this.currentFolder = currentFolder;
			RefreshTreeTrace();
		}
		
		/// <summary>
		/// While connecting, the connect button is hidden and refresh is passive, so no second
		/// request can start in the middle of a connect.
		/// </summary>
		public void SetConnectionProgressVisible(bool value)
		{
			if (value)
			{
				connectingAnim.Play();
				topbarLabel.text = UserText.ConnectingProjectToBoxFolder;
			}
			else
			{
				connectingAnim.Stop();
				topbarLabel.text = UserText.SelectFolderToConnectToBox;
			}
			connectingAnimHolder.SetActive(value);
			connectFolderBtn.gameObject.SetActive(!value);
			UIHelperShared.SetPassive(refreshBtn, value);
		}
		/// <summary>
		/// Replaces the list with a loading message and animation, and makes the screen visible.
		/// </summary>
		public void ShowLoadingFolders()
		{
			Clear();
			foldersLoadingAnimHolder.SetActive(true);
			noItemsLabel.gameObject.SetActive(true);
			foldersLoadingAnim.Play();
			noItemsLabel.text = UserText.LoadingFoldersList;
			SetVisible(true);
		}
		public void ShowError(string message)
		{
			Clear();
			noItemsLabel.gameObject.SetActive(true);
			noItemsLabel.text = message;
			SetVisible(true);
		}
		public void ShowEmpty()
		{
			Clear();
			noItemsLabel.gameObject.SetActive(true);
			noItemsLabel.text = UserText.NoItems;
			SetVisible(true);
		}
		/// <summary>
		/// Each model gets a presenter. When a presenter becomes selected, its folder becomes the
		/// selection, which enables the connect button and updates the trail. If this runs before
		/// Start, itemsList is still null and the presenters wait in the collection for the refresh
		/// in InitList.
		/// </summary>
		public void ShowFolders(List<ConnectBoxFolderItemModel> homeFolders)
		{
			Clear();

			foreach (ConnectBoxFolderItemModel model in homeFolders)
			{
				ConnectBoxFolderItemPresenter presenter = new ConnectBoxFolderItemPresenter(model, itemPrefab);
				// The lambdas capture each iteration's own presenter, so every handler acts on its
				// own row.
				presenter.OnClick += () => HandleItemClick(presenter);
				presenter.OnDoubleClick += () => HandleItemDoubleClick(presenter);
				presenter.OnIsSelectedChanged += () =>
				{
					if (presenter.IsSelected)
						SetSelectedFolder(presenter.data);
				};
				presenters.Add(presenter);
			}
			
			itemsList?.FullRefresh(presenters,true);
			SetVisible(true);
		}
		/// <summary>
		/// Empties the list and hides the canvas; the trail and the event subscriptions are left as
		/// they are.
		/// </summary>
		public void Hide()
		{
			Clear();
			SetVisible(false);
		}
		private int ComparePresenters(ConnectBoxFolderItemPresenter x, ConnectBoxFolderItemPresenter   y)
		{
			return NameComparer.Instance.Compare(y.data.Title, x.data.Title);
		}
		protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
		{
			
		}
		/// <summary>
		/// Resets to an empty state: no selection, no rows, loading animation stopped, message
		/// hidden, and a passive but visible connect button. selectedFolder is set directly here,
		/// so the trail is not redrawn.
		/// </summary>
		private void Clear()
		{
			selectedFolder = null;

			presenters.Clear();
			itemsList?.FullRefresh(presenters, true);

			foldersLoadingAnim.Stop();
			foldersLoadingAnimHolder.SetActive(false);
			noItemsLabel.gameObject.SetActive(false);
			UIHelperShared.SetPassive(connectFolderBtn, true);
			connectFolderBtn.gameObject.SetActive(true);
		}
		/// <summary>
		/// With a current folder, the trail shows its path plus, when a folder is selected, an
		/// extra element for it under the current folder's id. Without a current folder, the trail
		/// is cleared.
		/// </summary>
		private void RefreshTreeTrace()
		{
			if (currentFolder != null)
			{
				ttController.ShowPathForConnectBoxDialog(currentFolder.Folder);
				ttController.ShowSelectedItem(selectedFolder == null ? null : new BoxFolderElement(selectedFolder.Item, currentFolder.Item.id,false));
				return;
			}
			
			ttController.Clear();
		}
		/// <summary>
		/// The list's input follows the canvas, so hidden rows do not react to keys.
		/// </summary>
		private void SetVisible(bool value)
		{
			canvas.enabled = value;
			if (itemsList != null)
				itemsList.IsActive = value;
		}
		/// <summary>
		/// Selection goes through the list, and the selection-changed callback then sets
		/// selectedFolder.
		/// </summary>
		private void HandleItemClick(ConnectBoxFolderItemPresenter presenter)
		{
			itemsList.SelectSpecificPresenterPassive(presenter, true);
		}
		/// <summary>
		/// The row is selected before the open request is raised, and the request reads
		/// selectedFolder.
		/// </summary>
		private void HandleItemDoubleClick(ConnectBoxFolderItemPresenter presenter)
		{
			itemsList.SelectSpecificPresenterPassive(presenter, true);
			OnOpenFolderRequested?.Invoke(selectedFolder.Item);
		}
		/// <summary>
		/// Connects whichever folder is selected; the button stays passive while none is.
		/// </summary>
		private void HandleConnectBtnClick()
		{
			OnConnectFolderRequested?.Invoke(selectedFolder.Item);
		}
		private void HandleCancelBtnClick()
		{
			OnCancelRequested?.Invoke();
		}
		private void HandleRefreshBtnClick()
		{
			OnRefreshRequested?.Invoke();
		}
		#region ITreeTraceElementOpener implementation
		/// <summary>
		/// A trail click on the root asks for the root listing, and a click on a Box folder asks to
		/// open that folder. Elements from other integrations do nothing here.
		/// </summary>
		public void Open(BoxRootElement element)
		{
			OnOpenRootRequested?.Invoke();
		}
		public void Open(BoxFolderElement element)
		{
			OnOpenFolderRequested?.Invoke(element.FolderItem);
		}
		public void Open(AsiteRootElement asiteRootElement)
		{
		}
		public void Open(AsiteFolderElement asiteFolderElement)
		{
		}
		public void Open(HomeElement homeElement)
		{
		}
		public void Open(ProcoreFolderElement element)
		{
		}
		public void Open(ProcoreRootElement element)
		{
		}
		public void Open(ForgeRootElement forgeRootElement)
		{
		}
		public void Open(ForgeFolderElement forgeFolderElement)
		{
		}
		public void Open(SharepointRootElement forgeRootElement)
		{
		}
		public void Open(SharepointFolderElement forgeFolderElement)
		{
		}
		public void Open(SharepointLibraryElement forgeFolderElement)
		{
		}
		#endregion
		/// <summary>
		/// Double dispatch: the clicked element calls back the Open overload that matches its own
		/// type.
		/// </summary>
		private void TtController_OnElementClick(ITreeTraceElement element)
		{
			element.OpenIn(this);
		}

		/// <summary>
		/// Enter opens the folder of the first selected row; a null or empty selection does
		/// nothing.
		/// </summary>
		private void HandleItemsSelectedByEnter(List<ToggleDataStruct<ConnectBoxFolderItemPresenter>> items)
		{
			if (items != null && items.Count > 0)
			{
				ConnectBoxFolderItemPresenter presenter = items[0].data;
				OnOpenFolderRequested?.Invoke(presenter.data.Item);
			}
		}
		
		/// <summary>
		/// The search text is read as a wildcard pattern and matched against titles, ignoring case.
		/// Presenters are flagged as filtered instead of removed. If the selected folder becomes
		/// hidden, the selection is dropped so that connect cannot act on a folder the user cannot
		/// see. The list builder is marked dirty only when at least one flag changed, so new text
		/// that hides the same rows as before causes no redraw.
		/// </summary>
		private void HandleSearchValueChanged()
		{
			bool isFilterChanged = false;
			var pattern = TypeHelperShared.WildcardToRegex(searchView.Value, RegexOptions.IgnoreCase);
			
			foreach (var presenter in presenters)
			{
				var wasFiltered = presenter.isFiltered;
				presenter.isFiltered = !pattern.IsMatch(presenter.data.Title);
				if (presenter.data == selectedFolder && presenter.isFiltered)
				{
					itemsList.ClearAllPassiveSelected();
					SetSelectedFolder(null);
				}

				isFilterChanged |= wasFiltered != presenter.isFiltered;
			}
			
			if(isFilterChanged)
				listBuilder.SetDirty();
		}
		/// <summary>
		/// The single place where the selection changes: it keeps the connect button passive for
		/// null and redraws the trail with the new selection.
		/// </summary>
		private void SetSelectedFolder(ConnectBoxFolderItemModel folder)
		{
			selectedFolder = folder;
			UIHelperShared.SetPassive(connectFolderBtn, folder == null);
			RefreshTreeTrace();
		}
		
		/// <summary>
		/// Input is taken only while the canvas is shown.
		/// </summary>
		bool IToggleConsumer.IsActive 
		{ 
			get
			{ 
				return canvas.enabled;
			}
		}
		/// <summary>
		/// Escape is bound to the cancel button. The queue passes input to that trigger and to the
		/// list, and the whole view is registered with Input2 as main logic.
		/// </summary>
		private void InitHotkeys()
		{
			var triggerDataEscape = cancelBtn.Generate(new HotKeyConfig(KeyCode.Escape));
			TriggersContainer trasher = new TriggersContainer("Connect Box Folder - Escape Handler", new List<TriggerData>() { triggerDataEscape });

			queue = new ConsumersQueueAll("Connect Box Folder", true);
			queue.Register(trasher);
			queue.Register(itemsList);
			LSingleton<Input2>.Instance.RegisterMainLogic(this);
		}
		/// <summary>
		/// queue stays null until Start runs InitHotkeys, so any input that arrives before then is
		/// dropped.
		/// </summary>
		void IConsumer.Consume(IReusableData inputData)
		{
			queue?.Consume(inputData);
		}
		void IConsumer.Fill(Input2Log log)
		{
			queue.Fill(log);
		}
	}
}
