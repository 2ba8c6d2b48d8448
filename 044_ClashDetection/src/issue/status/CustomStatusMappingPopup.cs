/*
 * Lets the user choose a new status for each issue type and current status pair, in a scrollable
 * list with a header row above each run of same-type rows. The public ShowAsync variants build the
 * title, description and information texts. Show then fills two presenter lists, one for drawing
 * that includes headers and one with only the mapping rows, stores a finish callback and enables
 * the canvas. OK, Cancel, the Return and Escape hotkeys, or a feature state change all call Hide,
 * which clears the callback, hides and releases the list, then passes the mapped collection or
 * null to the callback. The async wrapper turns that callback into an awaited task that yields
 * null on cancellation or error.
 */
using application.logic;
using aux;
using info;
using input2;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using ui6;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using vim;
using vim.AppOp;
using static vim.Marker;

namespace issue.status
{
	/// <summary>
	/// UI common-view popup for custom status mapping operations.
	/// </summary>
	[RequireComponent(typeof(Canvas))]
	public sealed class CustomStatusMappingPopup : UIBehaviour, IToggleConsumer, IConsumer, IGestureHandlerProvider
	{
		[Header("Common")]
		[SerializeField] private Canvas canvas;
		[SerializeField] private Text popupTitleLabel;
		[SerializeField] private GUIGesturesHandler5 gestureBlocker;
		public IGestureHandler2 uiBlockers => gestureBlocker;

		[Space]
		[SerializeField] private Button okButton;
		[SerializeField] private Button cancelButton;

		[Header("Description and information")]
		[SerializeField] private Text descriptionLabel;
		[SerializeField] private Text informationLabel;
		[Space]
		[SerializeField] private GameObject informationBlock;
		[SerializeField] private GameObject withInformationGap;
		[SerializeField] private GameObject withoutInformationGap;

		[Header("Scrollable mapping group")]
		[SerializeField] private CustomHeightListBuilder5 typeWithStatusesListBuilder;
		[SerializeField] private TypeWithStatusesItemView issueTypeItemViewPrefab;
		[SerializeField] private CustomStatusMappngItemView mappingItemViewPrefab;

		[Space]
		[SerializeField] private ListInfoPickerDropdown sharedStatusesDropdown;

		/// <summary>
		/// Mirrors canvas.enabled so observers registered through RegisterUI5Msg in Start are told
		/// of visibility changes.
		/// </summary>
		private readonly EventedProperty<bool> IsVisibleProp = new EventedProperty<bool>();
		private IEnumerable<TriggerData> hotkeys;

		/// <summary>
		/// Header and mapping presenters in display order. ConfigureList wraps this list once in
		/// Start; Show and Release only add to it and clear it, and never reassign it.
		/// </summary>
		private readonly List<IDrawableCustomHeight> typeWithStatusesPresenters = new List<IDrawableCustomHeight>();
		/// <summary>
		/// Only the mapping rows, in input order, so GetMappedCollection returns one result per
		/// input item in that same order.
		/// </summary>
		private readonly List<CustomStatusMappingItemPresenter> mappingPresenters = new List<CustomStatusMappingItemPresenter>();

		/// <summary>
		/// Whether the popup is visible.
		/// </summary>
		public bool IsVisible
		{
			get => canvas.enabled;
			// Hiding deactivates the list builder before Release clears the presenters; the getter
			// reads canvas.enabled, so Hide's visibility check follows the canvas.
			private set
			{
				canvas.enabled = value;
				IsVisibleProp.Value = value;
				typeWithStatusesListBuilder.IsActive = value;

				if (!value)
				{
					Release();
				}
			}
		}

		bool IGestureHandlerProvider.IsActive => IsVisible;

		private void RepaintButtons()
		{
			// TrueForAll is true on an empty list, so an empty mapping collection leaves OK
			// enabled at once and OK then returns an empty list.
			var result = mappingPresenters.TrueForAll(x => !string.IsNullOrEmpty(x.SelectedStatusId.Value));

			okButton.interactable = result;
		}
		private IReadOnlyList<IPlatformSpecific.IssueTypeWithMappedStatus> GetMappedCollection()
		{
			// Each result keeps the row's original type and status alongside the status id the
			// user selected.
			return mappingPresenters.ConvertAll(presenter => new IPlatformSpecific.IssueTypeWithMappedStatus(
				presenter.currentType,
				presenter.currentStatus,
				// build result
				presenter.SelectedStatusId.Value));
		}

		private void ConfigureList()
		{
			var holder = new ElementsHolderCustom<IDrawableCustomHeight>(typeWithStatusesPresenters);
			typeWithStatusesListBuilder.LinkList(holder);
		}
		/// <summary>
		/// Called from the IsVisible setter when hiding, so the next Show starts from empty lists
		/// and a list scrolled to the top.
		/// </summary>
		private void Release()
		{
			typeWithStatusesListBuilder.Release();
			typeWithStatusesListBuilder.ScrollToTop();

			mappingPresenters.Clear();
			typeWithStatusesPresenters.Clear();
		}
		/// <summary>
		/// Set by each Show and taken and cleared by Hide before it is invoked, so it fires at most
		/// once per Show.
		/// </summary>
		private event Action<IReadOnlyList<IPlatformSpecific.IssueTypeWithMappedStatus>> FinishHandler;

		protected override void Start()
		{
			base.Start();

			okButton.onClick.AddListener(() =>
			{
				// Selections are read before Hide, because hiding releases and clears the
				// presenters they come from.
				var result = GetMappedCollection();
				Hide(result);
			});
			cancelButton.onClick.AddListener(() =>
			{
				Hide(null);
			});

			// A feature state change closes the popup as a cancel; Hide does nothing if the popup
			// is already hidden.
			FeaturesController.Instance.CurrentStateChanged += (_, _) =>
			{
				Hide(null);
			};

			ConfigureList();
			InitializeHotkeys();

			// Syncs the evented property with the canvas state from the scene before registering
			// it.
			IsVisibleProp.Value = IsVisible;
			iGUIHelper.RegisterUI5Msg(IsVisibleProp);
		}

		private void Show(string localizedPopupTitle, string localizedDescription, string localizedInformation, IEnumerable<IPlatformSpecific.CustomStatusMapping> typeWithStatusesCollection,
			Action<IReadOnlyList<IPlatformSpecific.IssueTypeWithMappedStatus>> finishAction)
		{
			popupTitleLabel.text = localizedPopupTitle;
			descriptionLabel.text = localizedDescription;
			informationLabel.text = localizedInformation;

			// Tested on the label after assignment, so a null or empty information text hides the
			// information block and switches to the gap used without it.
			var needInfo = !string.IsNullOrEmpty(informationLabel.text);
			informationBlock.SetActive(needInfo);
			withInformationGap.SetActive(needInfo);
			withoutInformationGap.SetActive(!needInfo);

			// create list
			var groups = CalculateIssueInGroups(typeWithStatusesCollection);

			// A header is added whenever a row's type name differs from the previous row's. Types
			// A, A, B, A give headers A, B, A, and the second A header still shows the full count
			// 3 from groups. A null type also differs from the initial empty string, so it gets a
			// header with a null name and count 0.
			var prevType = string.Empty;
			foreach (var featureMap in typeWithStatusesCollection)
			{
				var currentType = featureMap.currentIssueType?.Name;
				if (prevType != currentType)
				{
					// create header
					prevType = currentType;
					var issueCount = prevType != null && groups.TryGetValue(prevType, out var count) ? count : 0;
					var groupView = new TypeWithStatusesItemPresenter(prevType, issueCount, issueTypeItemViewPrefab);
					typeWithStatusesPresenters.Add(groupView);
				}


				var presenter = new CustomStatusMappingItemPresenter(featureMap.currentIssueType, featureMap.currentStatus, featureMap.newStatusId, featureMap.statuses,
					mappingItemViewPrefab, sharedStatusesDropdown);
				// Each selection change rechecks whether OK can be enabled.
				presenter.SelectedStatusId.OnChanged += _ =>
				{
					RepaintButtons();
				};

				typeWithStatusesPresenters.Add(presenter);
				mappingPresenters.Add(presenter);
			}

			FinishHandler = finishAction;

			// Sets OK's initial state from the selections the presenters start with.
			RepaintButtons();

			IsVisible = true;
		}

		/// <summary>
		/// Counts rows per type name over the whole collection and skips rows with no type; A, A, B
		/// gives {A: 2, B: 1}. The collection is enumerated here and again in Show's loop.
		/// </summary>
		private Dictionary<string, int> CalculateIssueInGroups(IEnumerable<IPlatformSpecific.CustomStatusMapping> typeWithStatusesCollection)
		{
			var result = new Dictionary<string, int>();
			foreach (var featureMap in typeWithStatusesCollection)
			{
				if (featureMap.currentIssueType is not { } issueType)
				{
					continue;
				}
				var issueName = issueType.Name;
				if (result.TryGetValue(issueName, out var count))
				{
					result[issueName] = ++count;
				}
				else
				{
					result.Add(issueName, 1);
				}
			}
			return result;
		}

		private void Hide(IReadOnlyList<IPlatformSpecific.IssueTypeWithMappedStatus> result)
		{
			// A second Hide, for example Cancel after a state change, finds the popup hidden and
			// invokes nothing.
			if (IsVisible)
			{
				// The handler is copied and cleared before hiding, so a Hide reached again during
				// hiding or from the callback finds no handler to run.
				var finish = FinishHandler;
				FinishHandler = null;

				IsVisible = false;

				// Runs after the popup is hidden and its lists are cleared.
				finish?.Invoke(result);
			}
		}

		/// <summary>
		/// A null context goes through the foreground path, which obtains a context from
		/// Exec.AppForeground; otherwise the given context is used directly.
		/// </summary>
		private Task<IReadOnlyList<IPlatformSpecific.IssueTypeWithMappedStatus>> ShowAsync(string localizedPopupTitle, string localizedDescription, string localizedInformation, IEnumerable<IPlatformSpecific.CustomStatusMapping> typeWithStatusesCollection, Context? context)
		{
			if (context == null)
			{
				return ShowForegroundAsync(localizedPopupTitle, localizedDescription, localizedInformation, typeWithStatusesCollection);
			}

			return ShowAsync(context.Value, localizedPopupTitle, localizedDescription, localizedInformation, typeWithStatusesCollection);
		}

		/// <inheritdoc cref="ShowAsync(Context, string, string, string, IEnumerable{IPlatformSpecific.CustomStatusMapping})" />
		public async Task<IReadOnlyList<IPlatformSpecific.IssueTypeWithMappedStatus>> ShowForegroundAsync(string localizedPopupTitle, string localizedDescription, string localizedInformation, IEnumerable<IPlatformSpecific.CustomStatusMapping> typeWithStatusesCollection)
		{
			var result = await Exec.AppForeground("Type with Custom Status Mapping Popup",
					context => ShowAsync(context, localizedPopupTitle, localizedDescription, localizedInformation, typeWithStatusesCollection),
					_ => null);

			// Yields null when the foreground operation reports that it did not start.
			return result.started ? result.result : null;
		}

		/// <summary>
		/// Invokes popup instance and returns awaitable task.
		/// <para/>
		/// If decision made, the result is a non empty collection of mapped types and statuses.
		/// If <c>null</c> is returned, the popup has been closed without success.
		/// </summary>
		public async Task<IReadOnlyList<IPlatformSpecific.IssueTypeWithMappedStatus>> ShowAsync(Context context, string localizedPopupTitle, string localizedDescription, string localizedInformation, IEnumerable<IPlatformSpecific.CustomStatusMapping> typeWithStatusesCollection)
		{
			// Moves execution onto the UI synchronization context before any Unity objects are
			// touched.
			await AsyncUtil.SynchronizationContextUI;
			try
			{
				var decisionWaiter = new TaskCompletionSource<IReadOnlyList<IPlatformSpecific.IssueTypeWithMappedStatus>>();
				// wait warranted disposing
				using var _ = context.CancellationToken.Register(() => decisionWaiter.SetCanceled());

				// Hide hands null to this callback on Cancel or a state change, so a null result
				// means the popup closed without a decision.
				Show(localizedPopupTitle, localizedDescription, localizedInformation, typeWithStatusesCollection, typeWithStatuses => decisionWaiter.SetResult(typeWithStatuses));
				return await decisionWaiter.Task;
			}
			catch
			{
				// Any exception, including cancellation, turns into a null result.
				return null;
			}
		}

		/// <summary>
		/// Specific logic: change issue type overload.
		/// </summary>
		/// <param name="newIssueTypeId">New type name.</param>
		/// <inheritdoc cref="ShowForegroundAsync(string, string, string, IEnumerable{IPlatformSpecific.CustomStatusMapping})" />
		public Task<IReadOnlyList<IPlatformSpecific.IssueTypeWithMappedStatus>> ShowForChangingIssueTypeAsync(string newIssueTypeId, int mappedIssueCount, int totalIssueCount, IEnumerable<IPlatformSpecific.CustomStatusMapping> mappingCollection, Context? context)
		{
			// If no type matches, resultType is null and string.Format renders the name argument
			// as empty.
			var resultType = CustomStatusHelper.GetCustomTypeByName(newIssueTypeId);
			var title = UserText.GetLocalizedString("IssueTracker.StatusMappingPopup.Header");
			// Format arguments are total count, then mapped count, then the target type's display
			// name.
			var description = string.Format(UserText.GetLocalizedString("IssueTracker.StatusMappingPopup.DescriptionFormat"), totalIssueCount, mappedIssueCount, resultType?.GetNameLocalizedIfNeeded());
			var info = string.Format(UserText.GetLocalizedString("IssueTracker.StatusMappingPopup.ResultCountFormat"), mappedIssueCount);

			return ShowAsync(title, description, info, mappingCollection, context);
		}

		/// <summary>
		/// Specific logic: import issues overload.
		/// </summary>
		public Task<IReadOnlyList<IPlatformSpecific.IssueTypeWithMappedStatus>> ShowForImportSpecifyingAsync(IEnumerable<IPlatformSpecific.CustomStatusMapping> mappingCollection, Context? context)
		{
			var title = UserText.GetLocalizedString("IssueTracker.StatusMappingPopup.ImportHeader");
			var description = UserText.GetLocalizedString("IssueTracker.StatusMappingPopup.ImportDescription");

			// The empty information text hides the information block in Show.
			return ShowAsync(title, description, string.Empty, mappingCollection, context);
		}

		public static CustomStatusMappingPopup Instance => Singleton<CustomStatusMappingPopup>.Instance;

		private void InitializeHotkeys()
		{
			// Return is bound to OK and Escape to Cancel.
			hotkeys = GetTriggers();

			// While IToggleConsumer.IsActive, which follows IsVisible, is true, this instance
			// handles input as a blocker.
			Input2.Instance.RegisterBlocker(this);
		}
		private IEnumerable<TriggerData> GetTriggers()
		{
			var result = new List<TriggerData>();
			result.Add(UIHelperShared.Generate(okButton, new HotKeyConfig(KeyCode.Return)));
			result.Add(UIHelperShared.Generate(cancelButton, new HotKeyConfig(KeyCode.Escape)));
			return result;
		}

		void IConsumer.Consume(IReusableData inputData)
		{
			// Rows receive input first, then the hotkeys, and then all remaining data is consumed.
			mappingPresenters.ForEach(consumer => consumer.Consume(inputData));
			Strategy.Consume(inputData, hotkeys);
			inputData.ConsumeAllData();
		}

		void IConsumer.Fill(Input2Log log)
		{
			// Logs this popup's name, each row's entries and the hotkey bindings for input
			// diagnostics.
			log.Add(UnityHelpersShared.FullName(this));
			mappingPresenters.ForEach(consumer => consumer.Fill(log));

			UIHelperShared.Fill(log, hotkeys, true);
		}

		bool IToggleConsumer.IsActive => IsVisible;

		/// <summary>
		/// Shows the platform's replacement popup, then the change-type popup with three rows and
		/// then the import popup with ten rows, all sharing one type, so each list has a single
		/// header counting 3 or 10. Rows created with an empty target status id appear in both
		/// lists.
		/// </summary>
		public static async Task TestPopup()
		{
			var issueType = CustomStatusHelper.api.TypeStandardIssue;
			var issueStatus = CustomStatusHelper.api.StatusStandardOpen;

			var statusNames = CustomStatusHelper.ConvertGuidsToStatusNames(CustomStatusHelper.api.WorkflowStandard.StatusesGUIDs);


			await SingletonShared<IPlatformSpecific>.Instance.ShowReplacementCustomStatusPopupAsync(issueType, issueStatus, statusNames);

			var typeWithStatuses = await Instance.ShowForChangingIssueTypeAsync(issueType.Name, 3, 10,
				new List<IPlatformSpecific.CustomStatusMapping>
				{
						new IPlatformSpecific.CustomStatusMapping(issueType, issueStatus, string.Empty, statusNames),
						new IPlatformSpecific.CustomStatusMapping(issueType, issueStatus, issueStatus.Name, statusNames),
						new IPlatformSpecific.CustomStatusMapping(issueType, issueStatus, issueStatus.Name, statusNames)
				},
				null);

			typeWithStatuses = await Instance.ShowForImportSpecifyingAsync(new List<IPlatformSpecific.CustomStatusMapping>
			{
					new IPlatformSpecific.CustomStatusMapping(issueType, issueStatus, string.Empty, statusNames),
					new IPlatformSpecific.CustomStatusMapping(issueType, issueStatus, issueStatus.Name, statusNames),
					new IPlatformSpecific.CustomStatusMapping(issueType, issueStatus, issueStatus.Name, statusNames),
					new IPlatformSpecific.CustomStatusMapping(issueType, issueStatus, string.Empty, statusNames),
					new IPlatformSpecific.CustomStatusMapping(issueType, issueStatus, issueStatus.Name, statusNames),
					new IPlatformSpecific.CustomStatusMapping(issueType, issueStatus, issueStatus.Name, statusNames),
					new IPlatformSpecific.CustomStatusMapping(issueType, issueStatus, issueStatus.Name, statusNames),
					new IPlatformSpecific.CustomStatusMapping(issueType, issueStatus, string.Empty, statusNames),
					new IPlatformSpecific.CustomStatusMapping(issueType, issueStatus, issueStatus.Name, statusNames),
					new IPlatformSpecific.CustomStatusMapping(issueType, issueStatus, issueStatus.Name, statusNames)
			},
				null);

			// A null result means the import popup was cancelled or failed.
			if (typeWithStatuses != null)
			{
				foreach (var result in typeWithStatuses)
				{
					Debug.Log($"{result.issueType}:{result.currentStatus}:{result.newStatusId}");
				}
			}
		}
	}
}
