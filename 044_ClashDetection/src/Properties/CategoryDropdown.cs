/*
 * Builds the context menu for one property category and carries out its actions on the selected
 * entities. StartEditCategory refills one reused option list for the given category. The chosen
 * option then renames the category, adds a property to it or removes its properties. Successful
 * adds and confirmed removals raise OnRefreshCurrentPropertiesRequested so the owner can reload
 * what is shown.
 */
using System;
using System.Collections.Generic;
using AppProfiler;
using static SceneBuilder;
using UnityEngine;
using aux;
using static ralveto.Project.Props5;

namespace Properties
{
	public class CategoryDropdown
	{
		public Dropdown dropdown;
		public event Action OnRefreshCurrentPropertiesRequested;

		IEditPropertyWindow editPropertiesWindow;
		List<DropdownOptions> options;

		public CategoryDropdown(Dropdown dropdown, IEditPropertyWindow editPropertiesWindow)
		{
			this.editPropertiesWindow = editPropertiesWindow;
			this.dropdown = dropdown;
			options = new List<DropdownOptions>();
		}

		private void RefreshContextMenu(PropertiesCategoryPresenter category)
		{
			options.Clear();
			// Rename appears only when managing object properties is enabled, while Delete and the
			// create entry are always listed and receive the assign-or-manage flag as their last
			// argument.
			if (RuntimeProperties.Instance.IsManageObjectPropertiesEnabled.Value)
			{
				options.Add(new DropdownOptions(UserText.Rename, null, null,
					() =>
					{
						RenameCategory(category);
					}));
			}
			
			options.Add(new DropdownOptions(UserText.Delete, null, null,
				() =>
				{
					RemoveCategory(category);
				}, 0,RuntimeProperties.Instance.IsAssignOrManageObjectPropertiesEnabled.Value));
			
			
			options.Add(new DropdownOptions(UserText.Properties_CreateNewProperty, null, null,
				() =>
				{
					CreateCategory(category);
				}, 1,RuntimeProperties.Instance.IsAssignOrManageObjectPropertiesEnabled.Value));
			
			dropdown.SetOptions(options);
		}

		private void CreateCategory(PropertiesCategoryPresenter category)
		{
			var model = SceneBuilder.Instance?.TreeModel;
			if (model != null)
			{
				Action<bool> callback = (value) =>
				{
					if (value)
					{
						OnRefreshCurrentPropertiesRequested?.Invoke();
					}
				};
				var entities = new List<EntityID>();
				// Collects every selected entity, from index 0 up to the selected count; if the
				// model is missing, nothing is created and no refresh is raised.
				model.GetSelected(entities, 0, model.CountSelected);
				editPropertiesWindow?.CreateNewPropertyForEntitiesCategory(entities, category.CategoryNameType, callback);
			}
		}

		private void RemoveCategory(PropertiesCategoryPresenter category)
		{
			var categoryName = string.Format(UserText.Properties_RemoveCustomCategory, category.Name);
			
			// On confirmation, each user attribute in the category is deleted from all selected
			// entities. Other attribute kinds are skipped, a failed delete is logged without
			// stopping the loop, and the refresh fires even if the tree model is gone.
			Action<bool> callback = (value) =>
			{
				if (value)
				{
					if (SceneBuilder.Instance?.TreeModel != null)
					{
						var selected = new List<EntityID>();
						SceneBuilder.Instance.TreeModel.GetAllSelected(selected);
						
						foreach (var property in category.props)
						{
							var attrib = property.attribValue.Attrib as ralveto.db.UserAttrib;
							if (attrib != null)
							{
								var result = SceneBuilder.Instance.TreeModel.Delete(selected, attrib);
								if (!result.IsOk)
								{
									UnityEngine.Debug.LogError("Can't remove property " + attrib.display_name + ". Reason: " + result);
								}
							}
						} 
					}
					OnRefreshCurrentPropertiesRequested?.Invoke();
				}
			};
			
			Statistics.AddStat(vim.StatActionType.ItemDeleted, "objectCount", SceneBuilder.Instance?.TreeModel?.CountSelected.ToString() ?? "0");
			SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(categoryName, UserText.OK, UserText.Cancel, callback);
		}
		
		private void RenameCategory(PropertiesCategoryPresenter category)
		{
			editPropertiesWindow?.RenameCategory(category.CategoryNameType);
		}

		public void StartEditCategory(PropertiesCategoryPresenter category)
		{
			RefreshContextMenu(category);
		}
	}
}
