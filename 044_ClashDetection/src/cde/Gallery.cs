/*
 * Runs the CDE gallery screen. It shows gallery views through GalleryModesController, records
 * opened views in NavigationHistory, and ties its visibility to FeaturesController's state. Open
 * sets the state to CDE_GALLERY, and ProcessStateChanging opens or closes the gallery on other
 * changes, ignoring message boxes, modal boxes and progress states. While open, it connects to the
 * toolbars and to history and mode events. A project change aborts the current multi-operation,
 * closes the gallery and clears history.
 */
using application.logic;
using aux;
using cde.homefolder;
using cde.maingallery;
using cde.multioperations;
using cde.navhistory;
using input2;
using input2.tools;
using System.Collections.Generic;
using System.Linq;
using ui;

namespace cde
{
	public class Gallery : IMultiOperationsAPI, IToggleConsumer
	{
		public static Gallery Instance => LSingleton<Gallery>.Instance;

		public bool IsWhitelistState => modesController.IsWhitelistState;
		public IEventedProperty<bool> isVisibleProp => isVisible;
		private CdeGalleryUI ui => Singleton<CdeGalleryUI>.Instance;

		private SuperTopToolbar.Connection topToolbarConnection;

		private BottomToolbar.Connection bottomToolbarConnection = new BottomToolbar.Connection();

		private GalleryModesController modesController;
		private NavigationHistory navHistory;

		private ScreensEnum thisScreenEnum = ScreensEnum.CDE_GALLERY;

		private EventedProperty<bool> isVisible = new EventedProperty<bool>();
		private ConsumersQueueAll queue;

		/// <summary>
		/// Handlers for state and project changes are attached once here. Toolbar, history and mode
		/// handlers are attached in Subscribe on each open.
		/// </summary>
		public Gallery()
		{
			topToolbarConnection = new SuperTopToolbar.Connection(GetDescriptionForTopToolbar);
			isVisible.OnChanged += IsThisVisible_OnChanged;
			Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
			LoadedProject.OnProjectWasChanged += HandleProjectWasChanged;

			navHistory = new NavigationHistory();

			modesController = new GalleryModesController(navHistory);

			LSingleton<Input2>.Instance.RegisterMainLogic(this);
		}

		/// <summary>
		/// Reopens the current history element if one exists, otherwise picks a default view.
		/// </summary>
		public void ShowHistoryOrDefault()
		{
			if (TryShowCurrentHistoryElement())
				return;

			ShowDefaultView();
		}

		/// <summary>
		/// Adds a history element before showing the view, so back navigation can return to it.
		/// </summary>
		public void ShowHomeFolder(HomeOpenData openData)
		{
			var historyEl = new HomeFolderNavHistoryElement();
			navHistory.AddElement(historyEl);

			modesController.ShowHomeFolder(openData);

			EnsureOpened();
		}

		public void ShowMainGallery(BaseOpenData openData)
		{
			navHistory.AddElement(new MainGalleryNavHistoryElement(openData));
			modesController.ShowMainGallery(openData);
			EnsureOpened();
		}

		public void StartAttachOperation(System.Action<List<issue.VimCdeLinkData>> onAttach, System.Action onAbort)
		{
			modesController.StartAttachOperation(onAttach, onAbort);
		}

		public void StartMAOOperation()
		{
			modesController.StartMAOOperation();
		}

		public void StartExportOperation()
		{
			modesController.StartExportOperation();
		}

		public void StartToSheet2DOperation(vim.StatActionType stat, ralveto.Project.Sheet targetSheet = null,
			List<string> targetPath = null)
		{
			modesController.StartToSheet2DOperation(stat, targetSheet, targetPath);
		}

		private bool TryShowCurrentHistoryElement()
		{
			var currentElement = navHistory.CurrentElement;
			if (currentElement == null)
				return false;

			currentElement.OpenIn(modesController);
			EnsureOpened();
			return true;
		}

		/// <summary>
		/// Collects shortcut open data from every CDE into one list and shows the home folder as
		/// soon as more than one entry exists. Example: one CDE adding one entry opens that main
		/// gallery directly. No entries also fall back to the home folder.
		/// </summary>
		private void ShowDefaultView()
		{
			var openDatas = new List<BaseOpenData>();
			foreach (var cde in CdeHelper.CDEs)
			{
				cde.nn.GetGalleryShortcutOpenDatas(openDatas);
				if (openDatas.Count > 1)
				{
					ShowHomeFolder(new HomeOpenData(null)); //show all galleries
					return;
				}
			}

			if (openDatas.Count == 1)
				ShowMainGallery(openDatas[0]); //show the only gallery
			else
				ShowHomeFolder(new HomeOpenData(null)); //show all galleries
		}

		private void EnsureOpened()
		{
			if (!isVisible.Value)
				Open();
		}

		/// <summary>
		/// Opens a requested history element without adding a new one, unlike ShowMainGallery and
		/// ShowHomeFolder.
		/// </summary>
		private void NavHistory_OnOpenElementRequested(INavHistoryElement element)
		{
			element.OpenIn(modesController);
		}

		private void ModesController_OnCurrentMultiOperationChanged()
		{
			topToolbarConnection.CallChanged();
		}

		/// <summary>
		/// Abort runs before closing, and history is cleared even when the gallery was already
		/// hidden.
		/// </summary>
		private void HandleProjectWasChanged(ralveto.Project oldProj, ralveto.Project newProj)
		{
			modesController.TryAbortCurrentMultiOperation();

			if (isVisible.Value)
				Close();

			navHistory.Clear();
		}

		/// <summary>
		/// SetThisScreenState sets isVisible before the state. The resulting CurrentStateChanged
		/// reaches ProcessStateChanging with the gallery already visible, so it does not open
		/// twice.
		/// </summary>
		private void Open()
		{
			Subscribe();
			SetThisScreenState();

			modesController.SetVisible(ui);

			if (!isHotkeysInitialized)
				InitHotkeys();
		}

		/// <summary>
		/// Leaves FeaturesController's state untouched; only visibility, subscriptions and modes
		/// change.
		/// </summary>
		private void Close()
		{
			isVisible.Value = false;
			Unsubscribe();

			modesController.SetHidden();
		}

		private void SetThisScreenState()
		{
			isVisible.Value = true;
			FeaturesController.Instance.CurrentState = thisScreenEnum;
		}

		/// <summary>
		/// Overlays leave the gallery as it is, so it stays open beneath a message box, modal box
		/// or progress state.
		/// </summary>
		private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
		{
			if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX || to.IsProgressState())
			{
				return;
			}

			var shouldBeVisible = to == thisScreenEnum;

			if (shouldBeVisible != isVisible.Value)
			{
				if (shouldBeVisible)
					Open();
				else
					Close();
			}
		}

		private void IsThisVisible_OnChanged(bool visible) => ui.Visible = visible;

		private string GetDescriptionForTopToolbar() => modesController.GetCurrentOperationDescriptionText();

		private void Subscribe()
		{
			// Detaching first keeps repeated opens from attaching handlers twice.
			Unsubscribe();
			Singleton<SuperTopToolbar>.Instance.ConnectHandler(topToolbarConnection);
			BottomToolbar_ui7.Instance.ConnectHandler(bottomToolbarConnection);
			navHistory.OnOpenElementRequested += NavHistory_OnOpenElementRequested;
			modesController.OnCurrentMultiOperationChanged += ModesController_OnCurrentMultiOperationChanged;
		}

		private void Unsubscribe()
		{
			Singleton<SuperTopToolbar>.Instance.DisconnectHandler(topToolbarConnection);
			BottomToolbar_ui7.Instance.DisconnectHandler(bottomToolbarConnection);
			navHistory.OnOpenElementRequested -= NavHistory_OnOpenElementRequested;
			modesController.OnCurrentMultiOperationChanged -= ModesController_OnCurrentMultiOperationChanged;
		}

		#region Input2
		bool IToggleConsumer.IsActive => isVisible.Value;

		/// <summary>
		/// Hotkeys count as initialized once the queue exists, which happens on the first Open.
		/// </summary>
		bool isHotkeysInitialized => queue != null;

		private void InitHotkeys()
		{
			queue = new ConsumersQueueAll("CDE Gallery", true);
			queue.Register(ui);
			queue.Register(navHistory);
		}

		/// <summary>
		/// Input is ignored until the first open creates the queue.
		/// </summary>
		void IConsumer.Consume(IReusableData inputData) => queue?.Consume(inputData);

		void IConsumer.Fill(Input2Log log) => queue?.Fill(log);
		#endregion
	}
}
