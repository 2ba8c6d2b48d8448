/*
 * Shows a single tree row: name, icon, lock mark, indentation, selection style and expand arrows.
 * It forwards clicks on its three areas as OnClick, OnToggle and OnExpand.
 */
using System;

using UnityEngine;
using UnityEngine.UI;

using ui6;


namespace Measurements2D
{
	public class ChooseSheetsSheetElement : BaseView5
	{
		public event Action OnClick;
		public event Action OnToggle;
		public event Action OnExpand;


		[SerializeField] private Text NameCaption = null;
		[SerializeField] private Image IconImage = null;
		[SerializeField] private GameObject ArrowDownObj = null;
		[SerializeField] private GameObject ArrowRightObj = null;
		[SerializeField] private MultiStateButton6 StyleController = null;
		[SerializeField] private GameObject LockIconObj = null;
		[SerializeField] private LayoutElement HierarchyFlex = null;

		[SerializeField] private Button ToggleArea = null;
		[SerializeField] private Button ExpandClickArea = null;

		[SerializeField] private Sprite[] sprites = null;
		private bool isExpanded = false;
		private bool isFolder = false;

		
		private void Awake()
		{
			StyleController.OnClick.AddListener(() => { OnClick?.Invoke(); });
			ToggleArea.onClick.AddListener(() => { OnToggle?.Invoke(); });
			ExpandClickArea.onClick.AddListener(() => { OnExpand?.Invoke(); });

			//We need RectTransform for growing
			this.thisContainer.sizeDelta = new Vector2(this.thisContainer.sizeDelta.x, HelperV5.UIElementHeight);
		}

		public void IsLocked(bool value)
		{
			LockIconObj.SetActive(value);
		}

		public void SetHierarchyLevel(int lvl)
		{
			// Indents 8 units per level, so level 2 gives a minimum width of 16.
			HierarchyFlex.minWidth = lvl * 8;
		}

		public void SetName(string value)
		{
			NameCaption.text = value;
		}

		public void SetIcon(Sprite sprite)
		{
			IconImage.sprite = sprite;
		}

		public void SetIsExpanded(bool value)
		{
			// The state is stored even for documents, so a later switch to folder shows the right
			// arrow.
			isExpanded = value;
			if (isFolder)
			{
				ArrowDownObj.SetActive(value);
				ArrowRightObj.SetActive(!value);
			}
		}

		public void SetIsFolder(bool value)
		{
			isFolder = value;
			// The sprite array needs at least two entries: index 1 for folders and 0 for
			// documents.
			IconImage.sprite = sprites[value? 1 : 0];

			if (value)
			{
				SetIsExpanded(isExpanded);
			}
			else
			{
				ArrowDownObj.SetActive(false);
				ArrowRightObj.SetActive(false);
			}
		}

		public void SetIsSelected(bool value)
		{
			// Style state 1 is selected and 0 is not.
			StyleController.SetState(value? 1 : 0);
		}

		public void SetIsLocked(bool value)
		{
			LockIconObj.SetActive(value);
		}
	}
}
