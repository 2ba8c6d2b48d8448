/*
 * A rule body that lets the user choose a category and property pair. Its picker pair gets its
 * data source from the `Panels3D` singleton in `Awake`. User changes are passed on as
 * `OnSelectionChanged`, and `Refresh` shows a given attribute in the pickers.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ralveto.db;
using static ralveto.Project.Props5.Search;

namespace ClashDetection.IgnoreClashes
{
	public class SamePropertiesRuleElement : RuleBodyBaseElement
	{
		[SerializeField]
		private CategoryAndPropertyPickers categoryAndPropertyPickers;
		[SerializeField]
		private Button buttonCategoryPicker;
		[SerializeField]
		private Button buttonPropertyPicker;

		public event Action OnSelectionChanged;

		/// <summary>
		/// Null while no property is picked, because `currentProperty` is checked with `?.` before
		/// its `Attribute` is read.
		/// </summary>
		public AttribBase CurrentAttrib => categoryAndPropertyPickers.currentProperty?.Attribute;

		protected override void Awake()
		{
			base.Awake();

			categoryAndPropertyPickers.OnUserChangedSelection += () => OnSelectionChanged?.Invoke();
			// `Panels3D` must already exist when `Awake` runs, or `Init` gets no data source.
			categoryAndPropertyPickers.Init(aux.LSingleton<Panels3D>.Instance.dataSource);
		}

		public void Refresh(AttribBase attr)
		{
			// A null attribute clears both pickers, not just the property picker.
			if (attr == null) {
				categoryAndPropertyPickers.SetData(null, null);
				return;
			}
			var categoryNameType = new PropertyCondition.NameType(attr.category_name, attr.category_display_name);
			// The category is built from the attribute's own category name and display name, so
			// both pickers always match one attribute.
			categoryAndPropertyPickers.SetData(new CategoryData(categoryNameType), new PropertyData(attr));
		}
		public override void SetInteractable(bool value)
		{
			base.SetInteractable(value);

			// The base class handles shared controls, and the two picker buttons are switched here
			// as well.
			buttonCategoryPicker.interactable = value;
			buttonPropertyPicker.interactable = value;
		}
	}
}
