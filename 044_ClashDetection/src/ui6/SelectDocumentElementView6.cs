/*
 * One row of a document list: the label shows a name, Toggle paints the background with
 * highlightedColor or white and remembers the state, and the button's single and double clicks are
 * re-raised as OnClick and OnDoubleClick for a presenter.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ui6
{
	public class SelectDocumentElementView6 : BaseView5, IViewToggleNameable
	{
		[SerializeField]
		private Image background;
		[SerializeField]
		private DoubleClickButton btn;
		[SerializeField]
		private Text label;
		[SerializeField]
		private Color highlightedColor;

		private bool state = false;

		public event Action OnClick;
		public event Action OnDoubleClick;

		void Awake()
		{
			this.btn.onClick.AddListener(this.FireClick);
			this.btn.onDoubleClick.AddListener(this.FireDoubleClick);
		}

		public void SetName(string name)
		{
			this.label.text = name;
		}

		public void Toggle(bool state)
		{
			this.state = state;
			this.background.color = state ? this.highlightedColor : Color.white;
		}

		public bool IsToggled => this.state;

		private void FireClick()
		{
			this.OnClick?.Invoke();
		}
		private void FireDoubleClick()
		{
			this.OnDoubleClick?.Invoke();
		}
	}
}
