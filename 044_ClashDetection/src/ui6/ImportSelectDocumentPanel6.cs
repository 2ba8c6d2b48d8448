/*
 * Wraps a sheet-selection list in a canvas that opens on Refresh and closes when the list reports
 * a final choice or when a click lands outside it. The Visible setter keeps canvas, list activity
 * and the outside-click listener in step, clears the list on hide, and reports each change through
 * OnVisibilityChanged.
 */
using aux;
using System.Collections.Generic;
using UnityEngine;

namespace ui6
{
	public class ImportSelectDocumentPanel6 : MonoBehaviour
	{
		[SerializeField]
		private Canvas canvas;
		[SerializeField]
		private ExternalClick5 externalClick;
		[SerializeField]
		private SelectSheetList list;

		private System.Action<SheetFilterWrapper> OnFinalChoise = null;

		public System.Action<bool> OnVisibilityChanged = null;

		void Awake()
		{
			this.list.Init();
			this.list.OnFinalChoise += this.HandleDone;

			// Outside clicks are ignored until the panel is first shown.
			this.externalClick.enabled = false;
			this.externalClick.OnExternalClick += () => { this.Visible = false; };
		}

		public void Refresh(List<SheetFilterWrapper> sheetsWrapped, SheetFilterWrapper sheet2Select, System.Action<SheetFilterWrapper> onFinalChoise)
		{
			this.OnFinalChoise = onFinalChoise;
			this.list.Refresh(sheetsWrapped, sheet2Select);
			this.Visible = true;
		}

		bool Visible
		{
			get => this.canvas.enabled;
			set
			{
				this.canvas.enabled = value;
				this.list.ToggleActive(value);
				this.externalClick.enabled = value;
				if (!value)
				{
					this.list.Clear();
				}
				this.OnVisibilityChanged?.Invoke(this.Visible);
			}
		}

		private void HandleDone(SheetFilterWrapper sheet)
		{
			// The panel is hidden and the list cleared before the stored callback receives the
			// chosen sheet.
			this.Visible = false;
			this.OnFinalChoise?.Invoke(sheet);
		}
	}
}
