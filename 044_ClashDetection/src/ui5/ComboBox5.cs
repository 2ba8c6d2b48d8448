/*
 * Drop-down built on a Button and a RadioGroup5. The button toggles Expanded, choosing an item
 * collapses the list, and LateUpdate collapses it when a click lands outside both the group's
 * holder and the button. Expanded is stored as the enabled state of a Canvas on the group when one
 * exists, and otherwise as the group's active state. Each real change raises OnExpandedChanged,
 * and when VRManagerShared.Active is set, the item canvas is passed to ChangeCanvasRaycasterToVR
 * in Awake.
 */
using aux;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ui5
{
	[RequireComponent(typeof(Button))]
	public class ComboBox5 : MonoBehaviour
	{
		// Events
		public event Action<bool> OnExpandedChanged;

		// Fields
		protected Button expandButton;

		[SerializeField] private RadioGroup5 itemsGroup;
		private Canvas itemsCanvas;
		private RectTransform[] clickRects;

		// Properties
		private RectTransform[] ClickRects =>
			this.clickRects ?? (this.clickRects = new RectTransform[]
			{
				this.Items.Holder, this.expandButton.transform as RectTransform
			});

		public RadioGroup5 Items => this.itemsGroup;

		// Unity
		protected virtual void Awake()
		{
			this.expandButton = this.GetComponent<Button>();
			this.itemsCanvas = this.itemsGroup.GetComponent<Canvas>();
			if (VRManagerShared.Active)
				Singleton<VR_UI5Transform>.Instance.ChangeCanvasRaycasterToVR(this.itemsCanvas);
		}

		protected virtual void Start()
		{
			this.itemsGroup.OnItemWasClicked += id => { this.Expanded = false; };
			this.expandButton.onClick.AddListener(() => { this.Expanded = !this.Expanded; });
		}

		// Methods
		public bool Expanded
		{
			get => this.itemsCanvas != null ? this.itemsCanvas.enabled : this.itemsGroup.gameObject.activeSelf;
			set
			{
				// Because the current state is compared first, assigning the same value again
				// raises no event.
				if (this.Expanded == value)
					return;
				if (this.itemsCanvas != null)
					this.itemsCanvas.enabled = value;
				else
					this.itemsGroup.gameObject.SetActive(value);
				this.OnExpandedChanged?.Invoke(this.Expanded);
			}
		}

		protected virtual void LateUpdate()
		{
			// Outside clicks are checked only while the button is visible and the list is open.
			if (!UIHelper.IsVisible(this.expandButton) || !this.Expanded) return;
			if (UnityHelpersShared.CheckExternalClick(this.ClickRects))
				this.Expanded = false;
		}
	}
}
