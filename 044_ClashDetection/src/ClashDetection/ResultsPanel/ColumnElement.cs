/*
 * Base MonoBehaviour for one cell in a results row. It holds the cell's RectTransform,
 * LayoutElement, optional right border and button state controller. Subclasses raise click,
 * right-click and double-click through the protected Fire methods, and react to width, recycle and
 * view-only changes through the virtual hooks. The owning row positions, sizes, selects and
 * releases cells through the public methods.
 */
using System;
using Localization;
using SelInspector;
using UnityEngine;
using UnityEngine.UI;

#pragma warning disable CS0649

namespace ClashDetection.ResultsPanel
{
	public abstract class ColumnElement : MonoBehaviour, IColumnElement
	{
		public event Action OnClicked;
		public event Action OnRightClicked;
		public event Action OnDoubleClicked;

		/// <summary>
		/// Reports the layout minimum width, which SetWidth does not change, because SetWidth
		/// resizes the RectTransform instead.
		/// </summary>
		public float Width => LayoutElement.minWidth;
		public GameObject GameObj => gameObject;
		
		private static readonly Color defaultRightBorderColor = new Color(0.8705882f, 0.8705882f, 0.8705882f);
		private static readonly Color selectedRightBorderColor = Color.white;
		
		protected int minWidth { get; private set; }

		[SerializeField]
		protected RectTransform RectTransform;

		[SerializeField]
		protected LayoutElement LayoutElement;
		
		[SerializeField]
		private ButtonStateController ButtonStateController;

		[SerializeField]
		private Image rightBorder;

		protected void FireDoubleClickEvent() => OnDoubleClicked?.Invoke();
		protected void FireRightClickEvent() => OnRightClicked?.Invoke();
		protected void FireClickEvent() => OnClicked?.Invoke();

		#region Public Methods

		public void SetIsActive(bool value)
		{
			if (gameObject.activeSelf != value)
				GameObj.SetActive(value);
		}

		/// <summary>
		/// The border is optional, so without it selection has no visual effect here; subclasses
		/// override to add their own.
		/// </summary>
		public virtual void SetIsSelected(bool value)
		{
			if (rightBorder != null)
				rightBorder.color = value ? selectedRightBorderColor : defaultRightBorderColor;
		}

		public void SetPosition(float x) => RectTransform.anchoredPosition = new Vector2(x, RectTransform.anchoredPosition.y);

		/// <summary>
		/// Returns the sibling index, meaning the order among the parent's children, not the x set
		/// by SetPosition.
		/// </summary>
		public int GetPosition() => RectTransform.GetSiblingIndex();

		/// <summary>
		/// Returns early when the width is unchanged, so OnWidthChangeHandler runs only on a real
		/// change.
		/// </summary>
		public void SetWidth(float value)
		{
			if (RectTransform.sizeDelta.x == value)
				return;
			RectTransform.sizeDelta = new Vector2(value, RectTransform.sizeDelta.y);
			OnWidthChangeHandler();
		}
		
		public void SetMinWidth(int value) => minWidth = value;

		/// <summary>
		/// BeforeRecycle runs first so subclasses can reset state before the object goes to
		/// Recycle.
		/// </summary>
		public void Release()
		{
			BeforeRecycle();
			this.Recycle(true);
		}

		public virtual ButtonStateController GetButtonStateController() => ButtonStateController;

		public virtual void BeforeRecycle()
		{}

		public virtual void OnWidthChangeHandler()
		{}
		
		public virtual void SetIsViewOnlyMode(bool value)
		{}
		#endregion
	}
}
