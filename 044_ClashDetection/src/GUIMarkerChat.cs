/*
 * Shows the comment chat for one marker. It turns the marker's comments into message presenters,
 * merges them into groups keyed by comment GUID, applies the chat filters, shows a date on the
 * first message of each day, and keeps a per-marker draft of the input field in a stash. While the
 * panel is hidden, refreshes and newly added comments are recorded in `changeAccumulator` and
 * replayed once it becomes visible again. `Init` must run before `Refresh`, `Clear` or the comment
 * handlers, because those read `IsVisibleOnSceen`, `filterConnection` and `unreadCommentTracker`,
 * which only `Init` assigns. Coroutines run on `GUIMarkers.Instance` instead of on this component.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Chat;
using issue;
using aux;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.Pool;

using vim;
using input2;

using ralveto;

using markup;
using embedded_viewer;
using Object = UnityEngine.Object;

public class GUIMarkerChat : MonoBehaviour, iMarkerPanel, IChatItemsClickHandler, IToggleConsumer, IConsumer
{
	public event Action<ChatPastedTextureData, ChatData> OnTexturePasted;
	public event Action<ChatPastedTextureData, ChatData> OnTextureEdit;
	
	public event Action<vim.Marker.Comment> OnCommentClicked;
	public event Action<vim.Marker.MarkupsComment> OnMarkupsImageCommentClicked;
	
	public event Action<MarkerAttach> OnAttachClicked;
	public event Action<GUIMarkerChatCdeAttachClick> OnCdeAttachClicked;
	
	#region Serialized

	[SerializeField] private GUIMarkerChatFilters6 filters;
	[SerializeField] private ScrollRect scrollView;
	[SerializeField] private ChatMessageController6 messageController;
	[SerializeField] private GameObject blockArea;
	[SerializeField] private RectTransform mainBodyRT;
	[SerializeField] private ChatMessageBodyView messageBodyPrefab;

	[SerializeField] private ui6.CustomHeightListBuilder5 listBuilder;

	[Header("Pinned")]
	[SerializeField] private GameObject pinnedContainer;
	[SerializeField] private ui6.ToggleButton6 pinClickArea;
	[SerializeField] private Text pinCountCaption;

	#endregion
	
	#region Rt data
	
	private MarkerComponent markerComponent;

	[NonSerialized] public IAttachId attachIdToSelect;
	
	private MarkersHelper.eGoBackToChatModes chatType = MarkersHelper.eGoBackToChatModes.IssueTracker;
	
	private UnreadCommentTracker unreadCommentTracker;
	private CoroutineHolder _coroutinesHolder;
	private PinnedMessagesController pinnedMessagesController;
	private FilterConnection filterConnection;
	private IGetEventedProperty<bool> IsVisibleOnSceen;

	#endregion

	/// <summary>
	/// Built lazily around `GUIMarkers.Instance`, so the polling and scroll coroutines follow that
	/// object's lifetime, not this panel's.
	/// </summary>
	private CoroutineHolder coroutinesHolder
	{
		get
		{
			if (_coroutinesHolder == null)
			{
				var holder = GUIMarkers.Instance;
				_coroutinesHolder = new CoroutineHolder(holder.StartCoroutine, holder.StopCoroutine);
			}

			return _coroutinesHolder;
		}
	}
	
	/// <summary>
	/// Wraps start and stop delegates; if the start delegate is null, `StartCoroutine` returns null
	/// and nothing runs.
	/// </summary>
	public class CoroutineHolder
	{
		private Func<IEnumerator, Coroutine> crtStarter;
		private Action<string> crtStopper;

		public  Coroutine StartCoroutine(  IEnumerator e) => crtStarter?.Invoke(e);
		public  void StopCoroutine(  string name) => crtStopper?.Invoke(name);
		
		public CoroutineHolder(Func<IEnumerator, Coroutine> starter, Action<string> stopper)
		{
			crtStarter = starter;
			crtStopper = stopper;
		}
	}
	
	#region Unity methods

	private void Awake()
	{
		Markers2.Instance.OnPermissionsChanged += RefreshMessagesFieldVisibility;
		Markers2.Instance.OnLoadedProjectChanged += _ => RefreshMessagesFieldVisibility();
		
		pinnedMessagesController = new PinnedMessagesController(pinnedContainer, pinCountCaption);
		pinClickArea.OnClick.AddListener(() =>
		{
			Debug.LogError($"Not implemented :(");
		});

		messageMergeStrategy = new ChatMessageMergeStrategy(CreateMessageBody, guidToGroup);
	}

	#region IChatItemsClickHandler
	
	void IChatItemsClickHandler.HandleClick(vim.Marker.MarkupsComment markupCmnt)
	{
		OnMarkupsImageCommentClicked?.Invoke(markupCmnt);
	}

	/// <summary>
	/// `TryCreate` returns a nullable value, and the event fires only when an attachment could be
	/// built from this marker's data.
	/// </summary>
	void IChatItemsClickHandler.HandleClick(vim.Marker.AttachmentComment attach)
	{
		var has = MarkerAttach.TryCreate(markerComponent.data, attach);
		if (has != null)
		{
			OnAttachClicked?.Invoke(has.Value);
		}
	}

	void IChatItemsClickHandler.HandleClick(vim.Marker.DiffComment diff, vim.Marker.CDELink link)
	{
		if (markerComponent != null)
			OnCdeAttachClicked?.Invoke(new GUIMarkerChatCdeAttachClick(markerComponent.data, diff, link));
	}
	
	#endregion
	
	/// <summary>
	/// The visibility handler captures `FullRefresh` before calling `ApplyAccumulatedChanges`,
	/// because that call resets the flag. A pending full rebuild scrolls to the bottom itself, so
	/// the scroll to the selected attachment happens only when no rebuild was pending.
	/// </summary>
	public void Init(IGetEventedProperty<bool> IsVisibleOnSceen)
	{
		filterConnection = new FilterConnection(filters);
		this.IsVisibleOnSceen = IsVisibleOnSceen;
		
		messageController.OnSend += HandleSend;
		messageController.OnNeedAttachCDELinks += HandleNeedAttachCDELinks;
		messageController.OnTexturePasted += MessageController_OnTexturePasted;
		messageController.OnTextureEditPressed += MessageController_OnTextureEditPressed;
		
		IsVisibleOnSceen.OnChanged += (visible) =>
		{
			if (visible)
			{
				ReadComments();
				
				var shouldApplyScroll = !changeAccumulator.FullRefresh;
				ApplyAccumulatedChanges();
				
				if (shouldApplyScroll)
				{
					ScrollToAttach();
				}
			}
			
			// Runs on both show and hide, so the list builder and the input controller follow
			// visibility in either direction.
			listBuilder.IsActive = visible;
			messageController.SetIsVisible(visible);
		};

		unreadCommentTracker = new UnreadCommentTracker();
		RefreshMessagesFieldVisibility();
		coroutinesHolder.StartCoroutine(CheckToReadMessages());
		messageController.Init();
		
		// The builder is linked to the same `messages` list instance, so later additions reach it
		// once it is marked dirty or force-refreshed.
		listBuilder.LinkList(new ui6.ElementsHolderCustom<ChatMessageBodyPresenter>(messages));
	}

	public void SetChatType(MarkersHelper.eGoBackToChatModes chatType) => this.chatType = chatType;

	/// <summary>
	/// Attachments are added before the text, and the edit callback then receives whether editing
	/// was cancelled.
	/// </summary>
	public void FillInputData(ChatData inputData)
	{
		foreach(var attach in inputData.attaches)
			messageController.AddAttach(attach);
		messageController.SetText(inputData.text);
		inputData.EditCallback?.Invoke(inputData.IsEditingCanceled);
	}

	public void TakePhoto(bool autoSend, Action<bool> callback = null)
	{
		messageController.TakePhoto(autoSend, false, true, callback);
	}
	
	/// <summary>
	/// The input is cleared even when nobody handles the paste. In that case the texture is
	/// destroyed here, because no receiver took it.
	/// </summary>
	private void MessageController_OnTexturePasted(Texture2D texture)
	{
		var gsm = GetCurrentInputDataAndClearItWithoutDispose();
		if (OnTexturePasted != null && markerComponent != null)
		{
			OnTexturePasted.Invoke(new ChatPastedTextureData(markerComponent, new LocalTexture(texture)), gsm);
		}
		else
		{
			TextureHelper.DestroyTexture(texture);
		}
	}
	
	/// <summary>
	/// Records which attachment is being edited and what to do on cancel in the captured input
	/// data. The texture is destroyed when no handler or marker is present.
	/// </summary>
	private void MessageController_OnTextureEditPressed(ChatMessageController6.EditTextureData editData)
	{
		var gsm = GetCurrentInputDataAndClearItWithoutDispose();
		gsm.editedTextureIndex = editData.AttachIndex;
		gsm.EditCallback = editData.Callback;
		gsm.DeleteAttachOnCancel = editData.WillDeleteOnCancel;
		
		if (OnTextureEdit != null && markerComponent != null)
		{
			OnTextureEdit.Invoke(new ChatPastedTextureData(markerComponent, new LocalTexture(editData.Texture)), gsm);
		}
		else 
		{
			TextureHelper.DestroyTexture(editData.Texture);
		}		
	}

	public void ToggleBlock(bool blocked)
	{
		blockArea.SetActive(blocked);
	}

	/// <summary>
	/// Polls every 0.7 seconds for as long as the coroutine owner lives, and marks comments read
	/// only while the panel is visible and scrolled to the bottom.
	/// </summary>
	IEnumerator CheckToReadMessages()
	{
		float checkTime = 0.7f;
		while (true)
		{
			if (IsVisibleOnSceen.Value &&
			    IsAtTheBottomOfScroll())
				ReadComments();
			yield return new WaitForSeconds(checkTime);
		}
	}

	/// <summary>
	/// There are three paths. When hidden, it clears the chat and records a pending full refresh
	/// for `comp`. For the marker already shown, it only re-centres the selected attachment.
	/// Otherwise it clears and rebuilds. A null `comp` leaves the panel empty.
	/// </summary>
	public void Refresh(MarkerComponent comp, ClashPair? clashId)
	{
		if (!IsVisibleOnSceen.Value)
		{
			// `Clear` nulls `markerComponent`, so after a hidden refresh the later replay never
			// takes the same-marker shortcut.
			Clear();
			changeAccumulator.FullRefresh = true;
			changeAccumulator.Marker = comp;
			return;
		}
		
		if (markerComponent == comp)
		{
			ScrollToAttach();
			return;
		}

		Clear();

		if (comp != null)
		{
			markerComponent = comp;
			RefreshMessageField();
			BuildCommentsList();
			
			listBuilder.ForceRefresh();
			
			// Removing the handler before adding it keeps a single subscription across repeated
			// refreshes.
			MarkerChatFilterService.Instance.OnChanged -= HandleFiltersChanged;
			MarkerChatFilterService.Instance.OnChanged += HandleFiltersChanged;
			
			MarkerChatFilterService.Instance.Connect(filterConnection);
			
			ScrollToBottomDelayed();
		}
	}

	private void HandleFiltersChanged()
	{
		RunFilter();
	}

	/// <summary>
	/// After every presenter has been filtered, the list is rebuilt at once and the dates are
	/// recomputed over the visible messages. The view then jumps straight to the bottom, without
	/// waiting a frame.
	/// </summary>
	private void RunFilter()
	{
		foreach (var m in messages)
		{
			MarkerChatFilterService.RunFilter(m);
		}

		listBuilder.ForceRefresh();
		RefreshDateObjects();
		ScrollToBottom();
	}

	private void RefreshMessageField()
	{
		RefreshMessagesFieldVisibility();
		LoadInputDataFromStash();
	}

	/// <summary>
	/// One comment may convert into several presenters, which the merge strategy then groups. Date
	/// markers are computed directly only when no filter runs, since `RunFilter` already recomputes
	/// them.
	/// </summary>
	private void BuildCommentsList()
	{
		var comments = markerComponent.data.notNullComments();
		var bodies = comments
			.SelectMany(c => IssueChatHelper.Convert(markerComponent.data, c, this));
		
		foreach (var b in bodies)
		{
			AddMessage(b);
		}

		Markers2.Instance.SyncComments(markerComponent.data, ReadComments);
		
		if (MarkerChatFilterService.HasAnyFilter())
			RunFilter();
		else
			RefreshDateObjects();
	}
	
	/// <summary>
	/// The merge strategy receives both the list and the shared `guidToGroup` map, which this class
	/// later searches by comment GUID.
	/// </summary>
	private void AddMessage(IChatMessagePresenter message)
	{
		messageMergeStrategy.Merge(messages, message);

		if (message.IsPinned)
		{
			pinnedMessagesController.AddMessage(message.Comment);
		}

		listBuilder.SetDirty();
	}
	
	/// <summary>
	/// Comments for any marker other than the displayed one are ignored. While hidden, non-null
	/// comments are stored in a set, so repeats collapse until the panel is shown.
	/// </summary>
	public void HandleCurrentMarkerCommentsAdded(MarkerComponent marker, ICollection<vim.Marker.Comment> comments)
	{
		if (comments == null || comments.Any() == false || markerComponent != marker || markerComponent == null)
			return;

		if (IsVisibleOnSceen.Value == false)
		{
			changeAccumulator.AddedComments ??= new HashSet<vim.Marker.Comment>();
			foreach (var c in comments)
			{
				if (c != null)
					changeAccumulator.AddedComments.Add(c);
			}
			return;
		}
		
		RefreshMessagesFieldVisibility();
		
		// The pooled lists go back to `ListPool` when the method exits.
		using var _ = ListPool<vim.Marker.Comment>.Get(out var oldMessages);
		using var __ = ListPool<IChatMessagePresenter>.Get(out var newMessages);

		SeparateOldAndNewMessages(comments, oldMessages, newMessages);

		// Comments whose GUID already has a group are not added again; only their delivering
		// status is refreshed.
		foreach (var om in oldMessages)
		{
			if (guidToGroup.TryGetValue(om.GUID, out var cellGroup) == false)
			{
				Debug.LogError("Exception: Can't get presenter for old message");
				continue;
			}

			cellGroup.RefreshDeliveringStatus();
		}

		foreach (var nm in newMessages)
		{
			AddMessage(nm);
		}

		// The view follows new messages only when the user was already at the bottom, so reading
		// older messages is not interrupted.
		if (IsAtTheBottomOfScroll())
		{
			ScrollToBottomDelayed();
		}
		
		if (MarkerChatFilterService.HasAnyFilter())
			RunFilter();
		else
			RefreshDateObjects();
	}

	/// <summary>
	/// `ClearMessage` runs while `markerComponent` is still set, because saving the draft needs the
	/// marker's data as the stash key.
	/// </summary>
	public void Clear()
	{
		MarkerChatFilterService.Instance.OnChanged -= HandleFiltersChanged;
		MarkerChatFilterService.Instance.Disconnect(filterConnection);
		
		ClearMessage();
		ClearComments();
		unreadCommentTracker.Clear();

		markerComponent = null;

		pinnedMessagesController.Clear();

		guidToGroup.Clear();
	}

	#endregion

	#region Input field

	/// <summary>
	/// The draft text and attachments are stored per marker data, and `LoadInputDataFromStash`
	/// restores them when that marker is shown again.
	/// </summary>
	private void SaveInputDataToStash()
	{
		if (markerComponent != null)
		{
			string text = messageController.GetText();
			var gsm =  messageController.GetCurrentData();
			LSingleton<MarkersStash>.Instance.Save(markerComponent.data, text, gsm.attaches);
		}
	}

	/// <summary>
	/// Called only from `Refresh` after `markerComponent` has been assigned, so the marker is
	/// non-null here.
	/// </summary>
	private void LoadInputDataFromStash()
	{
		MarkersStash.Data data = LSingleton<MarkersStash>.Instance.Load(markerComponent.data);
		messageController.SetText(data.Text);
		if (data.Attaches?.Count > 0)
		{
			foreach (var a in data.Attaches)
			{
				messageController.AddAttach(a);
			}
		}
	}

	/// <summary>
	/// The input is hidden after clearing; `RefreshMessagesFieldVisibility` decides whether it
	/// returns.
	/// </summary>
	private void ClearMessage()
	{
		SaveInputDataToStash();
		messageController.Clear(true);
		messageController.gameObject.SetActive(false);
	}
	#endregion

	#region Comments

	private List<ChatMessageBodyPresenter> messages = new List<ChatMessageBodyPresenter>();
	private Dictionary<Guid, ChatMessageBodyPresenter> guidToGroup = new Dictionary<Guid, ChatMessageBodyPresenter>();
	
	/// <summary>
	/// Each presenter is released before the list is emptied. The content height and offset reset
	/// to 0, so the next marker starts at the top of an empty view.
	/// </summary>
	private void ClearComments()
	{
		foreach (var c in messages)
		{
			c.Release();
		}
		
		messages.Clear();
		scrollView.content.sizeDelta = new UnityEngine.Vector2(scrollView.content.sizeDelta.x, 0);
		scrollView.SetTopOffset(0);
	}

	#region AttachTap
	public void HandleCommentClicked(vim.Marker.Comment comment) => OnCommentClicked?.Invoke(comment);
	
	/// <summary>
	/// Opens the embedded viewer when a container can be built. Otherwise it falls back to the
	/// loading popup. Nothing happens when the attachment has no comment.
	/// </summary>
	public static void ShowAttachmentInEmbeddedOrExternalViewer(MarkerAttach data, IGoState exitState)
	{
		if (data.comment != null)
		{
			var viewerList = AttachmentsContainer.CreateIfValid(data.marker, data.comment);
			if (viewerList != null)
			{
				Controller.Instance.Show(viewerList, exitState);
			}
			else
			{
				LoadingPopupController.Instance.Load(data);
			}
		}
	}
	
	#endregion

	/// <summary>
	/// The marker, the input and the chat type are copied into locals before clearing, because the
	/// callback can run later, after these fields have changed. The chat is then reopened with the
	/// captured data.
	/// </summary>
	private void HandleNeedAttachCDELinks()
	{
		var saveMarkerComponent = markerComponent;
		var chatData = messageController.GetCurrentData(); //Get data before clear
		messageController.Clear(false);
		
		var cachedChatType = this.chatType;
		IssueChatHelper.TryAddCdeFilesToChat(chatData, () => 
			MarkersHelper.OpenIssueChat(saveMarkerComponent, chatData, cachedChatType));
	}
	
	/// <summary>
	/// The input is cleared before sending, so a failed send does not restore it. The filter
	/// connection is told about the comments before `TrySendData` runs.
	/// </summary>
	private void HandleSend()
	{
		if (markerComponent == null)
			return;
		
		var data = GetCurrentInputDataAndClearItWithoutDispose();

		using var _ = ListPool<VimCdeLinkData>.Get(out var cdeLinks);
		var comments = MarkersHelperShared.GetComments(data, cdeLinks, 
			out var markups, out var attaches, out var version, false);

		var cachedMarker = markerComponent.data;
		filterConnection.FireCommentsSendingEvent(cachedMarker, comments);
		if (IssueChatHelper.TrySendData(markerComponent, comments, cdeLinks, markups, attaches, version))
		{
			scrollView.SetBottomOffset(0);
			messageController.SetFocusOnText();
		}
	}

	private ChatData GetCurrentInputDataAndClearItWithoutDispose()
	{
		var data = messageController.GetCurrentData();
		messageController.Clear(false);
		return data;
	}
	#endregion

	#region IToggleConsumer

	bool IToggleConsumer.IsActive => IsVisibleOnSceen.Value;
	
	 /// <summary>
	 /// While the text field has focus, the four arrow keys are consumed here, so they move the
	 /// caret instead of reaching other input consumers.
	 /// </summary>
	 void IConsumer.Consume(IReusableData inputData)
	{
		if (messageController.isTextFocused())
		{
			inputData.ConsumeKey(KeyCode.DownArrow);
			inputData.ConsumeKey(KeyCode.UpArrow);
			
			inputData.ConsumeKey(KeyCode.LeftArrow);
			inputData.ConsumeKey(KeyCode.RightArrow);
		}
	}

	void IConsumer.Fill(Input2Log log)
	{
		log.Add("arrows consumed");
	}
	
	#endregion
	
	/// <summary>
	/// The input field is shown only for an existing marker whose data allows creating comments in
	/// a project that still permits changes. It is toggled only when its state actually differs.
	/// </summary>
	private void RefreshMessagesFieldVisibility()
	{
		var markers = Markers2.Instance;
		
		var canCreateComments = markerComponent != null &&
		                        markers.MarkerExists(markerComponent) &&
		                        MarkersHelperShared.IsEnabled(vim.Marker.OP.CreateComment, markerComponent.data) &&
		                        !LoadedProject.AllChangeOperationsDisabled();

		var visible = canCreateComments;
		if (messageController.gameObject.activeSelf != visible)
			messageController.gameObject.SetActive(visible);
	}

	#region Read
	
	/// <summary>
	/// Comments are marked read only while the panel is visible and no chat filter is active.
	/// </summary>
	private void ReadComments()
	{
		if (markerComponent != null &&
		    markerComponent.data.UnreadComments > 0 &&
		    IsVisibleOnSceen.Value &&
		    !MarkerChatFilterService.HasAnyFilter())
		{
			Markers2.Instance.ReadComments(markerComponent);          
		}
	}
	#endregion

	#region Scrolling
	
	private float lastScrollPos;
	private Coroutine repositionCoroutine;

	/// <summary>
	/// True when less than 10 units of content remain below the viewport. Example: content 1000,
	/// top offset 715 and viewport 280 give 1000 - 715 - 280 = 5, so this is the bottom; at offset
	/// 700 the result is 20, so it is not.
	/// </summary>
	private bool IsAtTheBottomOfScroll()
	{
		var pos = scrollView.TopOffset();
		return scrollView.content.rect.height - pos - GetDefaultMessagesContainerViewportHeight() < 10;
	}

	private float GetDefaultMessagesContainerViewportHeight()
	{
		return mainBodyRT.rect.height - 48 - 84;
	}
	
	#endregion
	
	#region Date
	
	/// <summary>
	/// Filtered groups are skipped. The first visible group always shows its date, and each later
	/// one shows it only when its local day-of-year or year differs from the previous visible
	/// group. Example: day 10 in two different years still counts as different.
	/// </summary>
	private void RefreshDateObjects()
	{
		ChatMessageBodyPresenter prev = null;

		foreach (var g in messages)
		{
			if (g.isFiltered)
				continue;

			if (prev == null)
				g.SetIsDateViewVisible(true);
			else
			{
				var prevCom = prev.CreatedAt.ToLocalTime();
				var localCom = g.CreatedAt.ToLocalTime();
				
				var isDifferent = prevCom.DayOfYear != localCom.DayOfYear ||
				                 prevCom.Year != localCom.Year;
				g.SetIsDateViewVisible(isDifferent);
			}
			
			prev = g;
		}

		listBuilder.SetDirty();
	}
	
	/// <summary>
	/// Waiting one frame lets the layout catch up before scrolling. Resetting the field allows the
	/// next delayed scroll to start.
	/// </summary>
	private IEnumerator ScrollToBottomNextFrame()
	{
		yield return null;
		scrollView.SetBottomOffset(0);
		repositionCoroutine = null;
	}

	/// <summary>
	/// Allows at most one pending delayed scroll; further requests are dropped until it finishes.
	/// </summary>
	private void ScrollToBottomDelayed()
	{
		if (repositionCoroutine != null) 
			return;
		repositionCoroutine = coroutinesHolder.StartCoroutine(ScrollToBottomNextFrame());
	}

	private void ScrollToBottom()
	{
		scrollView.SetBottomOffset(0);
	}
	
	#endregion

	/// <summary>
	/// Pinned comments are kept as a set of GUIDs, so a comment counts once however often it is
	/// added. The container is hidden when the count is 0, and the constructor applies that state
	/// at once.
	/// </summary>
	private class PinnedMessagesController
	{
		private GameObject pinnedContainer;
		private Text countCaption;
		private HashSet<Guid> pinnedMessages = new HashSet<Guid>();
		
		public PinnedMessagesController(GameObject container, Text caption)
		{
			pinnedContainer = container;
			countCaption = caption;
			Refresh();
		}

		public void AddMessage(vim.Marker.Comment comment)
		{
			pinnedMessages.Add(comment.GUID);
			Refresh();	
		}
		
		public void RemoveMessage(vim.Marker.Comment comment)
		{
			pinnedMessages.Remove(comment.GUID);
			Refresh();	
		}

		public void Clear()
		{
			pinnedMessages.Clear();
			Refresh();
		}

		private void Refresh()
		{
			pinnedContainer.SetActive(pinnedMessages.Count > 0);
			countCaption.text = pinnedMessages.Count.ToString();
		}
	}

	/// <summary>
	/// Hands the filter view to the filter service and raises an event with each batch of comments
	/// about to be sent.
	/// </summary>
	public class FilterConnection : MarkerChatFilterService.IConnection
	{
		public GUIMarkerChatFilters6 filterView { get; }

		public event Action<vim.Marker, List<vim.Marker.Comment>> OnCommentsSending;

		public FilterConnection(GUIMarkerChatFilters6
			filterView)
		{
			this.filterView = filterView;
		}

		public void FireCommentsSendingEvent(  vim.Marker marker, List<vim.Marker.Comment> comments)
		{
			OnCommentsSending?.Invoke(marker, comments);
		}
	}
	
	private ChangeAccumulator changeAccumulator = new ChangeAccumulator();
	
	/// <summary>
	/// Holds the work deferred while the panel is hidden. `Clear` empties the set but keeps the
	/// same instance for reuse.
	/// </summary>
	private class ChangeAccumulator
	{
		public bool FullRefresh;
		public MarkerComponent Marker;
		
		public HashSet<vim.Marker.Comment> AddedComments;

		public void Clear()
		{
			FullRefresh = false;
			Marker = null;
			AddedComments?.Clear();
		}
	}
	
	private ChatMessageMergeStrategy messageMergeStrategy;

	/// <summary>
	/// A pending full refresh runs first. Its `Clear` also empties `AddedComments`, because the
	/// rebuild already contains those comments, so the second branch then finds nothing to add.
	/// </summary>
	private void ApplyAccumulatedChanges()
	{
		if (changeAccumulator.FullRefresh)
		{
			Refresh(changeAccumulator.Marker, null);
			changeAccumulator.Clear();
		}

		if (changeAccumulator.AddedComments?.Count > 0)
		{
			HandleCurrentMarkerCommentsAdded(markerComponent, changeAccumulator.AddedComments);
			changeAccumulator.Clear();
		}
	}

	#region Attach To Select
	
	/// <summary>
	/// The selection is dropped when its comment GUID has no group. After a successful scroll it
	/// stays set, so a later same-marker `Refresh` centres it again.
	/// </summary>
	private void ScrollToAttach()
	{
		if (attachIdToSelect == null) return;
		if (markerComponent == null) return;
		if (attachIdToSelect.isThisIssue(markerComponent.data) == false) return;
		if (IsVisibleOnSceen.Value == false) return;
		if (guidToGroup.TryGetValue(attachIdToSelect.CommentGuid, out var comment) == false)
		{
			attachIdToSelect = null;
			return;
		}
		
		// The offset is the sum of the heights of the groups above, plus the attachment's position
		// inside its group, minus half the viewport. Example: heights 120 and 200, attachment at
		// 30 and viewport 400 give 120 + 200 + 30 - 200 = 150.
		float position = 0;
		foreach (var o in messages)
		{
			if (o == comment)
			{
				position += comment.GetAttachLocalPosition(attachIdToSelect, true);
				
				position -= scrollView.viewport.rect.height / 2;
				break;
			}

			position += o.height;
		}

		scrollView.SetTopOffset(position);
	}
	#endregion

	#region visual
	private ChatMessageBodyPresenter.Context chatMessageBodyContext;

	/// <summary>
	/// The presenter context is created once and shared by every group. A height change marks the
	/// list dirty, and a click forwards the group's first child comment, or does nothing when the
	/// group has no children.
	/// </summary>
	private ChatMessageBodyPresenter CreateMessageBody(IChatMessagePresenter attach)
	{
		if (chatMessageBodyContext == null)
		{
			chatMessageBodyContext = new ChatMessageBodyPresenter.Context
			{
				Prefab = messageBodyPrefab,
			};
		}

		var message = new ChatMessageBodyPresenter(attach, chatMessageBodyContext);
		message.OnHeightChanged += () => listBuilder.SetDirty();
		message.OnClicked += () =>
		{
			if(message.Children == null || message.Children.Count == 0)
				return;
				
			HandleCommentClicked(message.Children[0].Comment);
		};
		return message;
	}

	/// <summary>
	/// Binds the generic merge strategy to this chat's concrete group and item types without adding
	/// behaviour.
	/// </summary>
	private class ChatMessageMergeStrategy : ChatMessageMergeStrategy<ChatMessageBodyPresenter, IChatMessagePresenter>
	{
		public ChatMessageMergeStrategy(Func<IChatMessagePresenter, ChatMessageBodyPresenter> createGroupFunc, Dictionary<Guid, ChatMessageBodyPresenter> mapOfMessages) : base(createGroupFunc, mapOfMessages)
		{ }
	}

	#endregion
	
	/// <summary>
	/// GUIDs that already have a group go to `oldMessages`. Any other comment is converted,
	/// possibly into several presenters. Null entries are skipped.
	/// </summary>
	private void SeparateOldAndNewMessages(ICollection<vim.Marker.Comment> comments, List<vim.Marker.Comment> oldMessages, List<IChatMessagePresenter> newMessages)
	{
		if (comments.IsNullOrEmpty())
			return;

		foreach (var markerComment in comments)
		{
			if (markerComment == null)
				continue;
			
			if (guidToGroup.ContainsKey(markerComment.GUID))
			{
				oldMessages.Add(markerComment);
			}
			else
			{
				newMessages.AddRange(IssueChatHelper.Convert(markerComponent.data, markerComment, this));
			}
		}
	}
	
	/// <summary>
	/// Returns false and shows nothing when `issue` is null. Otherwise it shows a single-item
	/// markup viewer with no exit state.
	/// </summary>
	public static bool ShowMarkup360InEmbeddedOrExternalViewer(
		MarkerComponent issue, 
		IMarkupsPack vimMarkups, 
		vim.Marker.Comment comment,
		bool loadFromAttachment)
	{
		if (issue != null)
		{
			var viewerList = new SingleItemContainer(
				new MarkupViewerItem(
					new MarkupConfig(
						issue, 
						vimMarkups, 
						comment,
						loadFromAttachment
					)
				),
				false
			);
			Controller.Instance.Show(viewerList, null);
			return true;
		}

		return false;
	}

	/// <summary>
	/// Both the diff and the link must be present. If no valid container can be built, the link is
	/// opened through the loading popup instead.
	/// </summary>
	public static void ShowCdeAttachmentInEmbeddedOrExternalViewer(GUIMarkerChatCdeAttachClick data, IGoState exitState)
	{
		if (data.diff != null && data.cdeLink != null)
		{
			var viewerList = AttachmentsContainer.CreateIfValid(data.marker, data.diff, data.cdeLink);
			if (viewerList != null)
			{
				Controller.Instance.Show(viewerList, exitState);
			}
			else
			{
				LoadingPopupController.Instance.Load(data.cdeLink);
			}
		}
	}
}
