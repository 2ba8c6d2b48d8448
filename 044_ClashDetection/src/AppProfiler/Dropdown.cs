/*
 * Shows a pooled list of option rows in its own canvas, placed next to an opener rect or the
 * mouse. It closes on outside clicks, right click, outside scrolling, Escape or a row click.
 * SetOptions turns options into presenters and adds a separator wherever the group ID changes, and
 * RefreshPresentersView spawns their views and stacks them down the content rect. The recalcMySize
 * flag collects size requests; RefreshSize applies it on open and in LateUpdate by summing
 * heights, capping height and fitting width to the widest row. Each Show may carry a Connection,
 * whose handler runs on hide or when a later Show replaces it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using input2;
using UnityEngine;
using UnityEngine.EventSystems;
using ui6;

namespace AppProfiler
{
	public class Dropdown : MonoBehaviour, IToggleConsumer, IDropdownWithRectBlocker
	{
		/// <summary>
		/// Values of zero or below mean the height is capped by the screen safe area height
		/// instead.
		/// </summary>
		[SerializeField] float maxHeight = -1f;

		/// <summary>
		/// SetWidth floors the width at the larger of this and MINWIDTH, so values under 200 change
		/// nothing.
		/// </summary>
		[SerializeField] float minWidth = -1f;

		/// <summary>
		/// Caps the width fitted to rows; zero or below falls back to MAXWIDTH.
		/// </summary>
		[SerializeField] float maxWidth = 330;

		private const int MINWIDTH = 200;
		private const int MAXWIDTH = 330;

		[SerializeField] DropdownElementBase dropdownButtonPrefab;
		[SerializeField] DropdownElementBase dropdownHeaderPrefab;
		[SerializeField] protected RectTransform content;
		[SerializeField] GameObject lineObject;
		[SerializeField] Canvas canvas;
		public RectTransform rectTransform;
		/// <summary>
		/// Sum of unfiltered presenter heights and active component heights, written by
		/// UpdateMySize and read by RecalcSizeByMaxSize.
		/// </summary>
		float contentHeight;

		[SerializeField] RectOffset borderSize;
		[SerializeField] RectTransform safeArea;

		[Header("Additional options")]
		[SerializeField] bool openOnTop;

		[Header("Visual")]
		[SerializeField] UnityEngine.UI.Text currentValueText;

		public DropdownElementBase HeaderPrefab => dropdownHeaderPrefab;

		protected EventedProperty<bool> isVisible = new(false);

		public IGetEventedProperty<bool> IsVisible => isVisible;

		public RectTransform LastClickedElement { get; private set; }

		/// <summary>
		/// Shared by reference with every component through Init, so components see the same rows
		/// the dropdown positions.
		/// </summary>
		protected List<IDropdownElement> presenters = new();

		private DropdownButton openedByDropdownButton;
		private RectTransform openerRT;
		public RectTransform OpenerRT => openerRT;

		public RectTransform BlockerRt => rectTransform;

		bool IDropdownWithRectBlocker.IsVisible => isVisible.Value;

		private ConnectionContainer connectionContainer = new();

		/// <summary>
		/// Set by DropdownButton to keep a width it assigned; Hide clears it, so the lock lasts one
		/// opening.
		/// </summary>
		bool blockRecalcWidth;

		/// <summary>
		/// Frame of the last Show; Hide does nothing during that frame, so input in the same frame,
		/// such as the click that opened it, cannot close it again.
		/// </summary>
		private int openedAtFrame = 0;

		public bool IsActive => isVisible.Value;

		public UnityEngine.Canvas GetCanvas()
		{
			return canvas;
		}

		protected virtual void Awake()
		{
			// Awake needs a RectTransform on this object; the starting width is raised to at least
			// 200.
			rectTransform = transform as RectTransform;

			SetWidth(Mathf.Max(MINWIDTH, rectTransform.rect.width));

			if (canvas == null)
				canvas = GetComponent<Canvas>();

			if (VRManagerShared.Active)
				aux.Singleton<VR_UI5Transform>.Instance.ChangeCanvasRaycasterToVR(canvas);

			// Each component gets the shared presenter list; its size requests only mark the
			// dropdown dirty, and its list changes go to the other components before the rows are
			// restacked.
			foreach (var c in components)
			{
				var local = c;
				c.Init(this, presenters);

				c.OnRefreshContentSizeRequested += () =>
				{
					recalcMySize = true;
				};

				c.OnPresentersListChanged += () =>
				{
					ComponentChangePresentersHandler(local);
				};
			}

			// Visibility only toggles canvas.enabled; the GameObject stays active, so LateUpdate
			// keeps running and checks IsVisible itself.
			isVisible.SetHandlerAndCall(value =>
			{
				canvas.enabled = value;
			});
		}

		[SerializeField] List<DropdownComponent> components = new();

		void LateUpdate()
		{
			if (IsVisible.Value)
			{
				// A left press outside both the dropdown and its active opener closes it; presses
				// on the opener are ignored here.
				if (Input.GetMouseButtonDown(0) && !AreBodyOrDropdownButtonContainsCursor())
					Hide();

				if (Input.GetMouseButton(1))
					Hide();

				// Scrolling outside the dropdown closes it, while scrolling over it leaves it
				// open.
				if (Input.mouseScrollDelta.y != 0 &&
					!rectTransform.RectangleContainsScreenPoint(Input.mousePosition))
					Hide();

				// Size changes requested while open are applied at most once per frame here.
				if (recalcMySize)
					RefreshSize();
			}
		}

		private bool AreBodyOrDropdownButtonContainsCursor()
		{
			Vector3 inputPosition = Input.mousePosition;

			// In VR the mouse position is raycast through the EventSystem; only hits on the
			// dropdown's own GameObject or the active opener's GameObject count, not hits on their
			// children.
			if (VRManagerShared.Active)
			{
				EventSystem eventSystem = EventSystem.current;
				var pointerEventData = new PointerEventData(eventSystem)
				{
					pointerId = -1,
					position = inputPosition,
					delta = Vector2.zero,
					button = PointerEventData.InputButton.Left,
				};

				var results = new List<RaycastResult>();
				eventSystem.RaycastAll(pointerEventData, results);

				return results.Any(item => 
					item.gameObject == gameObject 
					|| (
						openerRT != null 
						&& openerRT.gameObject.activeInHierarchy
						&& item.gameObject == openerRT.gameObject
						)
				);
			}

			// Otherwise a screen-rect test is made against the dropdown and, when it is active in
			// the hierarchy, the opener.
			var dropdownContainsInput = rectTransform.RectangleContainsScreenPoint(inputPosition);
			var openerContainsInput = openerRT != null && openerRT.gameObject.activeInHierarchy &&
									  openerRT.RectangleContainsScreenPoint(inputPosition);

			var dropdownAreaContainsMouse =
				dropdownContainsInput || openerContainsInput;

			return dropdownAreaContainsMouse;
		}

		/// <summary> Openned by UI button. Works by UnitytEvent only. </summary>

		public void OpenByDropdownButton(DropdownButton btn)
		{
			if (btn != null)
			{
				switch (btn.Type)
				{
					case DropdownButton.ButtonTypeEnum.Square:
						OpenBySquareButton(btn.DropdownAnchor);
						break;

					case DropdownButton.ButtonTypeEnum.Rectangle:
						OpenByRectangleButton(btn.DropdownAnchor);
						break;
				}

				// Stored after opening because Show calls ReleaseOpenedBy, which would otherwise
				// clear this button and send it OnDropdownClosed at once.
				openedByDropdownButton = btn;
				openedByDropdownButton.OnDropdownOpened();
				// Replaces the anchor rect set by the Open call, so outside-click checks use the
				// button itself.
				openerRT = btn.RectTransform;
			}
		}

		public void SetSizeDirty()
		{
			recalcMySize = true;
		}

		public void OpenByRectWithoutOffsets(RectTransform rect, Connection connection = null)
		{
			// Each Open method refreshes size first so DropdownOpener places a rect of current
			// size, then shows, then records the opener; Show clears openerRT, so that assignment
			// must come last.
			RefreshSize();

			DropdownOpener.UpdatePositionByContextmenuButton(rectTransform, safeArea, rect, 2, 0);

			Show(connection);

			openerRT = rect;
		}

		public void OpenBySquareButton(RectTransform btnRT, bool updatePosition = true, Connection connection = null)
		{
			RefreshSize();

			// With updatePosition false the dropdown opens where it already is.
			if (updatePosition)
			{
				if (openOnTop)
					DropdownOpener.UpdatePositionBySquareButtonPreferTop(rectTransform, btnRT, safeArea, 2, 0);
				else
					DropdownOpener.UpdatePositionBySquareButton(rectTransform, btnRT, safeArea, 2, 0);
			}

			Show(connection);

			openerRT = btnRT;
		}

		public void OpenByRectangleButton(RectTransform btnRT, Connection connection = null)
		{
			RefreshSize();

			if (openOnTop)
				DropdownOpener.UpdatePositionByRectButtonPreferTop(rectTransform, btnRT, safeArea, 2, 0);
			else
				DropdownOpener.UpdatePositionByRectButtonPreferBottom(rectTransform, btnRT, safeArea, 2, 0);

			Show(connection);

			openerRT = btnRT;
		}

		public void OpenByMouse(Connection connection = null)
		{
			RefreshSize();

			DropdownOpener.UpdatePositionByMouse(rectTransform, safeArea, 2, 0);

			Show(connection);

			// With no opener, only the dropdown's own rect counts as inside for outside-click
			// checks.
			openerRT = null;
		}

		public void SetBlockWidthRecalc(bool value)
		{
			blockRecalcWidth = value;
		}

		bool recalcMySize;

		void RefreshSize()
		{
			// Does nothing unless something marked the size dirty.
			if (recalcMySize)
				UpdateResize();
		}

		protected virtual void UpdateResize()
		{
			// UpdateMySize must run first because RecalcSizeByMaxSize reads the contentHeight it
			// writes; width is fitted last from the presenters' preferred widths.
			UpdateMySize();

			recalcMySize = false;
			RecalcSizeByMaxSize();
			RecalcWidth();
		}

		protected virtual void Show(Connection connection)
		{
			HelperV5.HackRefreshCanvasPixelPerfect(gameObject);

			// Notifies any earlier opener button that its dropdown closed and forgets the opener.
			ReleaseOpenedBy();

			openedAtFrame = Time.frameCount;

			isVisible.Value = true;
			// Components open before views are spawned and stacked; the new connection then
			// replaces the previous one, whose close handler runs.
			components.ForEach(c => c.OnOpen());
			RefreshPresentersView();

			connectionContainer.SetConnection(connection);
		}

		public void SetWidth(float width)
		{
			// The floor is the larger of 200 and minWidth: with minWidth -1 it is 200, so 150
			// becomes 200 while 260 stays 260.
			var curMIN = Mathf.Max(MINWIDTH, minWidth);
			if (curMIN > 0f)
			{
				if(curMIN > width)
					width = curMIN;
			}

			var size = rectTransform.sizeDelta;
			size.x = width;
			rectTransform.sizeDelta = size;
		}

		public void SetOptions(List<DropdownOptions> options)
		{
			// Old rows return their views to the pool and are dropped before the new list is
			// built.
			ClearPrevOptions();

			int prevGroupID = 0;

			for (var i = 0; i < options.Count; i++)
			{
				// A separator goes between neighbours with different group IDs: IDs 0, 0, 1, 0
				// give separators before the third and fourth options.
				if (i != 0 && prevGroupID != options[i].GroupID)
					AddLine();

				prevGroupID = options[i].GroupID;

				var pf = options[i].pfButton == null ? dropdownButtonPrefab : options[i].pfButton;

				DropdownElementPresenter presenter = new DropdownElementPresenter(pf, options[i]);
				// Captures this iteration's presenter, so each row reports itself.
				presenter.OnClicked += () => ElementClickedHandler(presenter);
				presenters.Add(presenter);
			}

			PresentersChangedHandler();
			// Size is recomputed on the next open or visible frame.
			recalcMySize = true;
		}

		void AddLine()
		{
			// Separators use lineObject as their template with a fixed height of 11.
			var lineSeparatorPresenter = new DropdownSeparatorPresenter(lineObject.transform as RectTransform, 11f);
			presenters.Add(lineSeparatorPresenter);
			recalcMySize = true;
		}

		void ClearPrevOptions()
		{
			foreach (IDropdownElement item in presenters)
			{
				item.Release();
			}
			presenters.Clear();
			recalcMySize = true;
		}

		void ElementClickedHandler(DropdownElementPresenter presenter)
		{
			// Captured before Hide returns the view to the pool.
			LastClickedElement = presenter.GetClickContent();

			presenter.Option.Invoke();
			// The option's name becomes the shown current value when a value text is assigned.
			SetCurrentValueText(presenter.Option.Name);
			Hide();
		}

		public void SetCurrentValueText(string text)
		{
			if (currentValueText != null)
				currentValueText.text = text;
		}

		void UpdateMySize()
		{
			float height = 0;

			foreach (var presenter in presenters)
			{
				// Every presenter must implement IFilterable and IHasHeight or these casts throw;
				// filtered rows add no height.
				if (((IFilterable)presenter).isFiltered) continue;

				height += ((IHasHeight)presenter).height;
			}

			foreach (var component in components)
			{
				if (component.IsActive)
					height += component.height;
			}

			contentHeight = height;
			ChangeHeightOfContent(height);
		}

		protected virtual void ChangeHeightOfContent(float height)
		{
		}

		public void Hide()
		{
			// Ignored in the frame the dropdown was shown.
			if(openedAtFrame != Time.frameCount)
			{
				ReleaseOpenedBy();

				isVisible.Value = false;

				components.ForEach(c => c.OnClose());
				// Views go back to the pool but presenters stay, so the next Show spawns them
				// again from the same options.
				foreach (IDropdownElement item in presenters)
				{
					item.Release();
				}

				blockRecalcWidth = false;

				// Runs the close handler of the connection passed to Show, if there was one.
				connectionContainer.CloseLastConnection();
			}
		}

		private void ReleaseOpenedBy()
		{
			if (openedByDropdownButton != null)
			{
				// The field is cleared before the callback, so a nested Hide or Show during
				// OnDropdownClosed finds no button to notify again.
				var o = openedByDropdownButton;
				openedByDropdownButton = null;
				o.OnDropdownClosed();
			}

			openerRT = null;
		}

		void RecalcWidth()
		{
			if (blockRecalcWidth)
				return;

			// Width is the widest row, at least 200 and at most GetMaxWidth: rows of 150 and 260
			// give 260, so the rect becomes 262 and rows get 260; a 400 row is cut to 330 by
			// default.
			float targetWidth = MINWIDTH;

			foreach (var presenter in presenters)
			{
				var width = presenter.GetPreferredWidth();
				targetWidth = Mathf.Max(width, targetWidth);
			}

			targetWidth = Mathf.Min(GetMaxWidth(), targetWidth);

			SetWidth(targetWidth + 2);

			foreach (var presenter in presenters)
			{
				presenter.SetWidth(targetWidth);
			}
		}

		float GetMaxWidth()
		{
			// Zero or negative means the default 330.
			if (maxWidth <= 0)
				return MAXWIDTH;

			return maxWidth;
		}

		void RecalcSizeByMaxSize()
		{
			// Example: content 240 with borders 4 and 4 needs 248; with maxHeight 200 the rect
			// height is 200, and with maxHeight -1 the safe area height is the cap.
			var targetHeight = contentHeight + borderSize.top + borderSize.bottom;
			var maxHeight = this.maxHeight <= 0 ? DropdownHelper.GetScreenSafeArea().height : this.maxHeight;
			float height = Mathf.Min(targetHeight, maxHeight);

			var size = rectTransform.sizeDelta;
			size.y = height;
			rectTransform.sizeDelta = size;
		}

		void PresentersChangedHandler()
		{
			components.ForEach(c => c.PresentersChangedHandler());
			RefreshPresentersView();
		}

		void ComponentChangePresentersHandler(DropdownComponent component)
		{
			// The component that raised the change is skipped.
			foreach (var c in components)
			{
				if (c != component)
					c.PresentersChangedHandler();
			}

			RefreshPresentersView();
		}

		protected virtual void RefreshPresentersView()
		{
			// Rows are stacked top down: with element height h, an element, a separator and an
			// element get y 0, h and h+11. Create only spawns views that are missing.
			float targetY = 0;
			foreach (var item in presenters)
			{
				item.Create(content);
				item.SetPosition(0, targetY);
				targetY += ((IHasHeight)item).height;
			}
		}

		private List<TriggerData> triggers;

		private void InitHotkeys()
		{
			if (triggers != null)
				return;

			triggers = new List<TriggerData>
			{
				new("Close", Hide, new HotKeyConfig(KeyCode.Escape))
			};
		}

		public void Consume(IReusableData inputData)
		{
			if (!IsActive)
				return;

			InitHotkeys();

			Strategy.Consume(inputData, triggers);

			// After the Escape trigger is checked, all remaining input is consumed, so nothing
			// behind an open dropdown receives it.
			inputData.ConsumeAllData();
		}

		public void Fill(Input2Log log)
		{
			if (IsActive)
				UIHelperShared.Fill(log, triggers, logTabs: true);
		}

		private class ConnectionContainer
		{
			/// <summary>
			/// At most one connection is held; setting another closes the current one first.
			/// </summary>
			private Connection currentConnection;

			public void SetConnection(Connection connection)
			{
				if (currentConnection != null)
					currentConnection.Close();

				currentConnection = connection;
			}

			public void CloseLastConnection()
			{
				SetConnection(null);
			}
		}

		public class Connection
		{
			private System.Action closeHandler;

			public Connection(System.Action closeHandler)
			{
				this.closeHandler = closeHandler;
			}

			public void Close()
			{
				closeHandler?.Invoke();
			}
		}
	}
}
