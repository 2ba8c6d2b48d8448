/*
 * View for a project item that passes status and gear clicks on as events. It draws the project
 * state from a ProjectInfoData adapter, and it also sets the tooltip, the status text and the
 * preview tint.
 */
using System;
using amazon.lib;
using application.logic;
using iGUI;
using ui.common;
using UnityEngine;
using UnityEngine.UI;
using Element = ui.common.Element;


namespace ui.screens.gallery.mvc
{
	[DAMkit]
	public sealed class ProjectElementView : GalleryElementView
	{
		[DAMkit(true)]
		[SerializeField] private MultistateButton statusElement;

		[DAMkit(true)]
		[SerializeField] private Element tooltipElement;

		[DAMkit(true), Space]
		[SerializeField] private Area gearElement;

        [DAMkit(Help = "Because our preview images (besides no-preview-available) have usually black background, render color should be white")]
        [SerializeField] private Color defaultPreviewColor = Color.white;

        public event Action OnStatusClicked;
		public event Action OnGearClicked;


		protected override void Awake()
		{
			base.Awake();

			statusElement.clickCallback += () => OnStatusClicked?.Invoke();
			gearElement.clickCallback += () => OnGearClicked?.Invoke();
		}

		public override void Reset()
		{
			base.Reset();

			statusElement.CurrentState = 0;

			OnStatusClicked = null;
			OnGearClicked = null;
		}

		public void Refresh(GalleryElementModel.VisualStateEnum state, ProjectInfoData adapter)
		{
			// Holder is set to state 2 for the loaded project, and it is not reset here otherwise.
			if (adapter.IsProjectLoaded)
			{
				Holder.CurrentState = 2;
			}
			// The status button is blocked unless an update is available.
			statusElement.Blocked = !adapter.IsUpdateAvailable;
			statusElement.CurrentState = StatusStyleState(state, adapter);
			var isV5 = adapter.item.IsV5Project();
			// The gear, which the model wires to the info popup, is enabled only for V5 projects.
			gearElement.enabled = isV5;
		}

		public void RefreshTooltip(string tooltip)
		{
			tooltipElement.Tooltip = tooltip;
		}

		public void RefreshStatus(string value)
		{
			statusElement.Title = value;
		}

		public override void Refresh(Texture preview)
		{
			base.Refresh(preview);

			previewElement.backgroundColor = preview != null ? Color.white : defaultPreviewColor;
		}

		/// <summary>
		/// Priority order is update available (3), then loaded (2), then highlighted (1), else 0,
		/// so a loaded project with an update shows 3.
		/// </summary>
		private static int StatusStyleState(GalleryElementModel.VisualStateEnum state, ProjectInfoData adapter)
		{
			if (adapter.IsUpdateAvailable) return 3;
			if (adapter.IsProjectLoaded) return 2;
			if (state.HasInt(GalleryElementModel.VisualStateEnum.Highlighted)) return 1;
			return 0;
		}
	}
}
