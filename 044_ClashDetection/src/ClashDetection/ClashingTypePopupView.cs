/*
 * Holds the Inspector-set references the clashing type popup binds to. On Awake it groups the
 * touching-objects and inside checkboxes, so their shared container is shown only while at least
 * one of them is visible.
 */
using ClashDetection.clashingType;
using ClashDetection.GroupingPopupComponents;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
	public class ClashingTypePopupView : PopupBaseView
	{
		public Text SelectedClashinTypeCaption;
		public AppProfiler.Dropdown ClashingTypeDropdown;
		public AppProfiler.DropdownButton ClashingTypeDropdownButton;

		/// <summary>
		/// Listens to each linked field's visibility event and hides the container when fields is
		/// unset or none of them is visible.
		/// </summary>
		[Serializable]
		struct FieldsContainer
		{
			[SerializeField]
			GameObject container;
			Field[] fields;
			public void LinkWithFields(params Field[] fields)
			{
				this.fields = fields;
				foreach (var f in fields)
				{
					f.OnVisibleChanged += RefreshVisibility;
				}
				RefreshVisibility();
			}
			void RefreshVisibility()
			{
				container.SetActive(fields != null && fields.Any(f => f.IsVisible));
			}
		}

		[SerializeField]
		FieldsContainer checkboxContainer;
		//check box fields
		public TouchingObjectIsClashField TouchingObjectsIsClashField;
		public CheckInsideField InsideField;

		public CollideAsFirstField CollideAsFirstObjectField;
		public IgnoreClashesInTheSameElementsField IgnoreClashesInTheSameElementsField;
		public HorizontalVerticalFields HorizontalVerticalFields;
		public SurfaceField SurfaceField;
		public AboveBelowSelectAlgoField AboveBelowSelectAlgoField;
		public AboveBelowTouchIsClashingField AboveBelowTouchIsClashField;
		public VideoPlayerComponent VideoPlayer;


		#region MonoBehaviour
		private void Awake()
		{
			checkboxContainer.LinkWithFields(TouchingObjectsIsClashField, InsideField);
		}
		#endregion
	}
}
