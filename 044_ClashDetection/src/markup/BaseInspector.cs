/*
 * Base for markup inspector panels. Awake takes the Area on the same GameObject as holder, whose
 * enabled state is the panel's visibility, and refreshes on its enable callback. It also wires the
 * close and delete buttons to OnWantsToBeClosed and OnDelete and builds the Delete and Escape
 * hotkeys. As an input consumer, the panel counts as active only while visible.
 */
using input2;
using System;
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using ui.common;

namespace markup {
	public class BaseInspector : MonoBehaviour, IInspector, IToggleConsumer {
		/// <summary>
		/// Empty default handlers let these events be invoked without a null check.
		/// </summary>
		public event Action OnWantsToBeClosed = () => { };
		public event Action OnDelete = () => { };

		[SerializeField] protected Element deleteSection, deleteTopBorder, delete, close;

		protected Area holder;

		public virtual IInspectorModel Model { get; set; }
		public virtual bool IsVisible { get => this.holder.enabled; set { this.holder.setEnabled(value); } }

		protected virtual void Awake() {
			this.holder = this.GetComponent<Area>();
			this.holder.enableCallback += (e) => {
				this.Refresh();
			};
			this.close.clickCallback += () => {
				this.FireOnWantsToBeClosed();
			};
			this.delete.clickCallback += () => {
				this.FireOnDelete();
			};

			this.InitHotkeys();
		}

		public virtual void Show(IInspectorModel model, bool dummyInspector) {
			this.Model = model;

			var prevVisibility = this.IsVisible;
			// A null model hides the panel. Refresh runs here only when the panel was visible and
			// stays visible; other cases are left to the holder's enable callback set in Awake.
			this.IsVisible = this.Model != null;
			if (prevVisibility == this.IsVisible && this.IsVisible)
				this.Refresh();

			// Dummy inspectors hide the delete section.
			this.deleteSection.setEnabled(!dummyInspector);
		}
		public void ForceRefresh() {
			this.Refresh();
		}

		#region IToggleConsumer

		bool IToggleConsumer.IsActive => this.IsVisible;

		void IConsumer.Consume(IReusableData inputData) {
			Strategy.Consume(inputData, triggers);
		}

		void IConsumer.Fill(Input2Log log) {
			log.Add(name);
			UIHelperShared.Fill(log, triggers, true);
		}

		#endregion

		private void InitHotkeys() {
			this.triggers = new List<TriggerData>() {
				this.delete.Generate(new HotKeyConfig(KeyCode.Delete)),
				this.close.Generate(new HotKeyConfig(KeyCode.Escape)),
			};
		}

		protected virtual void Refresh() {
		}

		public virtual List<iGUIElement> GetComboboxes() {
			return new List<iGUIElement>();
		}

		protected void ToogleDeletePassive(bool isBlocked) {
			this.deleteTopBorder.Passive = isBlocked;
			this.delete.Passive = isBlocked;
		}

		private void FireOnWantsToBeClosed() {
			this.OnWantsToBeClosed();
		}
		private void FireOnDelete() {
			this.OnDelete();
		}

		/// <summary>
		/// Built in Awake by InitHotkeys and used by Consume and Fill.
		/// </summary>
		private List<TriggerData> triggers;
	}
}
