/*
 * A tree of document folders in which each Presenter wraps one folder node. The presenter shows an
 * empty-folder icon when the folder has no children and passes on its view's double clicks. When
 * the tree inits a presenter, it subscribes that double click to toggle expansion. Every expansion
 * change is also written back to the folder's IsExpandedInTreeView flag.
 */
using aux;
using System;
using ui6;
using ui6.treeView;
using UnityEngine;

namespace documents.v2 {
	public class DocumentsTreeView : TreeView<DocumentsTreeView.Presenter, treeView.ElementView> {
		public class Presenter : PresenterBase {
			public DocumentFolderNode Folder { get; }
			public override string Name { get => Folder.Name; }
			protected override Sprite Icon {
				get {
					if (Folder.Children.IsNullOrEmpty()) {
						return view.IconEmptyFolder;
					}
					return view.IconFolder;
				}
			}
			/// <summary>
			/// Returns null while no view is bound, so callers must check the result before using
			/// it.
			/// </summary>
			public RectTransform ViewContainer {
				get {
					if (!IsViewExist) {
						return null;
					}
					return view.Container;
				}
			}

			public event Action OnDoubleClicked;

			public Presenter(DocumentFolderNode folder) : base(folder.Name) {
				Folder = folder;
			}

			public bool ContainsPoint(Vector2 screenPosition) {
				if (IsViewExist && RectTransformUtility.RectangleContainsScreenPoint(view.Container, screenPosition)) {
					return true;
				}
				return false;
			}

			protected override void SubscribeForView() {
				base.SubscribeForView();
				if (IsViewExist) {
					view.OnDoubleClicked += DoubleClickHandler;
				}
			}

			/// <summary>
			/// Mirrors SubscribeForView in reverse order: the handler is removed before the base
			/// unsubscription runs.
			/// </summary>
			protected override void UnsubscribeFromView() {
				if (IsViewExist) {
					view.OnDoubleClicked -= DoubleClickHandler;
				}
				base.UnsubscribeFromView();
			}

			private void DoubleClickHandler() {
				OnDoubleClicked?.Invoke();
			}
		}

		public CustomHeightListBuilder5 ListBuilder => listBuilder;

		public void RefreshPresentersView() {
			foreach (var presenter in presenters) {
				presenter.RefreshView();
			}
		}

		/// <summary>
		/// Double clicks also come through here, so the folder's stored flag follows every
		/// expansion change made through this override.
		/// </summary>
		public override void SetIsPresenterExpanded(Presenter presenter, bool value) {
			base.SetIsPresenterExpanded(presenter, value);
			presenter.Folder.IsExpandedInTreeView = value;
		}

		protected override void OnPresenterInited(Presenter presenter) {
			base.OnPresenterInited(presenter);
			presenter.OnDoubleClicked += () => SwitchPresenterExpandedState(presenter);
		}

		private void SwitchPresenterExpandedState(Presenter presenter) {
			SetIsPresenterExpanded(presenter, !presenter.IsExpanded);
		}
	}
}
