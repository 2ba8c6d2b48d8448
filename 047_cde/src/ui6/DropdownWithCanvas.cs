/*
 * Dropdown whose content sits on its own Canvas, enabled only while expanded, with optional
 * expand, collapse and toggle buttons that all flip the expanded state. The buttons are added to
 * the click rects LateUpdate checks, and the Interactable setter updates each of them before the
 * base collapses the dropdown on disable. The canvas rect and expanded flag are exposed through
 * IDropdownWithRectBlocker.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using aux;

namespace ui6
{
	public class DropdownWithCanvas: Dropdown, IDropdownWithRectBlocker
	{
		[Header("DropdownWithCanvas")]
		[SerializeField] Canvas dropdownCanvas;

		[Header("DropdownWithCanvas - Optional control buttons")]
		[SerializeField] Button expandBtn;
		[SerializeField] Button collapseBtn;
		[SerializeField] ToggleButton6 toggleBtn; 
		
		#region DropdownWithRect
		public RectTransform BlockerRt => dropdownCanvas.transform as RectTransform;
		public bool IsVisible => Expanded;
		#endregion

		protected virtual void Awake()
		{
			// Every optional button, expand and collapse alike, toggles rather than sets the
			// state.
			if(expandBtn != null)
				expandBtn.onClick.AddListener(ToggleExpanded);
			if (collapseBtn != null)
				collapseBtn.onClick.AddListener(ToggleExpanded);
			if(toggleBtn != null)
				toggleBtn.OnClick.AddListener(ToggleExpanded);

			// Under VR, the canvas's raycasters and sorting layer are adjusted through the
			// platform-specific singleton and VRManagerShared.
			if (VRManagerShared.Active)
			{
				SingletonShared<IPlatformSpecific>.Instance.ChangeCanvasRaycastersToVr(dropdownCanvas);
				VRManagerShared.FixSortingLayer(dropdownCanvas);				
			}
		}

		public override bool Expanded 
		{ 
			get => base.Expanded;
			set
			{
				// Compared before the base setter runs, because afterwards Expanded already holds
				// the new value.
				bool expandedChanged = Expanded != value;
				
				base.Expanded = value;
				// The canvas and toggle button are re-synced on every assignment, even an
				// unchanged one; the pixel-perfect refresh runs only when the dropdown has just
				// opened.
				dropdownCanvas.enabled = Expanded;

				if (expandedChanged && Expanded)
					HelperV5.HackRefreshCanvasPixelPerfect(dropdownCanvas.gameObject);
				
				if(toggleBtn != null)
					toggleBtn.SetState(Expanded);
			}
		}
		
		public override bool Interactable
		{
			set
			{
				if(expandBtn != null)
					expandBtn.interactable = value;

				if(collapseBtn != null)
					collapseBtn.interactable = value;

				if (toggleBtn != null)
					toggleBtn.SetInteractable(value);

				// Called last, so the buttons are already updated when a disable collapses the
				// dropdown.
				base.Interactable = value;
			}
		}

		void ToggleExpanded()
		{
			Expanded = !Expanded;
		}
		
		protected override List<RectTransform> BuildClickRects()
		{
			var rects = base.BuildClickRects();

			if(expandBtn != null)
				rects.Add(expandBtn.transform as RectTransform);
			if(collapseBtn != null)
				rects.Add(collapseBtn.transform as RectTransform);
			if (toggleBtn != null)
				rects.Add(toggleBtn.transform as RectTransform);

			return rects;
		}
	}
}
