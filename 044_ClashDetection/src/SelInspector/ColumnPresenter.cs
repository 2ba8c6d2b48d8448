/*
 * Wraps one header column view for an attribute. It takes its starting width from a shared width
 * dictionary, labels the view with the attribute's category and display name, and relays view
 * clicks as OnClick. Release unhooks the view and recycles it unless it is the main column.
 */
using UnityEngine;
using ralveto;
using ralveto.db;
using static SelectionInspector;

namespace SelInspector
{
	public class ColumnPresenter
	{
		public RectTransform RightBorderRT => View.rightBorderRT;
		public RectTransform RectTransform => View.rectTransform;
		public float Width { get; private set; }
		public float MinWidth => 70f;
		public SelectionInspectorElementHeaderColumn View { get; private set; }

		public AttribBase attrib;

		private ColumnsWidthDict widthDict;

		public event System.Action OnClick;
		public event System.Action OnWidthChanged;

		public ColumnPresenter(AttribBase att, ColumnsWidthDict wd, SelectionInspectorElementHeaderColumn _view) {
			attrib = att;
			widthDict = wd;
			View = _view;
			Width = GetWidth();
			Subscribe();
			RefreshVisual();
		}

		public void SetWidth(float width) {
			// The stored width is clamped to the minimum of 70, and the view gets the same value;
			// e.g. 50 keeps Width at 70 and the view receives 70.
			Width = Mathf.Max(MinWidth, width);
			// Raised before the view is updated, so handlers reading the view still see the old
			// width.
			OnWidthChanged?.Invoke();
			if (View != null)
			{
				View.Width = Width;
			}
		}

		public bool IsConsumeMouseByDrag(Vector2 mouse) {
			return View.IsConsumeMouseByDrag(mouse);
		}

		public void Release()
		{
			Unsubscribe();
			// The main column's view is only detached, not recycled. View is nulled, so SetWidth
			// skips the view afterwards.
			if (View.MainColumn == false)
			{
				View.Recycle();
			}
			View = null;
		}
		private void RefreshVisual() {
			string category = attrib.category_display_name;
			// The arrow prefix is shown before the attribute's display name, under its category
			// label.
			string descr = "→" + attrib.display_name;

			View.SetLabel(category, descr);
			View.Width = Width;
		}

		private void Subscribe() {
			View.OnClick += ClickHandler;
		}
		private void Unsubscribe() {
			View.OnClick -= ClickHandler;
		}

		private void ClickHandler() {
			OnClick?.Invoke();
		}

		/// <summary>
		/// Reads the stored width for this attribute from the dictionary rather than returning
		/// Width.
		/// </summary>
		public float GetWidth() {
			return widthDict.GetWidth(attrib);
		}
	}
}
