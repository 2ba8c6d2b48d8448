/*
 * A view for a row's selection toggle. A button forwards clicks as an OnClick event, and the color
 * toggle state and container height are set from outside.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.UI;
using ui6;
using ui5;

namespace ui.screens.modes.SelectedByIssue
{
	public class IssueObjectToggleElement : BaseView5
	{
    public event Action OnClick;

    [SerializeField]
    private Button clickArea = null;

    [SerializeField]
    private ColorToggle5 colorToggle = null;

    private void Awake()
    {
      clickArea.onClick.AddListener(() => OnClick?.Invoke());
    }

		public void SetIsSelected(bool value)
		{
			colorToggle.SetState(value);
		}

		public void SetHeight(float h)
		{
			// Only the height changes; the container keeps its current width.
			var size = thisContainer.sizeDelta;
			size.y = h;
			thisContainer.sizeDelta = size;
		}
	}
}
