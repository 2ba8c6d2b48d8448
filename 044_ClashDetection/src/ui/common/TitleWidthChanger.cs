/*
 * Sets an Element's width to fit its localized title, and fits it again whenever the element
 * reports a new localized title.
 */
namespace ui.common
{
	using iGUI;
	using UnityEngine;

	[ExecuteInEditMode]
	[RequireComponent(typeof(Element))]
	public class TitleWidthChanger : MonoBehaviour
	{
		[SerializeField]
		private float borders = 0f;
		[SerializeField]
		private float maxWidth = 0f;
		[SerializeField]
		private bool refreshParent = false;
		[SerializeField]
		private Element alignReference = null;

		private GUIContent content;
		private Element holder = null;

		protected virtual void Awake()
		{
			holder = GetComponent<Element>();
			content = new GUIContent();
		}

		protected virtual void Start()
		{
			Refresh(holder.LocalazedText);
		}

		protected virtual void OnEnable()
		{
			if (holder == null)
			{
				holder = GetComponent<Element>();
			}

			holder.OnLocalizedTitleWasChanged += Refresh;
		}

		protected virtual void OnDisable()
		{
			holder.OnLocalizedTitleWasChanged -= Refresh;
		}

		protected virtual void Refresh(string text)
		{
			content.text = text;

			// Example: text 80 wide, margins 5 and 5, and borders 4 give 98; a visible reference
			// 120 wide raises it to 120, and a maxWidth of 110 caps it at 110. A maxWidth of 0 or
			// less means no cap.
			float preferedWidth = holder.Style.CalcSize(content).x + holder.margin.left + holder.margin.right + 2 * borders;
			float refWidth = alignReference != null && iGUIHelper.IsVisible(alignReference) && alignReference.rect.width > preferedWidth ? alignReference.rect.width : preferedWidth;
			float width = maxWidth > 0f ? Mathf.Min(refWidth, maxWidth) : refWidth;

			// Skipping an unchanged width avoids a layout pass for each identical title.
			if (Mathf.Approximately(holder.positionAndSize.width, width))
			{
				return;
			}

			holder.positionAndSize.width = width;

			// In play mode the element's rect, and optionally its container's, is recomputed; in
			// the editor only the element's own rect is.
			if (Application.isPlaying)
			{
				holder.refreshRect();

				if (refreshParent && holder.container != null)
				{
					holder.container.refreshRect();
				}
			}
			else
			{
				holder.refreshRectSelf();
			}

			// Clipped text depends on the width, so the visible text is rebuilt.
			if (holder.Style.clipping == TextClipping.Clip)
			{
				holder.RefreshVisibleText();
			}
		}

		[ContextMenu("Refresh")]
		protected virtual void OnValidate()
		{
		}

		protected void RefreshLayout()
		{
			if (holder == null)
			{
				return;
			}

			Refresh(holder.LocalazedText);
		}

		public void SetMaxWidth(float newMaxWidth)
		{
			maxWidth = newMaxWidth;

			if (holder == null)
			{
				return;
			}

			Refresh(holder.LocalazedText);
		}
	}
}
