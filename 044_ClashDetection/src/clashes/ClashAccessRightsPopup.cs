/*
 * Shows a Unity popup for viewing and editing who may access one or more clash tests and whether
 * they are public or private. The Show overloads build a nested PopupModel, attach it through the
 * Model setter, which subscribes to its events, and then make the canvas visible. Visibility
 * changes run appear and disappear hooks, and disappearing disposes the model. Model events only
 * set a dirty flag, and Update repaints at most once per frame while the popup is visible. Privacy
 * and role edits are sent per test through ClashesAPI, and the model counts the tests still
 * waiting for a response before it clears its pending-request state.
 */
using amazon.lib;
using aux;
using ClashDetection;
using input2;
using project.settings;
using services;
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ui5;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static ralveto.Project;


namespace clashes
{
	[RequireComponent(typeof(Canvas))]
	public sealed class ClashAccessRightsPopup : UIBehaviour, IInteractableConsumer, IToggleConsumer, IConsumer, IPopupVisible
	{

		/// <summary>
		/// Fetched in Start. Enabling or disabling this canvas is how visibility is actually
		/// applied, so UpdateVisibility must not run before Start has assigned it.
		/// </summary>
		private Canvas holder;

		[Header("Common")]
		[SerializeField] private Text titleElement;
		/// <summary>
		/// Clicking this element runs the close handler and hides the popup. Both the Enter and
		/// Escape hotkeys also target this element.
		/// </summary>
		[SerializeField] private Area5 okElement;

		[Header("Members")]
		[SerializeField] private ProjectMemberCollectionView membersCollectionView;
		[SerializeField] private ProjectMemberContextMenuController projectMembersMenuElement;

		[Header("Privacy")]
		[SerializeField] private ExpandableComboBox5 privacyComboboxElement;
		[SerializeField] private Text privacyDescriptionElement;

		[Header("Information")]
		[SerializeField] private RectTransform progressContainer;
		[SerializeField] private Text progressMessageElement;
		[Space, SerializeField] private MessagesController messageController;


		/// <summary>
		/// Dirty flag set by FireRepaintRequest and consumed in Update. Update checks it only while
		/// the popup is visible, so a request raised while hidden waits until the next show.
		/// </summary>
		private bool _doesNeedRepaint;
		private PopupModel _model;


		/// <summary>
		/// Replaced on every Show call. It is invoked by the OK action before IsVisible is cleared,
		/// so it runs while the model is still attached.
		/// </summary>
		private Action closeHandler;


		#region Stuff for Comparison view

		/// <summary>
		/// Start wires its OnChanged to UpdateVisibility. Setting Value from Show or from the OK
		/// action therefore runs the whole appear or disappear sequence.
		/// </summary>
		public readonly IEventedProperty<bool> IsVisible = new EventedProperty<bool>();

		IGetEventedProperty<bool> IPopupVisible.VisibleProp => IsVisible;
		#endregion

		#region UI action handlers

		/// <summary>
		/// The "will" hooks run while the canvas is still in its old state, then the canvas is
		/// toggled, then the "did" hooks run. When hiding, for example, the combo box collapses
		/// before the canvas turns off, and the model is released only after that.
		/// </summary>
		private void UpdateVisibility(bool value)
		{
			if (!value)
				OnViewWillDisappear();
			else
				OnViewWillAppear();

			holder.enabled = value;

			if (value)
				OnViewDidAppear();
			else
				OnViewDidDisappear();
		}

		private void OnViewWillAppear()
		{
			// Refreshes the canvas before it is enabled, then flags a repaint so the first visible
			// Update fills every control.
			HelperV5.HackRefreshCanvasPixelPerfect(holder);
			FireRepaintRequest();
		}

		private void OnViewDidAppear()
		{
			OnInteracted?.Invoke();
		}

		private void OnViewWillDisappear()
		{
			privacyComboboxElement.Expanded = false;
		}

		private void OnViewDidDisappear()
		{
			// Releasing sets Model to null, which disposes the model and removes its
			// subscriptions. A hidden popup therefore keeps no team-manager or API handlers alive.
			Release();
		}

		#endregion

		#region Repaint method
		/* Any method that changes value in UI comoponent or calls for IsVisible.OnChanged event
		 * is required to sign up for Model.OnChanged in setter, unsign from Model.OnChanged in clear,
		 * add new methods to Release method for correct releasing strictly in order reverse the order of addition
		 */

		private void FireRepaintRequest()
		{
			_doesNeedRepaint = true;
		}

		/// <summary>
		/// Pulls every displayed value from the model. It is only called from Update, after a
		/// repaint request while the popup is visible.
		/// </summary>
		private void Repaint()
		{
			titleElement.text = Model?.ClashTestTitle;
			privacyComboboxElement.Items.SelectedItem = GetPrivacyIndex();
			privacyDescriptionElement.text = GetPrivacyDescription();

			progressMessageElement.text = Model?.ProgressMessage.Value;
			// The progress panel is visible only while there is progress text. Setting
			// ProgressMessage to an empty string is what hides it.
			progressContainer.gameObject.SetActive(!string.IsNullOrEmpty(progressMessageElement.text));

			messageController.Repaint();

			UpdateInteractivity();
		}

		private void UpdateInteractivity()
		{
			// A missing model counts as not interactive.
			var isActive = Model?.IsInteactable ?? false;
			var hasToggledMembers = Model.ProjectMembersPresenter.ToggledItemsCounter.Value > 0;

			Model.ProjectMembersPresenter.Interactable = isActive;
			privacyComboboxElement.Interactable = isActive;

			// The members context menu needs an interactive model and at least one toggled member.
			projectMembersMenuElement.Interectable = isActive && hasToggledMembers;
		}

		/// <summary>
		/// Public maps to 0 and Private to 1, which are the same ints that the combo box click
		/// handler converts back through EnumUtil.FromInt. ulong.MaxValue is returned for mixed
		/// privacy and when there is no model.
		/// </summary>
		private ulong GetPrivacyIndex()
		{
			switch (Model?.ClashTestPrivacy)
			{
				case PopupModel.PrivacyEnum.Public:
					return 0;
				case PopupModel.PrivacyEnum.Private:
					return 1;
				case null:
					return ulong.MaxValue;
				case PopupModel.PrivacyEnum.Multiple:
				default:
					return ulong.MaxValue;
			}
		}

		/// <summary>
		/// Covers the same cases as GetPrivacyIndex. A missing model gets the mixed-privacy text.
		/// </summary>
		private string GetPrivacyDescription()
		{
			switch (Model?.ClashTestPrivacy)
			{
				case PopupModel.PrivacyEnum.Public:
					return UserText.GetLocalizedString("Public clash test is visible to everyone with administrator or editor role for this test and all project members that have \"View all public clash tests\" right enabled in their project role.");
				case PopupModel.PrivacyEnum.Private:
					return UserText.GetLocalizedString("Private clash test is visible to project team members with administrator or editor role for this test only.");
				case null:
					return UserText.GetLocalizedString("Selected tests currently have different privacy settings applied.");
				case PopupModel.PrivacyEnum.Multiple:
				default:
					return UserText.GetLocalizedString("Selected tests currently have different privacy settings applied.");
			}
		}
		#endregion

		#region Model
		/// <summary>
		/// Please ensure All actions that are associated with a certain model are removed from link when the model is removed from control
		/// Use Release method for that
		/// </summary>
		private PopupModel Model
		{
			get => _model;
			// Assigning the current instance again returns early, so it does not dispose the live
			// model. Otherwise the old model is unhooked and disposed before the new one is
			// hooked. A repaint is requested even when the model is set to null.
			set
			{
				if (_model == value)
					return;

				if (_model != null)
				{
					_model.OnChanged -= FireRepaintRequest;

					_model.ProgressMessage.OnChanged -= SyncData;
					_model.Messages.OnChanged -= SyncData;

					// The members presenter opens the context menu through this event, so it must
					// be removed together with the other handlers.
					_model.ProjectMembersPresenter.OnShowContextMenu -= projectMembersMenuElement.ShowMenu;

					_model.Dispose();
				}

				_model = value;

				if (_model != null)
				{
					_model.OnChanged += FireRepaintRequest;

					_model.ProgressMessage.OnChanged += SyncData;
					_model.Messages.OnChanged += SyncData;

					_model.ProjectMembersPresenter.OnShowContextMenu += projectMembersMenuElement.ShowMenu;
				}

				FireRepaintRequest();
			}
		}

		/// <summary>
		/// Returns true when every test is public, false when every test is private, and null as
		/// soon as one test differs from the first. For example, [public, public, private] returns
		/// null at index 2. A null or empty list returns false, which ClashTestPrivacy reports as
		/// Private.
		/// </summary>
		public static bool? AggregatedPrivacy(IReadOnlyList<IClashesTest> clashTests)
		{
			if (clashTests == null || clashTests.Count == 0)
				return false;

			var result = clashTests[0].IsPublic;
			for (var i = 1; i < clashTests.Count; i++)
			{
				if (clashTests[i].IsPublic != result)
					return null;
			}

			return result;
		}
		#endregion

		#region Unity
		protected override void Start()
		{
			base.Start();

			// Must be assigned before the UpdateVisibility call at the end of Start, which applies
			// whatever IsVisible holds at that point.
			holder = GetComponent<Canvas>();

			InitializeHotkeys();

			okElement.onPointerClickWasOccurred += data => {
				closeHandler?.Invoke();
				IsVisible.Value = false;
			};

			IsVisible.OnChanged += UpdateVisibility;
			iGUIHelper.RegisterUI5Msg(IsVisible);
			UIHelper.InitializeGestureSystemOnPanel3d(holder);

			SetUnselectedTitle();
			// The title shown for an unselected combo box is localized, so it is set again
			// whenever the language changes.
			Localization.LocalizationImpl.Instance.OnLanguageWasChanged += SetUnselectedTitle;

			projectMembersMenuElement.Initialize();
			// Picking rights in the menu collapses it and asks the model to apply the role to the
			// toggled members.
			projectMembersMenuElement.OnSetRights += rights => {
				projectMembersMenuElement.IsExpanded = false;
				Model?.RequestChangeRoles(rights);
			};

			privacyComboboxElement.Items.OnItemWasClicked += id =>
			{
				if (Model == null)
					return;

				// Converts the clicked id back to the enum, falling back to Public. Id 0 becomes
				// Public and 1 becomes Private.
				var privacy = EnumUtil.FromInt<PopupModel.PrivacyEnum>(id, PopupModel.PrivacyEnum.Public);
				Model.RequestChangePrivacyAsync(privacy);
			};

			messageController.Initialize();

			UpdateVisibility(IsVisible.Value);
		}

		/// <summary>
		/// Adapts the ProgressMessage event signature to the parameterless SyncData.
		/// </summary>
		private void SyncData(string progressMessage)
		{
			SyncData();
		}

		/// <summary>
		/// Adapts the Messages event signature to the parameterless SyncData.
		/// </summary>
		private void SyncData(IReadOnlyCollection<MessagesController.MessageData> messages)
		{
			SyncData();
		}

		private void SyncData()
		{
			// Messages are copied to the controller only while no privacy, role or team-rights
			// request is pending. With no model the comparison is false, so nothing is copied.
			if (Model?.IsAnyRequestSent == false)
				messageController.Models = Model.Messages.Value;
		}

		private void SetUnselectedTitle()
		{
			privacyComboboxElement.UnselecteLocalizedTitle = UserText.Multiple;
		}

		/// <summary>
		/// Runs every frame. It returns at once while hidden, otherwise updates the context menu
		/// and performs at most one repaint.
		/// </summary>
		private void Update()
		{
			if (!IsVisible.Value)
				return;

			projectMembersMenuElement.Update();

			if (_doesNeedRepaint)
			{
				Repaint();
				_doesNeedRepaint = false;
			}
		}

		/// <summary>
		/// A single test is wrapped in a one-item list by the PopupModel constructor.
		/// </summary>
		public void Show(IClashesTest clashTest, bool readonlyMode, Action closeHandler)
		{
			var model = new PopupModel(clashTest, membersCollectionView, readonlyMode);
			Show(model, closeHandler);
		}

		public void Show(IReadOnlyList<IClashesTest> clashTests, bool readonlyMode, Action closeHandler)
		{
			var model = new PopupModel(clashTests, membersCollectionView, readonlyMode);
			Show(model, closeHandler);
		}

		/// <summary>
		/// Stores the close handler, then attaches the model, which disposes any previous model.
		/// Setting IsVisible last triggers the appear hooks.
		/// </summary>
		private void Show(PopupModel model, Action closeHandler)
		{
			this.closeHandler = closeHandler;
			Model = model;
			IsVisible.Value = true;
		}

		private void Release()
		{
			Model = null;
			// Clears the controller's messages, which SyncData filled from the model that has just
			// been disposed.
			messageController.Models = null;
		}
		#endregion

		public static ClashAccessRightsPopup Instance => Singleton<ClashAccessRightsPopup>.Instance;

		public static bool IsViewInstantiated => Singleton<ClashAccessRightsPopup>.IsInstantiated();




		#region Hotkeys

		public event Action OnInteracted;

		private IEnumerable<TriggerData> hotkeys;

		/// <summary>
		/// Registers the popup as a key consumer with Panels3D and builds the hotkey list once.
		/// </summary>
		private void InitializeHotkeys()
		{
			LSingleton<Panels3D>.Instance.AddKeyConsumer(this);
			hotkeys = GetTriggers();
		}

		/// <summary>
		/// Enter and Escape are both bound to the OK element, so either key closes the popup
		/// through the same path as a click.
		/// </summary>
		private IEnumerable<TriggerData> GetTriggers()
		{
			List<TriggerData> result = new List<TriggerData>();
			result.Add(UIHelper.Generate(okElement,
				new HotKeyConfig[] { new HotKeyConfig(KeyCode.Return, HotkeyOptions.Default, new KeyCode[] { }) }));
			result.Add(UIHelper.Generate(okElement,
				new HotKeyConfig[] { new HotKeyConfig(KeyCode.Escape, HotkeyOptions.Default, new KeyCode[] { }) }));
			return result;
		}

		/// <summary>
		/// Input goes first to the members presenter, then to the context menu only while it is
		/// expanded, then to the hotkeys. Finally all remaining input data is marked as consumed.
		/// </summary>
		void IConsumer.Consume(IReusableData inputData)
		{
			Model?.ProjectMembersPresenter.Consumer?.Consume(inputData);
			if (projectMembersMenuElement.IsExpanded)
				projectMembersMenuElement.Consume(inputData);

			Strategy.Consume(inputData, hotkeys);
			inputData.ConsumeAllData();
		}

		/// <summary>
		/// Logs the same chain of consumers that Consume uses, followed by this popup and its
		/// hotkeys.
		/// </summary>
		void IConsumer.Fill(Input2Log log)
		{
			Model?.ProjectMembersPresenter.Consumer?.Fill(log);
			projectMembersMenuElement.Fill(log);

			log.Add(this.FullName());
			UIHelperShared.Fill(log, hotkeys, true);
		}

		bool IToggleConsumer.IsActive => IsVisible.Value;

		#endregion

		/// <summary>
		/// Holds the selected tests, the members presenter, the progress text and the result
		/// messages. Changes to any of them are funneled into OnChanged. It subscribes to
		/// ProjectTeamManager and ClashesAPI events in the constructor and removes them in Dispose,
		/// so every instance must be disposed; the popup's Model setter does this.
		/// </summary>
		private sealed class PopupModel : IDisposable
		{
			private readonly bool isReadonlyMode;

			/// <summary>
			/// Number of tests whose change is still awaited. Privacy and role requests share this
			/// counter, and ActualizeData decrements it when change notifications arrive.
			/// </summary>
			private int numberOfTestsWaitingResponce;

			/// <summary>
			/// Privacy requested but not yet confirmed. While it is set, ClashTestPrivacy reports
			/// it instead of the tests' own values, and IsAnyRequestSent is true.
			/// </summary>
			private PrivacyEnum? requestedClashTestPrivacy;

			/// <summary>
			/// Members whose role change is in flight. A non-null value marks a pending role
			/// request.
			/// </summary>
			private IEnumerable<ProjectMember> membersWithRequestedRole;

			public enum PrivacyEnum
			{
				Multiple = -1,
				Public = 0,
				Private = 1
			}

			private readonly IEventedProperty<IReadOnlyList<IClashesTest>> ClashTests = new EventedProperty<IReadOnlyList<IClashesTest>>();

			public bool IsValid => ClashTests.Value?.Count > 0;

			public readonly ProjectMemberCollectionPresenter ProjectMembersPresenter;

			public readonly IEventedProperty<string> ProgressMessage = new EventedProperty<string>();

			public readonly IEventedProperty<IReadOnlyCollection<MessagesController.MessageData>> Messages = new EventedProperty<IReadOnlyCollection<MessagesController.MessageData>>();

			/// <summary>
			/// One test shows its name. Any other count, zero included, is formatted into the
			/// plural template. A null list gives an empty string.
			/// </summary>
			public string ClashTestTitle => ClashTests.Value != null
				? ClashTests.Value.Count != 1 ? string.Format(UserText.ClashTests, ClashTests.Value.Count) : ClashTests.Value[0].Name
				: string.Empty;

			/// <summary>
			/// Example: requesting Private for two public tests makes this report Private at once.
			/// It keeps doing so until confirmations clear the request and the tests' own values
			/// are used again.
			/// </summary>
			public PrivacyEnum ClashTestPrivacy
			{
				get
				{
					if (requestedClashTestPrivacy.HasValue)
						return requestedClashTestPrivacy.Value;

					var aggregatedPrivacy = ClashAccessRightsPopup.AggregatedPrivacy(ClashTests.Value);
					if (aggregatedPrivacy.HasValue)
						return aggregatedPrivacy.Value ? PrivacyEnum.Public : PrivacyEnum.Private;

					return PrivacyEnum.Multiple;
				}
			}

			public event Action OnChanged;

			public bool IsAnyRequestSent => requestedClashTestPrivacy.HasValue ||
				membersWithRequestedRole != null ||
				ProjectTeamManager.Instance.IsRightsRequestInProgress;

			/// <summary>
			/// Edits are blocked in read-only mode and while any request is pending.
			/// </summary>
			public bool IsInteactable => !isReadonlyMode && !IsAnyRequestSent;
			public PopupModel(IClashesTest clashTest, ProjectMemberCollectionView collectionView, bool readonlyMode) : 
				this(new List<IClashesTest> { clashTest }, collectionView, readonlyMode){}

			/// <summary>
			/// Builds the members collection from the current team, routes every property change
			/// into OnChanged, and subscribes to team and test change events. It then requests team
			/// rights without awaiting and repaints the member list. When ClashesAPI.Instance is
			/// null, no test change notifications are received.
			/// </summary>
			public PopupModel(IReadOnlyList<IClashesTest> clashTests, ProjectMemberCollectionView collectionView, bool readonlyMode)
			{
				isReadonlyMode = readonlyMode;

				ClashTests.Value = clashTests;

				var members = FormProjectMembersCollection(clashTests);
				ProjectMembersPresenter = new ProjectMemberCollectionPresenter(clashTests, members, isReadonlyMode, collectionView);

				ClashTests.OnChanged += _ => OnChanged?.Invoke();
				ProgressMessage.OnChanged += _ => OnChanged?.Invoke();
				Messages.OnChanged += _ => OnChanged?.Invoke();

				ProjectMembersPresenter.ToggledItemsCounter.OnChanged += _ => OnChanged?.Invoke();

				ProjectTeamManager.Instance.OnTeamChanged += RequestAdditionalDataAndReload;
				ProjectTeamManager.Instance.OnTeamUserChanged += RequestAdditionalData;
				ProjectTeamManager.Instance.OnWasChanged += RepaintPopupAndMembersPresenter;

				if (ClashesAPI.Instance != null)
					ClashesAPI.Instance.OnChangedTest += ActualizeData;

				RequestAdditionalData();
				FireRepaintMembersCollectionRequest();
			}

			/// <summary>
			/// Ignores tests that are not part of this model. For each changed field that has a
			/// pending request, the shared counter is decremented, and the request is cleared with
			/// a reload once it reaches zero. A change with no pending request came from elsewhere,
			/// so it triggers a reload. Example: two tests sent for privacy give a counter of 2,
			/// and the second IsPublic notification clears the request.
			/// </summary>
			private void ActualizeData(IClashesTest clashTest, ChangedField changedField)
			{
				if (FindClashTest(ClashTests.Value, clashTest.GUID) == null)
					return;

				Debug.Log($"changes/approve of {changedField} recived\nfor CT: \"{clashTest.Name}\" / {clashTest.GUID}");

				bool needsReload = false;

				if (changedField.HasFlag(ChangedField.IsPublic))
				{
					if (requestedClashTestPrivacy != null)
					{
						numberOfTestsWaitingResponce--;
						if (numberOfTestsWaitingResponce <= 0)
						{
							requestedClashTestPrivacy = null;
							ReloadDataAndRepaint();
						}
					}
					else
					{
						needsReload = true;
					}
				}
				if (changedField.HasFlag(ChangedField.Editors))
				{
					if (membersWithRequestedRole != null)
					{
						numberOfTestsWaitingResponce--;
						if (numberOfTestsWaitingResponce <= 0)
						{
							membersWithRequestedRole = null;
							ReloadDataAndRepaint();
						}
					}
					else
					{
						needsReload = true;
					}
				}

				if (needsReload)
				{
					ReloadDataAndRepaint();
				}
			}

			/// <summary>
			/// When the team changes, rights are requested again and the member list is rebuilt
			/// from the new team.
			/// </summary>
			private void RequestAdditionalDataAndReload()
			{
				RequestAdditionalData();
				ReloadData();
			}

			/// <summary>
			/// Rebuilds the members, clears the progress text and notifies the popup.
			/// </summary>
			private void ReloadDataAndRepaint()
			{
				ReloadData();
				ProgressMessage.Value = string.Empty;
				OnChanged?.Invoke();
			}

			/// <summary>
			/// Repaints the members without rebuilding them, then clears the progress text and
			/// notifies the popup.
			/// </summary>
			private void RepaintPopupAndMembersPresenter()
			{
				FireRepaintMembersCollectionRequest();
				ProgressMessage.Value = string.Empty;
				OnChanged?.Invoke();
			}

			private void ReloadData()
			{
				// The toggled ids are captured before the rebuild and handed to the presenter
				// together with the new member list.
				var toggledMembers = ProjectMembersPresenter.GetToggledItemIds();
				var members = FormProjectMembersCollection(ClashTests.Value);
				ProjectMembersPresenter.ReloadData(members, toggledMembers);
			}

			private void FireRepaintMembersCollectionRequest()
			{
				ProjectMembersPresenter.Repaint();
			}

			/// <summary>
			/// Clears the tests, counters, pending requests and texts. When called from Dispose,
			/// the popup has already removed its handlers, so the resulting events do not reach the
			/// popup.
			/// </summary>
			private void Reset()
			{
				ClashTests.Value = null;
				numberOfTestsWaitingResponce = 0;
				
				Messages.Value = null;

				requestedClashTestPrivacy = null;
				membersWithRequestedRole = null;

				ProgressMessage.Value = string.Empty;
			}
			public void Dispose()
			{
				Reset();
				ProjectMembersPresenter.Dispose();

				ProjectTeamManager.Instance.OnTeamChanged -= RequestAdditionalDataAndReload;

				ProjectTeamManager.Instance.OnTeamUserChanged -= RequestAdditionalData;
				ProjectTeamManager.Instance.OnWasChanged -= RepaintPopupAndMembersPresenter;

				if (ClashesAPI.Instance != null)
					ClashesAPI.Instance.OnChangedTest -= ActualizeData;
			}
			#region Helpers
			/// <summary>
			/// Creates one ProjectMember per valid team user. Each member gets all editor entries
			/// for that email across the tests, plus the test count. Returns null when there is no
			/// team or the team is empty.
			/// </summary>
			private static IEnumerable<ProjectMember> FormProjectMembersCollection(IReadOnlyCollection<IClashesTest> clashTests)
			{
				var team = ProjectTeamManager.Instance?.ValidTeam;

				if (team == null || !team.Any())
					return null;

				var result = new List<ProjectMember>(ProjectTeamManager.Instance.Team.Count);

				var clashUsersCache = FormClashUsersCache(clashTests);

				foreach (var teamUser in team)
				{
					List<SClashesTestEditor> editors = null;
					clashUsersCache?.TryGetValue(teamUser.EMail, out editors);

					var member = new ProjectMember(teamUser, editors, clashTests.Count);
					result.Add(member);
				}

				return result;
			}
			/// <summary>
			/// Groups editor entries by email using the account email comparer. For example, a user
			/// who is an editor in two tests maps to a list of two entries. Returns null when there
			/// are no tests or no editors at all.
			/// </summary>
			private static IDictionary<string, List<SClashesTestEditor>> FormClashUsersCache(IReadOnlyCollection<IClashesTest> clashTests)
			{
				if (clashTests == null || clashTests.Count == 0)
					return null;

				var result = new Dictionary<string, List<SClashesTestEditor>>(AccountController.EmailEqualityComparer);

				foreach (var clashTest in clashTests)
				{
					if (clashTest.Editors == null)
						continue;

					foreach (var editor in clashTest.Editors)
					{
						List<SClashesTestEditor> found;
						if (result.TryGetValue(editor.Email, out found))
						{
							found.Add(editor);
						}
						else
						{
							result.Add(editor.Email, new List<SClashesTestEditor>() { editor });
						}
					}
				}

				if (result.Count <= 0)
					return null;

				return result;
			}

			/// <summary>
			/// Returns the first editor whose email matches. A null list or an empty email gives
			/// null.
			/// </summary>
			private static SClashesTestEditor? FindClashTestMember(IEnumerable<SClashesTestEditor> clashTestMembers, string email)
			{
				if (clashTestMembers == null || string.IsNullOrEmpty(email))
					return null;

				foreach (var member in clashTestMembers)
				{
					if (AccountController.EmailsAreEqual(member.Email, email))
						return member;
				}

				return null;
			}

			/// <summary>
			/// Linear search by GUID. A null list gives null.
			/// </summary>
			private static IClashesTest FindClashTest(IReadOnlyList<IClashesTest> clashTests, Guid clashTestId)
			{
				if (clashTests == null)
					return null;

				foreach (var clashTest in clashTests)
				{
					if (clashTest.GUID == clashTestId)
						return clashTest;
				}

				return null;
			}
			#endregion

			#region Rights Requesting methods
			/// <summary>
			/// Handler for a changed team user. The user argument is not used; the rights for the
			/// whole team are requested again.
			/// </summary>
			private void RequestAdditionalData(TeamUser member)
			{
				RequestAdditionalData();
				FireRepaintMembersCollectionRequest();
			}

			private void RequestAdditionalData()
			{
				// Fire-and-forget. The result arrives through the ProjectTeamManager events that
				// the constructor subscribed to.
				ProjectTeamManager.Instance.RequestTeamRightsAsync();
			}
			#endregion

			/// <summary>
			/// Returns early for Multiple, for an empty model, or when the requested privacy equals
			/// the current one. Progress text and the pending privacy are set before any request,
			/// so the popup becomes non-interactive right away. Only tests whose privacy differs
			/// are sent. After all responses, IsValid is false if the model was disposed meanwhile
			/// (ClashTests is null), and the method stops.
			/// </summary>
			public async void RequestChangePrivacyAsync(PrivacyEnum privacy)
			{
				if (privacy == PrivacyEnum.Multiple || !IsValid || privacy == ClashTestPrivacy)
					return;

				Messages.Value = null;

				int numberOfAffectedTests = ClashTests.Value.Count;
				ProgressMessage.Value = privacy == PrivacyEnum.Public
					? numberOfAffectedTests == 1 ? UserText.SettingTheTestPublic : UserText.SettingTestsPublic
					: numberOfAffectedTests == 1 ? UserText.SettingTheTestPrivate : UserText.SettingTestsPrivate;
				requestedClashTestPrivacy = privacy;

				// Debug builds wait one second before the requests are sent.
				if (Debug.isDebugBuild)
					await Task.Delay(1000);

				var changedTests = new List<IClashesTest>(numberOfAffectedTests);
				var tasks = new List<Task<ResultInfo>>(numberOfAffectedTests);
				foreach (var clashTest in ClashTests.Value)
				{
					var currentPrivacy = clashTest.IsPublic ? PrivacyEnum.Public : PrivacyEnum.Private;
					if (currentPrivacy == privacy)
						continue;

					tasks.Add(ClashesAPI.Instance.SetTestPublicAsync(ProjectHelperShared.ProjectOrAppCancellationToken, clashTest, privacy == PrivacyEnum.Public));
					changedTests.Add(clashTest);
				}

				// Example: three tests, two of them sent, and one request fails, so the counter
				// ends at 1 after the loop below. That one IsPublic notification is what clears
				// the request.
				numberOfTestsWaitingResponce = changedTests.Count;
				var results = await Task.WhenAll(tasks);
				if (!IsValid)
					return;

				Messages.Value = FormErrorMessageForChangePrivacyRequest(results, changedTests, numberOfAffectedTests, privacy);

				for (var i = 0; i < results.Length; i++)
				{
					// Failed requests and local tests are subtracted, so the counter keeps only
					// the tests whose confirmation is expected through ActualizeData.
					if (!results[i].IsOk || changedTests[i].IsLocal)
						numberOfTestsWaitingResponce--;
				}

				if (numberOfTestsWaitingResponce == 0)
				{
					requestedClashTestPrivacy = null;
					RepaintPopupAndMembersPresenter();
				}
			}

			#region Helpers
			/// <summary>
			/// Pairs responses with tests by index and returns null unless the counts match. A
			/// success message is added only when some tests succeeded and others failed. Each
			/// distinct failure code gets one error message, formatted with the reason and the test
			/// names. Returns null when no message was produced.
			/// </summary>
			private static IReadOnlyCollection<MessagesController.MessageData> FormErrorMessageForChangePrivacyRequest(IReadOnlyList<ResultInfo> responses, IReadOnlyList<IClashesTest> clashTests, int numberOfAffectedTests, PrivacyEnum requestedPrivacy)
			{
				if (responses == null || clashTests == null || responses.Count != clashTests.Count)
					return null;

				var (succeed, failed) = AnalizeResponses(responses, clashTests);

				var result = new List<MessagesController.MessageData>();
				// successed
				if (succeed.Count > 0 && failed.Count > 0)
				{
					string publicOrPrivate = requestedPrivacy == PrivacyEnum.Public ? UserText.TestsWereSetPublic : UserText.TestsWereSetPrivate;
					string tests = FormClashTestNames(succeed);
					var message = string.Format(publicOrPrivate, tests);

					result.Add(new MessagesController.MessageData(MessagesController.MessageTypeEnum.Success, message));
				}
				// failed
				if (failed.Count > 0)
				{
					// Singular or plural wording depends on the number of tests in the popup, not
					// on how many requests were actually sent.
					string publicOrPrivate = requestedPrivacy == PrivacyEnum.Public ? numberOfAffectedTests == 1 ? UserText.CantSetTheTestPublic : UserText.CantSetTheTestsPublic : numberOfAffectedTests == 1 ? UserText.CantSetTheTestPrivate : UserText.CantSetTheTestsPrivate;

					foreach (var fail in failed)
					{
						var reason = SkipContextBase.GetReason(fail.Key, string.Empty);
						var tests = FormClashTestNames(fail.Value);
						var message = string.Format(publicOrPrivate, reason, tests);

						result.Add(new MessagesController.MessageData(MessagesController.MessageTypeEnum.Error, message));
					}
				}

				return result?.Count > 0 ? result : null;
			}

			/// <summary>
			/// Pairs responses[i] with clashTests[i], so both lists must have the same length; the
			/// callers check this. Failures are grouped by result code, each with the tests that
			/// got that code.
			/// </summary>
			private static (IReadOnlyList<IClashesTest> succeed, IDictionary<Result, IList<IClashesTest>> failed) AnalizeResponses(IReadOnlyList<ResultInfo> responses, IReadOnlyList<IClashesTest> clashTests)
			{
				var succeed = new List<IClashesTest>();
				var errors = new Dictionary<Result, IList<IClashesTest>>();
				for (var i = 0; i < responses.Count; i++)
				{
					var resultInfo = responses[i];
					var clashTest = clashTests[i];

					if (resultInfo.IsOk)
					{
						succeed.Add(clashTest);
					}
					else
					{
						IList<IClashesTest> affectedClashTests;
						if (errors.TryGetValue(resultInfo.res, out affectedClashTests))
						{
							affectedClashTests.Add(clashTest);
						}
						else
						{
							affectedClashTests = new List<IClashesTest>() { clashTest };
							errors.Add(resultInfo.res, affectedClashTests);
						}
					}
				}

				return (succeed, errors);
			}

			private static IReadOnlyList<ResultInfo> GenerateRandomResponses(int numberOfClashTests)
			{
				var result = new List<ResultInfo>(numberOfClashTests);
				for (int i = 0; i < numberOfClashTests; i++)
				{
					var error = UnityEngine.Random.Range(0f, 1f) > 0.5f ? UnityEngine.Random.Range(-50, -3) : 0;
					result.Add(new ResultInfo((Result)error, null, null));
				}

				return result;
			}
			#endregion

			/// <summary>
			/// Counts the toggled members before dropping those who already have the role, and the
			/// progress text uses that count. For example, three toggled members where one is
			/// already an editor gives two changes, but the text says three. Returns early when
			/// nobody is left, after clearing the messages and the progress text.
			/// </summary>
			public async void RequestChangeRoles(ProjectMember.ClashTestRoleEnum role)
			{
				if (!IsValid)
					return;

				Messages.Value = null;
				ProgressMessage.Value = string.Empty;

				var toggledMembers = ProjectMembersPresenter.GetToggledItems();
				int numberOfAffectedMembers = toggledMembers?.Count ?? 0;
				toggledMembers?.RemoveAll(member => member.ClashTestRole == role);

				if (toggledMembers == null || toggledMembers.Count == 0)
					return;

				ProgressMessage.Value = string.Format(UserText.SettingRolesForMembers, numberOfAffectedMembers);
				membersWithRequestedRole = toggledMembers;

				int numberOfAffectedTests = ClashTests.Value.Count;
				var changedTests = new List<IClashesTest>(numberOfAffectedTests);
				var tasks = new List<Task<ResultInfo>>(numberOfAffectedTests);
				foreach (var clashTest in ClashTests.Value)
				{
					var currentEditors = clashTest.Editors;
					var newEditors = FormEditorsTakingPartInClashTest(currentEditors, toggledMembers, role);
					// FormEditorsTakingPartInClashTest returns either a new list or null, so equal
					// references mean both are null and the test is skipped. Otherwise the test is
					// sent only if the editor entries actually differ.
					if (ReferenceEquals(currentEditors, newEditors))
						continue;

					if (newEditors == null || currentEditors == null || !currentEditors.SequenceEqual(newEditors))
					{
						changedTests.Add(clashTest);
						tasks.Add(ClashesAPI.Instance.SetTestEditorsAsync(ProjectHelperShared.ProjectOrAppCancellationToken, clashTest, newEditors));
					}
				}

				// The counter is set before the debug delay and before the await.
				numberOfTestsWaitingResponce = changedTests.Count;

				if (Debug.isDebugBuild)
					await Task.Delay(1000);

				var results = await Task.WhenAll(tasks);
				if (!IsValid)
					return;

				Messages.Value = FormErrorMessageForChangeRolesRequest(results, changedTests, numberOfAffectedTests, numberOfAffectedMembers);

				for (var i = 0; i < results.Length; i++)
				{
					// As with privacy, failed requests and local tests do not wait for an Editors
					// notification.
					if (!results[i].IsOk || changedTests[i].IsLocal)
						numberOfTestsWaitingResponce--;
				}

				if (numberOfTestsWaitingResponce == 0)
				{
					membersWithRequestedRole = null;
					RepaintPopupAndMembersPresenter();
				}
			}

			#region Helpers
			private static List<SClashesTestEditor> ActualizeEdtorsForProjectMember(ProjectMember member, IReadOnlyList<IClashesTest> clashTests)
			{
				if (member == null || clashTests == null)
					return null;

				var result = new List<SClashesTestEditor>(clashTests.Count);
				foreach (var clashTest in clashTests)
				{
					var editor = FindClashTestMember(clashTest.Editors, member.Email);
					if (editor.HasValue)
						result.Add(editor.Value);
				}

				return result?.Count > 0 ? result : null;
			}

			/// <summary>
			/// Existing editors keep their order. Changed editors get permission 0 for
			/// CurrentTestAdministrator or 1 for any other role, and are dropped entirely for
			/// NoRights. Changed members who were not yet editors are appended. Example: [a:0, b:1]
			/// with b and c set to CurrentTestAdministrator gives [a:0, b:0, c:0]. An empty result
			/// becomes null.
			/// </summary>
			private static List<SClashesTestEditor> FormEditorsTakingPartInClashTest(IEnumerable<SClashesTestEditor> currentTestUsers, IReadOnlyCollection<ProjectMember> changedMembers, ProjectMember.ClashTestRoleEnum newRole)
			{
				var changedEmails = new HashSet<string>(AccountController.EmailEqualityComparer);
				foreach (var member in changedMembers)
					changedEmails.Add(member.Email);

				var result = new List<SClashesTestEditor>();
				if (currentTestUsers != null)
				{
					foreach (var editor in currentTestUsers)
					{
						var email = editor.Email;
						if (changedEmails.Contains(email))
						{
							// Removing the email here leaves only the members who still need to be
							// appended after the loop.
							changedEmails.Remove(email);
							if (newRole != ProjectMember.ClashTestRoleEnum.NoRights)
							{
								var permission = newRole == ProjectMember.ClashTestRoleEnum.CurrentTestAdministrator ? 0 : 1;
								result.Add(new SClashesTestEditor { Email = email, Permission = permission });
							}
						}
						else
						{
							result.Add(editor);
						}
					}
				}

				if (newRole != ProjectMember.ClashTestRoleEnum.NoRights)
				{
					foreach (var email in changedEmails)
					{
						var permission = newRole == ProjectMember.ClashTestRoleEnum.CurrentTestAdministrator ? 0 : 1;
						result.Add(new SClashesTestEditor { Email = email, Permission = permission });
					}
				}

				if (result.Count <= 0)
					return null;

				return result;
			}

			/// <summary>
			/// Unlike the privacy variant, a success message is added whenever any test succeeded.
			/// The multi-test success wording is used only when there were also failures. Each
			/// failure code gets its own error message, formatted with the member count, the reason
			/// and the test names.
			/// </summary>
			private static IReadOnlyCollection<MessagesController.MessageData> FormErrorMessageForChangeRolesRequest(IReadOnlyList<ResultInfo> responses, IReadOnlyList<IClashesTest> clashTests, int numberOfAffectedTests, int numberOfAffectedMembers)
			{
				if (responses == null || clashTests == null || responses.Count != clashTests.Count)
					return null;

				var (succeed, failed) = AnalizeResponses(responses, clashTests);

				var result = new List<MessagesController.MessageData>();
				// successed
				if (succeed.Count > 0)
				{
					string rolesWereSet = numberOfAffectedTests > 1 && failed.Count > 0 ? UserText.TestsRolesWereSetForMembers : UserText.RolesWereSetForMembers;
					string tests = FormClashTestNames(succeed);
					var message = string.Format(rolesWereSet, numberOfAffectedMembers, tests);

					result.Add(new MessagesController.MessageData(MessagesController.MessageTypeEnum.Success, message));
				}
				// failed
				if (failed.Count > 0)
				{
					string cantSetRoles = numberOfAffectedTests > 1 ? UserText.TestsCantSetRolesForMembers : UserText.CantSetRolesForMembers;

					foreach (var fail in failed)
					{
						var tests = FormClashTestNames(fail.Value);
						var reason = SkipContextBase.GetReason(fail.Key, string.Empty);
						var message = string.Format(cantSetRoles, numberOfAffectedMembers, reason, tests);

						result.Add(new MessagesController.MessageData(MessagesController.MessageTypeEnum.Error, message));
					}
				}

				return result?.Count > 0 ? result : null;
			}

			/// <summary>
			/// Names are quoted and joined by ListUtil. A null sequence gives an empty string.
			/// </summary>
			private static string FormClashTestNames(IEnumerable<IClashesTest> clashesTests)
			{
				if (clashesTests == null)
					return string.Empty;

				return ListUtil.FormStringWithQuotes(clashesTests.Select(c => c.Name));
			}
			#endregion
		}
	}
}
