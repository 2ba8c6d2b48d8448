/*
 * Modal popup for picking a sheet: Show stores a callback, fills the list and sets VisibleProp,
 * and the change handler drives the canvas, list activity and clearing. A close through Cancel
 * passes null to the callback, while a final choice from the list passes the chosen sheet. As a
 * registered input blocker it marks all input data it is handed as consumed.
 */
using aux;
using input2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ui6
{
	public class PopupSelectDocumentPanel6 : MonoBehaviour, IToggleConsumer, IConsumer
	{
		[SerializeField]
		private Canvas canvas;
		[SerializeField]
		private GUIGesturesHandler5 gestureHandler;
		[SerializeField]
		private SelectSheetList list;
		[SerializeField]
		private Button btnCancel;

		/// <summary>
		/// The one record of visibility: VisibleProp_OnChanged reacts to it and
		/// IToggleConsumer.IsActive reads it.
		/// </summary>
		private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

		private System.Action<SheetFilterWrapper> OnFinalChoise = null;

		bool IToggleConsumer.IsActive => this.VisibleProp.Value;

		void Awake()
		{
			this.list.Init();
			this.list.OnFinalChoise += this.HandleDone;

			this.btnCancel.onClick.AddListener(this.CancelHandle);

			this.VisibleProp.OnChanged += this.VisibleProp_OnChanged;

			this.VisibleProp.RegisterUI5Msg();
			// Registered once in Awake, so the panel blocks input and gestures for its whole
			// lifetime, with IsActive telling whether it is open.
			Input2.Instance.RegisterBlocker(this);
			LSingleton<Panels3D>.Instance.AddGestureBlocker(this.gestureHandler);
		}

		public void Show(IEnumerable<SheetFilterWrapper> sheetsWrapped, SheetFilterWrapper sheet2Select, System.Action<SheetFilterWrapper> onFinalChoise)
		{
			this.OnFinalChoise = onFinalChoise;
			this.list.Refresh(sheetsWrapped, sheet2Select);
			this.VisibleProp.Value = true;
		}

		void CancelHandle()
		{
			// Hiding comes first, so the caller sees the panel closed when it gets null.
			this.VisibleProp.Value = false;
			this.OnFinalChoise?.Invoke(null);
		}

		void HandleDone(SheetFilterWrapper sheet)
		{
			this.VisibleProp.Value = false;
			this.OnFinalChoise?.Invoke(sheet);
		}

		private void VisibleProp_OnChanged(bool value)
		{
			this.canvas.enabled = value;
			this.list.ToggleActive(value);
			if (!value)
			{
				this.list.Clear();
			}
		}

		/// <summary>
		/// Swallows every piece of input data handed to this consumer.
		/// </summary>
		void IConsumer.Consume(IReusableData inputData)
		{
			inputData.ConsumeAllData();
		}

		void IConsumer.Fill(Input2Log log)
		{
		}

		public IGestureHandler GetBloker()
		{
			return this.gestureHandler;
		}
	}
}
