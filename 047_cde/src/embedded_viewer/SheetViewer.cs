/*
 * Shows one sheet item in a presenter and wires the toolbar, page navigation, revisions panel and
 * gestures to it, with the nested item classes deciding where the content comes from. The viewer
 * owns the page-index and page-count properties. PagesModule, presenter position callbacks, load
 * results and revision handlers all write into them. Every load reads the index back and passes it
 * to the item's LoadIn, along with a success handler that corrects both values. Each item class
 * also decides how selecting a revision changes the count and index it receives by ref. Close
 * hides the mode container, aborts loading and turns gestures off.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using aux;
using ralveto;

namespace embedded_viewer
{
	using static Project;

	using static SheetsHelper;

	public class SheetViewer : BaseViewer<ISheetViewerItem>, ISheetPositionReciever
	{
		/// <summary>
		/// Groups the presenter, revisions table, UI mode objects and gesture system that the
		/// viewer reads through its private forwarding properties.
		/// </summary>
		public struct InitData
		{
			public AnySheetPresenter presenter;
			public bool useMulipagedViewer;
			public RevisionStory.IRevisionStoryTable revisions;
			public ModeData modeData;
			public GestureSystem2 gestureSystem;

			public UnityEngine.UI.Scrollbar scrollbar => modeData.scrollbar;

			public InitData(AnySheetPresenter presenter, bool useMulipagedViewer, RevisionStory.IRevisionStoryTable revisions, ModeData modeData, GestureSystem2 gestureSystem)
			{
				this.presenter = presenter;
				this.useMulipagedViewer = useMulipagedViewer;
				this.revisions = revisions;
				this.modeData = modeData;
				this.gestureSystem = gestureSystem;
			}
		}

		/// <summary>
		/// Serializable so the container, gesture target and scrollbar can be assigned in the Unity
		/// inspector.
		/// </summary>
		[System.Serializable]
		public struct ModeData
		{
			[SerializeField] public ui5.ToggleActive5 container;
			[SerializeField] public GestureTargetHandler5 gestureTarget;
			[SerializeField] public Scrollbar scrollbar;
		}

		private AnySheetPresenter presenter => initData.presenter;
		private ModeData modeData => initData.modeData;
		private GestureSystem2 gestureSystem => initData.gestureSystem;

		private ISheetView currentSheetView => presenter.sheetView;
		private readonly InitData initData;
		private readonly System.Func<RectOffset> marginsGetter;
		private readonly SheetViewType viewType;
		/// <summary>
		/// Shared page state: written by navigation, load results, presenter position updates and
		/// revision selection, and read by every Load call.
		/// </summary>
		private readonly EventedProperty<int> currentPageIndexProp;
		/// <summary>
		/// Stays null until a load reports vector data, and revision selection can reset it to
		/// null.
		/// </summary>
		private readonly EventedProperty<int?> currentPagesCountProp;
		private readonly IPagesModule pagesModule;
		/// <summary>
		/// Used in this file only as one of the two conditions for the turn-into-2D button.
		/// </summary>
		readonly private EventedProperty<bool> IsOnePagedDocumentProp;
		private readonly bool useMulipagedViewer;
		private readonly Vector2 _viewportUiSize;

		public SheetViewer(InitData initData, ISheetViewerItem item, System.Func<RectOffset> marginsGetter, Vector2 viewportUiSize, bool tryOpenRevisionsPanel, SheetViewType viewType) : base(item, initData.revisions, tryOpenRevisionsPanel)
		{
			this.initData = initData;
			this.viewType = viewType;
			this.useMulipagedViewer = initData.useMulipagedViewer;
			this.marginsGetter = marginsGetter;
			this._viewportUiSize = viewportUiSize;

			// Seeded with the item's own initial page, so loads run before any navigation open
			// that page.
			currentPageIndexProp = new EventedProperty<int>(item.GetInitPageIndex());
			currentPagesCountProp = new EventedProperty<int?>();
			IsOnePagedDocumentProp = new();
			pagesModule = new PagesModule(item.GetIsPagesEnabledProp(), currentPageIndexProp, currentPagesCountProp, initData.scrollbar);

			// Keeps the one-page flag in step with the count: a count of 1 gives true, while null
			// or any other count gives false.
			currentPagesCountProp.SetHandlerAndCall(count =>
			{
				IsOnePagedDocumentProp.Value = count.HasValue && count.Value == 1;
			});
			pagesModule.OnUserWantsToOpenPageIndex += PagesModule_OnUserWantsToOpenPageIndex;

			// Of the item classes nested here, only CdeSheetViewerItem can return true. Attachment
			// and 2D revision items never get the turn-into-2D button.
			if (item.IsNotConnectedToSheetAndHasCdeLink(out CdeFileLink? cdeLink, out var loadedPathProp))
			{
				if (cdeLink.HasValue && loadedPathProp != null) //always true but something is wrong in the type system
				{
					// Negates the loaded-path observer and combines it with the one-page flag;
					// AllTrueProps is true only when both are true.
					PropertyNot loadedPathIsNot = new(new EventedPropObserver<string>(null, loadedPathProp, null));
					AllTrueProps pathIsNotLoadedAndNotPyreSlicing =
						new(loadedPathIsNot, IsOnePagedDocumentProp);
					// The lambda reads loadedPathProp.Value when it is invoked, so the request
					// gets the path current at click time, not at construction.
					toolbarConnection.turnInto2d = new IconButtonConnection(TypeHelperShared.TRUE_PROP, pathIsNotLoadedAndNotPyreSlicing,
						() => HandleTurnTo2D(cdeLink.Value, loadedPathProp.Value));
				}
			}

			toolbarConnection.showAs2d = item.ShowAs2DConnection();

			// CreateNN turns a null result into an empty nullable, so only items that can select
			// their last version get a refresh button; attachment items return null and get none.
			var toLastVersion = item.CanSelectLastVersion().CreateNN();
			if (toLastVersion.HasValue)
			{
				toolbarConnection.refresh = new IconButtonConnection(() => HandleRefresh(toLastVersion.Value));
			}

			// Page controls come straight from PagesModule, while zoom and fit forward to whatever
			// sheet view the presenter holds at the time.
			toolbarConnection.sheetToolbarConnection = new SheetToolbarConnection()
			{
				prevPage = pagesModule.prevPage,
				nextPage = pagesModule.nextPage,
				totalPages = pagesModule.totalPages,
				currentPage = pagesModule.currentPage,
				UserEnteredPageHandler = pagesModule.UserEnteredPageNumberHandler,

				zoomIn = new IconButtonConnection(HandleZoomIn),
				zoomOut = new IconButtonConnection(HandleZoomOut),
				fitToScreen = new IconButtonConnection(HandleFit)
			};

			// Shows the mode container; Close hides it again.
			Toggle(true);
			Subscribe();
		}

		/// <summary>
		/// The last version is selected only when the item reports exactly true for latest. False,
		/// or null while still being determined, skips straight to reopening. Load then maps
		/// Refresh to tryLoadFirstPage true and the no-statistics view type.
		/// </summary>
		private void HandleRefresh(NN<ICanSelectMyLastVersionSheet> toLastVersion)
		{
			if (item.IsLatestVersionProp().Value == true)
			{
				int? pagesCount = currentPagesCountProp.Value;
				int pageIndex = currentPageIndexProp.Value;
				// The item may rewrite the count and index through ref, and writing them back
				// updates the toolbar properties.
				toLastVersion.nn.SelectLastVersion(ref pagesCount, ref pageIndex);
				currentPagesCountProp.Value = pagesCount;
				currentPageIndexProp.Value = pageIndex;
			}
			OpenItem(true, Operation.Refresh);
		}

		/// <summary>
		/// Unsubscribe mirrors this. HasContent drives gesture activation, the position receiver
		/// keeps the page index in sync, and make-current events reload the chosen revision.
		/// </summary>
		protected override void Subscribe()
		{
			base.Subscribe();
			presenter.HasContent.SetHandlerAndCall(HandleLoadedChanged);
			presenter.AddPositionReciever(this);
			revisions.OnRevisionMakeCurrent += Revisions_OnRevisionMakeCurrent;
		}

		protected override void Unsubscribe()
		{
			base.Unsubscribe();
			presenter.HasContent.OnChanged -= HandleLoadedChanged;
			presenter.PopPositionReciever(this);
			revisions.OnRevisionMakeCurrent -= Revisions_OnRevisionMakeCurrent;
		}

		/// <summary>
		/// This is the only load that passes tryUseLoadedFilePath true, so an attachment item can
		/// reuse the file it already loaded instead of reading the attachment again.
		/// </summary>
		private void PagesModule_OnUserWantsToOpenPageIndex(int pageIndex)
		{
			currentPageIndexProp.Value = pageIndex;
			Load(pageIndex, false, true, SheetViewType.None_DontSendStatistic, MarkupsFilterMode.NONE, false, _viewportUiSize);
		}

		/// <summary>
		/// Maps the base operation to a view type and a first-page flag; unlisted operations keep
		/// the viewer's view type and false. Example: a revision double-click loads at the current
		/// page index with SheetViewType.Version and tryLoadFirstPage true.
		/// </summary>
		protected override void Load(Operation op)
		{
			SheetViewType viewType = this.viewType;
			bool tryLoadFirstPage = false;

			switch (op)
			{
				case Operation.Activate:
					tryLoadFirstPage = false;
					break;
				case Operation.Refresh:
					viewType = SheetViewType.None_DontSendStatistic;
					tryLoadFirstPage = true;
					break;
				case Operation.RevisionDoubleClick:
					viewType = SheetViewType.Version;
					tryLoadFirstPage = true;
					break;
				case Operation.RevisionMakeCurrent:
					viewType = SheetViewType.Version;
					tryLoadFirstPage = true;
					break;
			}

			Load(currentPageIndexProp.Value, tryLoadFirstPage, false, viewType, MarkupsFilterMode.NONE, false, _viewportUiSize);
		}

		/// <summary>
		/// Each load gets a fresh success handler that carries the margins getter and reports to
		/// HandleSheetLoaded, which corrects the index and count from the actual result.
		/// </summary>
		private void Load(int index, bool tryLoadFirstPage, bool tryUseLoadedFilePath, SheetViewType viewType, MarkupsFilterMode pyre2dMode, bool isHalftone, Vector2 viewportUiSize)
		{
			currentPageIndexProp.Value = index;
			loader.ISheetSuccessHandler handler = new loader.SheetSuccessHandler(null, marginsGetter);
			handler.AddSuccessHandler(HandleSheetLoaded);
			item.LoadIn(new(presenter, useMulipagedViewer, currentPageIndexProp.Value, tryLoadFirstPage, tryUseLoadedFilePath, tryLoadCdeVersionLabelOnFileLoad: false, handler, viewType, pyre2dMode, isHalftone), viewportUiSize);
		}

		/// <summary>
		/// The count comes from the presenter's current vector data. When there is none, the count
		/// becomes null and the one-page flag becomes false.
		/// </summary>
		private void HandleSheetLoaded(loader.SheetFileLoadResult data)
		{
			VectorSheetData? vectorSheetData = presenter.GetCurrentVectorData();
			this.currentPageIndexProp.Value = data.page;
			this.currentPagesCountProp.Value = vectorSheetData?.pagesCount;
		}

		/// <summary>
		/// Only a known page updates the index; a null page leaves it as it was.
		/// </summary>
		void ISheetPositionReciever.OnSheetPositionUpdated()
		{
			var page = presenter.GetCurrentVectorPage();
			if (page.HasValue)
			{
				currentPageIndexProp.Value = page.Value;
			}
		}

		/// <summary>
		/// Reopens with false as the first OpenItem argument, whereas make-current and refresh pass
		/// true.
		/// </summary>
		protected override void Revisions_OnRevisionDoubleClicked(NN<RevisionStory.IRevision> clickedRevision)
		{
			var revisionItem = clickedRevision.nn.GetRevisionItem();
			int? pagesCount = currentPagesCountProp.Value;
			int pageIndex = currentPageIndexProp.Value;
			item.SelectRevision(revisionItem, ref pagesCount, ref pageIndex);
			currentPagesCountProp.Value = pagesCount;
			currentPageIndexProp.Value = pageIndex;
			OpenItem(false, Operation.RevisionDoubleClick);
		}
		/// <summary>
		/// Handles the revisions table's make-current event; the item may rewrite the count and
		/// index before the reload.
		/// </summary>
		private void Revisions_OnRevisionMakeCurrent(NN<RevisionStory.IEvvirelSheetRevizion> revision)
		{
			int? pagesCount = currentPagesCountProp.Value;
			int pageIndex = currentPageIndexProp.Value;
			item.ResetToAndSelect(revision, ref pagesCount, ref pageIndex);
			currentPagesCountProp.Value = pagesCount;
			currentPageIndexProp.Value = pageIndex;
			OpenItem(true, Operation.RevisionMakeCurrent);
		}

		/// <summary>
		/// The model name is null when the item returns no name property.
		/// </summary>
		private void HandleTurnTo2D(CdeFileLink cdeLink, string filePath)
		{
			string modelName = item.GetNameProp()?.Value;
			aux.SingletonShared<IPlatformSpecific>.Instance.HandleTurnSheetTo2D(cdeLink, filePath, modelName);
		}

		/// <summary>
		/// The null-conditional call makes zoom, zoom out and fit do nothing while the presenter
		/// has no sheet view.
		/// </summary>
		private void HandleZoomIn()
		{
			currentSheetView?.ZoomIn();
		}

		private void HandleZoomOut()
		{
			currentSheetView?.ZoomOut();
		}

		private void HandleFit()
		{
			currentSheetView?.Fit();
		}

		private void Toggle(bool modeActive)
		{
			modeData.container.SetState(modeActive);
		}

		/// <summary>
		/// After aborting any load, the loaded state is forced to false, so the gesture system is
		/// switched off even without a HasContent change.
		/// </summary>
		public override void Close()
		{
			base.Close();
			pagesModule.Close();
			Toggle(false);
			presenter.AbortLoadingAndClear(false);
			HandleLoadedChanged(false);
		}

		/// <summary>
		/// Gestures go to the sheet view and the mode's gesture target only while content is loaded
		/// and a sheet view exists; otherwise the gesture system is disabled.
		/// </summary>
		private void HandleLoadedChanged(bool loaded)
		{
			if (loaded && presenter.sheetView != null)
			{
				gestureSystem.Refresh(new List<IGestureHandler2>() { presenter.sheetView, modeData.gestureTarget });
				gestureSystem.SetActive(true);
			}
			else
			{
				gestureSystem.SetActive(false);
			}
		}

		/// <summary>
		/// Attachment item: no CDE source, no revisions and no refresh, and it exports by copying
		/// the file it last loaded.
		/// </summary>
		public class AttachmentSheetViewerItem : AttachmentViewerItemBase, ISheetViewerItem
		{
			private readonly SheetModeInput<MarkerAttach> input;
			/// <summary>
			/// Empty until the first successful load from the attachment records the file path;
			/// export and cached page loads depend on it.
			/// </summary>
			private readonly EventedProperty<string> loadedFilePathProp = new();
			private readonly IconButtonConnection exportConnection;

			public AttachmentSheetViewerItem(SheetModeInput<MarkerAttach> input) : base(attach: input.data)
			{
				this.input = input;

				IExportModule exportModule = new ExportIsCopyModule(TypeHelperShared.TRUE_PROP, loadedFilePathProp, nameProp);
				exportConnection = exportModule.conection;
			}

			int ISheetViewerItem.GetInitPageIndex()
			{
				return input.page.index;
			}
			/// <summary>
			/// Applies the rotation of the attachment's initial page to whichever page is
			/// requested. The cached path is used only when a path is known and the caller asks for
			/// it. Otherwise the attachment is loaded, and RefreshFilePath records the path on
			/// success.
			/// </summary>
			void ISheetViewerItem.LoadIn(SheetLoadInPresenterData1 data, Vector2 viewportUiSize)
			{
				Page page = new Page(data.pageIndex, input.page.rotation);
				System.Nullable<NN<string>> loadedFilePath = loadedFilePathProp.Value.CreateNN();
				ICde? cde = null; //attachments don't have a main cde. They only have exported copies
				loader.SheetLoadInputG<MarkerAttach> attachInput = new(this.attach, useMulipagedViewer: data.useMulipagedViewer, page, tryLoadFirstPage: data.tryLoadFirstPage, data.handler, data.viewType, data.pyre2dMode, data.isHalftone);

				if (loadedFilePath.HasValue && data.tryUseLoadedFilePath)
				{
					loader.SheetLoadInputG<NN<string>> input2 = new
						(
							loadedFilePath.Value, 
							useMulipagedViewer: data.useMulipagedViewer,
							page, 
							tryLoadFirstPage: data.tryLoadFirstPage, 
							data.handler, 
							data.viewType, 
							data.pyre2dMode,
							data.isHalftone
						);
					data.presenter.LoadVectorFromCachedFilePath(input2, cde, viewportUiSize);
				}
				else
				{
					data.handler.AddSuccessHandler(RefreshFilePath);
					data.presenter.LoadVector(attachInput, cde, viewportUiSize);
				}
			}
			void RefreshFilePath(loader.SheetFileLoadResult obj)
			{
				loadedFilePathProp.Value = obj.file.path.nn;
			}

			IGetEventedProperty<bool> ISheetViewerItem.GetIsPagesEnabledProp()
			{
				return TypeHelperShared.TRUE_PROP;
			}

			/// <summary>
			/// Attachments have no revisions, so the count and index are left unchanged.
			/// </summary>
			void ISheetViewerItem.SelectRevision(NN<IRevisionItem> revisionItem, ref int? currentPagesCount, ref int currentPageIndex)
			{
			}

			/// <summary>
			/// Returning false keeps the turn-into-2D button off for attachments.
			/// </summary>
			bool ISheetViewerItem.IsNotConnectedToSheetAndHasCdeLink(out CdeFileLink? cdeLink, out IGetEventedProperty<string> loadedPathProp)
			{
				cdeLink = null;
				loadedPathProp = null;
				return false;
			}

			public override IIconButtonConnection GetExportConnection()
			{
				return exportConnection;
			}

			void ISheetViewerItem.ResetToAndSelect(NN<RevisionStory.IEvvirelSheetRevizion> evvirelRevision, ref int? pagesCount, ref int pageIndex)
			{
			}

			ICanSelectMyLastVersionSheet ISheetViewerItem.CanSelectLastVersion()
			{
				return null;
			}
			IconButtonConnection ISheetViewerItem.ShowAs2DConnection()
			{
				return null;
			}
		}

		/// <summary>
		/// CDE file item; revision and last-version selection rely on CdeViewerItemBase.
		/// </summary>
		public class CdeSheetViewerItem : CdeViewerItemBase, ISheetViewerItem
		{
			private readonly Page initPage;

			public CdeSheetViewerItem(ICdeFile cdeFile, Page initPage) : base(cdeFile)
			{
				this.initPage = initPage;
			}

			/// <summary>
			/// Applies the initial page's rotation to every requested page before handing off to
			/// the base loader.
			/// </summary>
			void ISheetViewerItem.LoadIn(SheetLoadInPresenterData1 data, Vector2 viewportUiSize)
			{
				SheetLoadInPresenterData2 data1 = data.Convert(initPage.rotation);
				LoadVectorSheetIn(data1, viewportUiSize);
			}

			IGetEventedProperty<bool> ISheetViewerItem.GetIsPagesEnabledProp()
			{
				return TypeHelperShared.TRUE_PROP;
			}

			/// <summary>
			/// A successful switch clears the page count, so the one-page flag stays false until
			/// the next load reports a count. The page index is kept.
			/// </summary>
			void ISheetViewerItem.SelectRevision(NN<IRevisionItem> revisionItem, ref int? pagesCount, ref int pageIndex)
			{
				if (SelectRevisionInternal(revisionItem.nn))
				{
					pagesCount = null;
				}
			}
			int ISheetViewerItem.GetInitPageIndex()
			{
				return initPage.index;
			}

			/// <summary>
			/// Offers the turn-into-2D button when the file's CDE link is not connected to a sheet,
			/// and exposes FilePath as the path that button checks.
			/// </summary>
			bool ISheetViewerItem.IsNotConnectedToSheetAndHasCdeLink(out CdeFileLink? cdeLink, out IGetEventedProperty<string> loadedPathProp)
			{
				CdeFileLink cdeFileLink = GetCdeLink();
				cdeLink = cdeFileLink;
				loadedPathProp = FilePath;
				return IsConnectedToSheet(cdeFileLink) == false;//Don't push it down, FilePath prop is filled bydefault with initial name even if there is no project doc at this moment
			}

			void ISheetViewerItem.ResetToAndSelect(NN<RevisionStory.IEvvirelSheetRevizion> evvirelRevision, ref int? pagesCount, ref int pageIndex)
			{
				//Ignore we don't have Previous Views here
			}

			ICanSelectMyLastVersionSheet ISheetViewerItem.CanSelectLastVersion()
			{
				return this;
			}
			IconButtonConnection ISheetViewerItem.ShowAs2DConnection()
			{
				return null;
			}
		}

		/// <summary>
		/// Project sheet revision item. The shown revision lives in data, and every revision change
		/// rebuilds its name, history ID and latest flag.
		/// </summary>
		public class Sheet2dViewerItem : ISheetViewerItem, ICanSelectMyLastVersionSheet
		{
			private ralveto.Project.Sheet sheetDoc => data.sheetDoc.nn;
			private ralveto.Project.Sheet evvirelRevSheet => data.evvirelRevSheet.nn;

			private readonly SheetRevision data;

			private readonly EventedProperty<string> historyAuxId;
			private readonly EventedProperty<string> historyId;

			private readonly EventedProperty<bool?> IsLatestRevisionProp;

			private readonly EventedProperty<string> nameProp;

			private readonly IIconButtonConnection exportConnection;
			readonly private IconButtonConnection showAs2DConnection;

			/// <summary>
			/// The name starts empty and the latest flag starts null.
			/// RefreshRevisionDependentValues fills both before the constructor returns, though the
			/// flag stays null while a CDE check is pending.
			/// </summary>
			public Sheet2dViewerItem(NN<SheetRevision> revision)
			{
				data = revision.nn;

				nameProp = new EventedProperty<string>("");
				IsLatestRevisionProp = new EventedProperty<bool?>();

				historyId = new EventedProperty<string>();
				// The aux history ID is data's own cdeIdProp object, so changes made there show up
				// here.
				historyAuxId = data.cdeIdProp;
				exportConnection = new IconButtonConnectionWrapper(data.exportConnectionProp);

				showAs2DConnection = new(HandleShowAs2d);

				RefreshRevisionDependentValues();
			}

			void HandleShowAs2d()
			{
				string uuid = sheetDoc.UUID;
				aux.SingletonShared<IPlatformSpecific>.Instance.OpenSheetFromEmbeddedViewer(uuid);
			}

			private void RefreshCurrentRevision(NN<ralveto.db.ProjectRev> rev, ISheetCdeRevision cdeRev)
			{
				data.Update(rev, cdeRev);
				RefreshRevisionDependentValues();
			}
			/// <summary>
			/// If the selected database revision differs from the sheet's current revision, latest
			/// is false at once. Otherwise a CDE-backed revision is null until
			/// DetermineIfLastRevision answers, and a revision without CDE data is true.
			/// </summary>
			private void RefreshRevisionDependentValues()
			{
				historyId.Value = CdeHelper.GetRevisionID(data.dbRevision.nn);
				nameProp.Value = data.cde?.GetName() ?? ralveto.DocumentExtensions.GetFullName(sheetDoc);

				bool UseNotLoadedSheetProviderKeepOldData = data.dbRevision.nn.uuid != sheetDoc.Revision().uuid;
				if (UseNotLoadedSheetProviderKeepOldData)
				{
					IsLatestRevisionProp.Value = false;
				}
				else if (data.cde != null)
				{
					IsLatestRevisionProp.Value = null;
					// A new token for each request lets HandleIsLatestDetermined drop answers to
					// older requests.
					var token = new object();
					requestIsLatest_Token = token;
					data.cde.DetermineIfLastRevision(isLast => HandleIsLatestDetermined(token, isLast));
				}
				else
				{
					IsLatestRevisionProp.Value = true;
				}
			}

			private object requestIsLatest_Token;
			/// <summary>
			/// Ignores answers whose token no longer matches, including every answer that arrives
			/// after Close clears the token.
			/// </summary>
			private void HandleIsLatestDetermined(object token, bool? isLatest)
			{
				if (token == requestIsLatest_Token)
				{
					IsLatestRevisionProp.Value = isLatest;
				}
			}

			/// <summary>
			/// Rotation applies only to the page stored in the revision sheet. Example: with stored
			/// page 2 at rotation 90, page 2 loads at 90 and page 3 at 0.
			/// </summary>
			int GetPageRotation(int pageIndex)
			{
				var sheet = evvirelRevSheet;
				var page = GetPage(sheet);
				return pageIndex != page.index ? 0 : page.rotation;
			}

			#region IViewerItem
			bool IViewerItem.SupportsRevisions => true;
			IGetEventedProperty<string> IViewerItem.HistoryID => historyId;
			IGetEventedProperty<string> IViewerItem.HistoryIDAux => historyAuxId;
			void IViewerItem.Close()
			{
				requestIsLatest_Token = null;
			}
			RevisionStory.IRevisionsHolder IViewerItem.CreateNewRevisionsHolder()
			{
				return new RevisionStory.SheetRevisionsHolder(sheetDoc);
			}
			IGetEventedProperty<string> IViewerItem.GetNameProp()
			{
				return nameProp;
			}
			IGetEventedProperty<bool?> IViewerItem.IsLatestVersionProp()
			{
				return IsLatestRevisionProp;
			}
			IconButtonConnection IViewerItem.GetShowInCdeGalleryConnection()
			{
				return data.openInCdeConnection;
			}
			IIconButtonConnection IViewerItem.GetExportConnection()
			{
				return exportConnection;
			}
			IGetEventedProperty<bool> IViewerItem.IsOfflineProp()
			{
				return data.IsOfflineProp;
			}
			IGetEventedProperty<System.DateTime?> IViewerItem.OfflineSyncDateProp()
			{
				return data.OfflineSyncDateProp;
			}
			IconToggleButtonConnection IViewerItem.makeAvaliableOfflineConnection()
			{
				return null;
			}

			#endregion IViewerItem

			#region ISheetViewerItem

			IconButtonConnection ISheetViewerItem.ShowAs2DConnection()
			{
				return showAs2DConnection;
			}

			int ISheetViewerItem.GetInitPageIndex()
			{
				return GetPage(evvirelRevSheet).index;
			}

			IGetEventedProperty<bool> ISheetViewerItem.GetIsPagesEnabledProp()
			{
				return data.IsRevisionWithCdeLinkProp;
			}

			/// <summary>
			/// Here data is the converted load data, while this.data is the revision. CDE-backed
			/// revisions load through their CDE; others load from the revision's project sheet.
			/// </summary>
			void ISheetViewerItem.LoadIn(SheetLoadInPresenterData1 ldata, Vector2 viewportUiSize)
			{
				var data = ldata.Convert(GetPageRotation(ldata.pageIndex));
				if (this.data.cde != null)
				{
					this.data.cde.Load(data, viewportUiSize);
				}
				else
				{
					loader.SheetLoadInputG<ralveto.Project.Sheet> input = new(evvirelRevSheet, useMulipagedViewer: data.useMulipagedViewer, data.page, tryLoadFirstPage: data.tryLoadFirstPage, data.handler, ldata.viewType, ldata.pyre2dMode, ldata.isHalftone);
					data.presenter.Load(input, viewportUiSize);
				}
			}
			/// <summary>
			/// Makes the given revision current on the sheet document, then selects the sheet's
			/// current revision the same way refresh does.
			/// </summary>
			void ISheetViewerItem.ResetToAndSelect(NN<RevisionStory.IEvvirelSheetRevizion> evvirelRevision, ref int? pagesCount, ref int pageIndex)
			{
				var rev = evvirelRevision.nn.GetProjectRev();
				MakeCurrent(sheetDoc, rev.nn);
				SelectLastVersion(ref pagesCount, ref pageIndex);
			}

			void ICanSelectMyLastVersionSheet.SelectLastVersion(ref int? pagesCount, ref int pageIndex)
			{
				SelectLastVersion(ref pagesCount, ref pageIndex);
			}

			/// <summary>
			/// Does nothing when the clicked item has no matching database revision, so the count
			/// and index stay as they were.
			/// </summary>
			void ISheetViewerItem.SelectRevision(NN<IRevisionItem> revisionItem, ref int? pagesCount, ref int pageIndex)
			{
				var item = revisionItem.nn;
				var nnDbRevision = item.TryGetCorrespondingEvvirelRevision().CreateNN();
				if (nnDbRevision.HasValue)
				{
					var cdeRev = CdeHelper.TryCreateSheetCdeRevision(item.TryCreateCdeFile());
					SelectRevision(nnDbRevision.Value, cdeRev, ref pagesCount, ref pageIndex);
				}
			}

			private void SelectLastVersion(ref int? pagesCount, ref int pageIndex)
			{
				var nnDbRevision = GetRevisionNN(data.sheetDoc);
				SelectRevision(nnDbRevision, null, ref pagesCount, ref pageIndex);
			}

			/// <summary>
			/// The previous sheet and link must be read before RefreshCurrentRevision, because it
			/// updates data and so can change evvirelRevSheet. The page count is always cleared.
			/// The index jumps to the new revision's stored page only when the links differ (or the
			/// old one was null) and the sheet bodies differ.
			/// </summary>
			private void SelectRevision(NN<ralveto.db.ProjectRev> nnDbRevision, ISheetCdeRevision cdeRev, ref int? pagesCount, ref int pageIndex)
			{
				pagesCount = null;
				var prevSheet = evvirelRevSheet;
				var prevLink = GetCdeLink(prevSheet);
				RefreshCurrentRevision(nnDbRevision, cdeRev);

				var currLink = GetCdeLink(this.evvirelRevSheet);
				bool sameLoadedCDE = (object)prevLink != null && ralveto.Project.CDELink.IsEquals(prevLink, currLink);

				if (!sameLoadedCDE && !IsSameBody(prevSheet, this.evvirelRevSheet))
				{
					pageIndex = GetPage(this.evvirelRevSheet).index;
				}
			}


			/// <summary>
			/// Project sheet items are never offered the turn-into-2D button.
			/// </summary>
			bool ISheetViewerItem.IsNotConnectedToSheetAndHasCdeLink(out CdeFileLink? cdeLink, out IGetEventedProperty<string> loadedPathProp)
			{
				cdeLink = null;
				loadedPathProp = null;
				return false;
			}

			ICanSelectMyLastVersionSheet ISheetViewerItem.CanSelectLastVersion()
			{
				return this;
			}
			#endregion ISheetViewerItem
		}
	}
}
