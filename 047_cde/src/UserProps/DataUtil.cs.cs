/*
 * A static facade between the user-properties UI and the loaded project's property store and scene
 * tree model. The Load methods build sorted view-model lists, and each Try method performs one
 * change. On failure they return an empty list or false with a localized errorCaption, and on
 * success errorCaption stays empty, so callers test the caption or the bool. The store is looked
 * up fresh on every access through the scene handle, so a project unloaded between calls shows up
 * as null. A successful value write notifies the platform layer of the changed attribute.
 */
using aux;
using System.Collections.Generic;
using ralveto.db;
using static ralveto.Project;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;

namespace UserProps
{
    public static class DataUtil
    {
        public static bool IsBusy => TreeModel.IsBusy;

        /// <summary>
        /// Null when there is no scene handle, no project or no property store. Each method except
        /// the pass-throughs checks it, or TreeModel, before doing any work.
        /// </summary>
        private static UserProperties UserProps => SceneBuilder.Handle?.project?.UserProps;
        private static SceneBuilder.ISceneProps TreeModel => SceneProps.Instance;
        /// <summary>
        /// Always returns a list, which is empty when loading fails.
        /// </summary>
        public static List<CategoryData> LoadCategories(out string errorCaption)
        {
            List<CategoryData> categorieDatas = new();
            errorCaption = string.Empty;

            if (UserProps == null)
            {
                errorCaption = UserText.GetLocalizedString("Error loading existing categories! No loaded project.");
            }
            else
            {
                var resultInfo = UserProps.GetCategories(out var categoryNameTypes);
                if (resultInfo.IsOk)
                {
                    // Capacity is preset to the store's count so the list does not regrow while it
                    // is filled.
                    categorieDatas.Capacity = categoryNameTypes.Count;
                    foreach (var categoryNameType in categoryNameTypes)
                    {
                        var categoryData = new CategoryData(categoryNameType);
                        categorieDatas.Add(categoryData);
                    }

                    // Sorted by Caption with NaturalOrderComparer, so the UI order does not depend
                    // on the store's order.
                    categorieDatas.Sort(CompareCategories);
                }
                else
                {
                    errorCaption = string.Format(UserText.GetLocalizedString("Error loading existing categories! {0}."), resultInfo);
                }
            }

            return categorieDatas;
        }

        private static int CompareCategories(CategoryData x, CategoryData y)
        {
            return NaturalOrderComparer.Instance.Compare(x.Caption, y.Caption);
        }

        public static List<BasePropertyData> LoadProperties(CategoryData category, out string errorCaption)
        {
            List<BasePropertyData> propertyDatas = new();
            errorCaption = string.Empty;

            if (UserProps == null)
            {
                errorCaption = UserText.GetLocalizedString("Error loading existing properties! No loaded project.");
            }
            else if (category == null)
            {
                errorCaption = UserText.GetLocalizedString("Error loading existing properties! Category not selected.");
            }
            else if (category.IsNew == false)
            {
                var resultInfo = UserProps.GetAttribs(category?.NameType, out var userAttribs);
                if (resultInfo.IsOk)
                {
                    propertyDatas.Capacity = userAttribs.Count;
                    foreach (var userAttrib in userAttribs)
                    {
                        var propertyData = new PropertyData(userAttrib);
                        propertyDatas.Add(propertyData);
                    }

                    propertyDatas.Sort(ComparePropertyData);
                }
                else
                {
                    errorCaption = string.Format(UserText.GetLocalizedString("Error loading existing properties! {0}."), resultInfo);
                }
            }

            return propertyDatas;
        }

        private static int ComparePropertyData(BasePropertyData x, BasePropertyData y)
        {
            return NaturalOrderComparer.Instance.Compare(x.Caption, y.Caption);
        }

        /// <summary>
        /// The values accessor is delivered through the callback together with the cancellation
        /// object, not as a return value.
        /// </summary>
        public static void TryGetAllValuesAccess(PropertyData property, System.Action<IValuesAccessor, TreeModelCancelation> callback, TreeModelCancelation cancellation, double timeoutSeconds = 0)
        {
            TreeModelValuesLoader.TryGetAllValuesAccess(property, callback, cancellation, timeoutSeconds);
        }

        public static void TryGetValuesAccessBySearch(string searchString, PropertyData property, System.Action<IValuesAccessor, TreeModelCancelation> callback, TreeModelCancelation cancellation, double timeoutSeconds = 0)
        {
            TreeModelValuesLoader.TryGetValuesAccessBySearch(searchString, property, callback, cancellation, timeoutSeconds);
        }

        public static bool TryRenameCategory(CategoryData initialCategory, string modifiedCategoryName, out string errorCaption)
        {
            errorCaption = string.Empty;

            if (UserProps == null)
            {
                errorCaption = string.Format(UserText.ErrorRenamingCategoryFormat, UserText.NoLoadedProject);
                return false;
            }

            var oldTypeName = initialCategory.NameType;
            // Keeps the internal name and replaces only the display name.
            var newTypeName = new PropertyCondition.NameType(oldTypeName.Internal, modifiedCategoryName);
            var resultInfo = UserProps.UpdateCategory(oldTypeName, newTypeName);
            if (resultInfo.IsOk == false)
            {
                errorCaption = string.Format(UserText.ErrorRenamingCategoryFormat, resultInfo);
            }

            return resultInfo.IsOk;
        }

        public static bool TryRenameProperty(UserPropertyData initialProperty, string modifiedPropertyName, out string errorCaption)
        {
            errorCaption = string.Empty;

            if (UserProps == null)
            {
                errorCaption = string.Format(UserText.ErrorRenamingPropertyFormat, UserText.NoLoadedProject);
                return false;
            }

            var attrib = initialProperty.UserAttribute;
            // Renaming sets display_name on the property's existing attribute and then updates the
            // store; the internal name is untouched.
            attrib.display_name = modifiedPropertyName;
            var resultInfo = UserProps.Update(attrib);
            if (resultInfo.IsOk == false)
            {
                errorCaption = string.Format(UserText.ErrorRenamingPropertyFormat, resultInfo);
            }

            return resultInfo.IsOk;
        }

        public static bool TrySetPropertyValueForItems(List<EntityID> entities, PropertyData propertyData, ValueData valueData, out string errorCaption)
        {
            errorCaption = string.Empty;

            // Checks the tree model rather than UserProps, because the write goes through the tree
            // model.
            if (TreeModel == null)
            {
                errorCaption = string.Format(UserText.ErrorSettingPropertyValueForItemsFormat, UserText.NoLoadedProject);
                return false;
            }

            var value = valueData.Value;

            // Only user attributes can be written. Any other attribute kind fails with a message
            // naming the property.
            if (propertyData.Attribute is UserAttrib userAttrib)
            {
                var resultInfo = TreeModel.InsertOrReplace(entities, userAttrib, value);
                if (resultInfo.IsOk == false)
                {
                    errorCaption = string.Format(UserText.ErrorSettingPropertyValueForItemsFormat, resultInfo);
                }
                else
                {
                    // Platform listeners are notified only after a successful write, with a
                    // one-element list.
                    OnPropertyChanged(userAttrib);
                }

                return resultInfo.IsOk;
            }
            else
            {
                errorCaption = string.Format(UserText.ErrorSettingPropertyValueForItemsFormat, string.Format(UserText.PropertyIsNotUserPropertyFormat, propertyData.Caption));
                return false;
            }
        }

        public static bool TryCreateNewProperty(BasePropertyData propertyData, AttribBase.ValueType valueType, out string errorCaption)
        {
            errorCaption = string.Empty;

            if (UserProps == null)
            {
                errorCaption = string.Format(UserText.ErrorCreatingNewPropertyFormat, UserText.NoLoadedProject);
                return false;
            }

            var catData = propertyData.Category;
            // A new category has no internal name yet, so it gets a fresh GUID. The property
            // always gets its own new GUID as its internal name, and the captions become the
            // display names.
            var userAttrib = new UserAttrib()
            {
                category_name = catData.IsNew ? System.Guid.NewGuid().ToString() : catData.InternalName,
                category_display_name = catData.Caption,
                name = System.Guid.NewGuid().ToString(),
                display_name = propertyData.Caption,
                value_type = (int)valueType,
            };
            var resultInfo = UserProps.Insert(userAttrib);
            if (resultInfo.IsOk == false)
            {
                errorCaption = string.Format(UserText.ErrorCreatingNewPropertyFormat, resultInfo);
            }

            return resultInfo.IsOk;
        }

        private static void OnPropertyChanged(UserAttrib userAttrib)
        {
            SingletonShared<IPlatformSpecific>.Instance.NotifyManageCustomPropertiesUserAttribsChanged(new List<UserAttrib>() { userAttrib });
        }
    }
}
