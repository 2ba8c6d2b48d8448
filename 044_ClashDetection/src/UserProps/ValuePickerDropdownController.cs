/*
 * Runs a dropdown for editing one user property's value on a set of entities. Open loads the
 * property for the attribute's category, lets the autocompleter fill the list, and expands the
 * view. Clicking a value writes it to all entities, or, after asking, only to the last interacted
 * one; collapsing the dropdown or pressing Escape ends the session through FinishSelection. The
 * caller's callback marks the session: IsOpen is true while it is held, and
 * TryToFireChangesCallback invokes it with whether a value was written and then drops it.
 * lockChangesCallback holds that report back while a write or the confirmation popup is pending.
 * Typed search text is parsed into a candidate new value shown at the top of the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using JetBrains.Annotations;
using ui.groups_list;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using ralveto.db;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using aux;

namespace UserProps
{
    public class ValuePickerDropdownController : input2.IToggleConsumer, input2.IConsumer, ValuePickerAutoCompleter.IAutoCompleteListener
    {
        private readonly ValuePickerDropdownController.ListPresenter editPresenter = new ListPresenter();

        private readonly ListInfoValuePickerDropdown editView;
        private readonly ValuePickerAutoCompleter autoCompleter;
        
        /// <summary>
        /// Set by Open and cleared after its single invocation. Its presence is what IsOpen
        /// reports.
        /// </summary>
        private Action<bool> hasAnyChangesCallback;
        private List<EntityID> entities;
        private EntityID? lastInteractedEntity;
        private AttribValue attrib;
        /// <summary>
        /// Filled only through SetExistingValues from the autocompleter. RefreshNewItemValue uses
        /// it to drop duplicate new values.
        /// </summary>
        private List<ValueData> existingValues;
        private RectTransform openBtnTransform;
        private ValuePickerDropdownController.OpenType openType;
        private PropertyData property;
        private bool hasChanges;
        /// <summary>
        /// While true, TryToFireChangesCallback does nothing. This keeps the collapse that Close
        /// triggers from reporting before the chosen value has been written or the popup answered.
        /// </summary>
        private bool lockChangesCallback;
        public bool IsOpen => hasAnyChangesCallback != null;

        public enum OpenType { ByEditButton, ByContextMenu }
        
        public ValuePickerDropdownController(ListInfoValuePickerDropdown editView, DropdownItemNewValue editItemView)
        {
            this.editView = editView;
            this.editView.OnSearchViewValueChanged += RefreshNewItemValue;
            
            // The controller is its own autocomplete listener, so loaded values arrive in
            // SetExistingValues.
            autoCompleter = new ValuePickerAutoCompleter(this, false);

            editPresenter.SetView(editView, editItemView);
            editPresenter.OnItemClicked += OnItemClicked;
            // Collapsing the dropdown and cancelling with Escape both end the session the same
            // way.
            editPresenter.OnDropdownCollapsed += FinishSelection;
            editPresenter.OnCancelByEscape += FinishSelection;
            editPresenter.OnPostRefreshLayout += UpdatePositionOfDropdown;
        }
        
        public void Open(
            List<EntityID> entities, 
            EntityID? lastInteractedEntity, 
            AttribValue attrib, 
            RectTransform openBtnTransform, 
            OpenType openType,
            [NotNull] Action<bool> hasAnyChangesCallback)
        {
            // Only one session at a time: the callback must have fired before Open can run again.
            if (IsOpen)
            {
                throw new Exception("ValuePickerDropdownController is already open");
            }

            List<BasePropertyData> existingProperties = DataUtil.LoadProperties(new CategoryData(attrib.Attrib.CategoryAsNameType), out string error);
            if (!String.IsNullOrEmpty(error))
            {
                // Returns without storing the callback, so IsOpen stays false and the caller gets
                // no callback.
                editView.SetError("Can't Load Properties: " + error);
                return;
            }
            
            //NOTE: Сохраняем коллбэк после проверки, потому что мы всегда закрываем попап селектом колбэком, а проверки выше могут сделать преждевременный return (не вызвав колбэки)
            this.hasAnyChangesCallback = hasAnyChangesCallback ?? throw new ArgumentException("Callback is mandatory", nameof(hasAnyChangesCallback));
            
            this.openBtnTransform = openBtnTransform;
            this.openType = openType;

            this.entities = entities;
            this.attrib = attrib;
            this.lastInteractedEntity = lastInteractedEntity;

            // First throws if no loaded property matches the attribute, so the attribute must
            // belong to a property of its own category.
            var found = existingProperties.OfType<PropertyData>().First(x => x.Attribute.equals_internal(attrib.Attrib));
            this.property = found;

            hasChanges = false;

            // The list starts empty and without a selection. Existing values replace it once the
            // autocompleter reports them.
            editPresenter.RefreshItems(Array.Empty<ValueData>(), true);
            editPresenter.RefreshSelection(null);

            autoCompleter.Refresh(found);

            //NOTE: Для строкового значения не разрешено вводить текст, только выбирать из существующих
            editView.SetSearchVisible(attrib.Value.Type != AttribBase.ValueType.String);
            
            editView.SetError(null);
            editView.Expanded = true;
        }

        public void Close()
        {
            editView.Expanded = false;
            //NOTE: FinishSelection вызывается позже
        }

        private void OnItemClicked(ValueData item)
        {
            lockChangesCallback = true;
            
            // Values are copied into locals because Close collapses the dropdown, and
            // FinishSelection nulls these fields. The writes below, and the popup reactions that
            // run later, still need them.
            var prop = property;
            var entities = this.entities;
            var lastInteracted = lastInteractedEntity;
            Close();

            // With no last interacted entity or a single entity there is nothing to choose, so the
            // value is written at once.
            if (lastInteracted == null || entities.Count == 1)
            {
                ChangeEntitiesProperty(entities, prop, item);
                return;
            }

            string decisionTitle = string.Format(UserText.Properties_CustomProp_ApplyValueToAllSelected, entities.Count);
            var iParams = new @async.InterruptionViewParams
            {
                iconType = @async.IconTypeEnum.NoIcon,
                DecisionTitle1 = string.Format(UserText.Properties_CustomProp_AllSelectedX, entities.Count),
                DecisionReaction1 = () => { ChangeEntitiesProperty(entities, prop, item); },
                DecisionTitle2 = UserText.Properties_CustomProp_LastSelectedItem,
                DecisionReaction2 = () =>
                {
                    // The second choice narrows the write to the last interacted entity. For
                    // example, with 3 selected entities, only that one entity is changed.
                    entities = new List<EntityID>(1) { lastInteracted.Value };
                    ChangeEntitiesProperty(entities, prop, item);
                },
                DecisionTitle3 = UserText.Cancel,
                DecisionReaction3 = () =>
                {
                    // Cancel writes nothing but releases the lock, so the caller gets the current
                    // hasChanges, which is false unless an earlier write succeeded.
                    lockChangesCallback = false;
                    TryToFireChangesCallback();
                },
                DecisionHotkey3 = KeyCode.Escape
            };

            MessageBoxPopup.Instance.ShowMessage(decisionTitle, iParams);
        }

        private void ChangeEntitiesProperty(List<EntityID> entities, PropertyData property, ValueData item)
        {
            // On failure the lock is released and the current hasChanges is reported.
            if (!DataUtil.TrySetPropertyValueForItems(entities, property, item, out string errorCaption))
            {
                editView.SetError("Can't Set Property Value: " + errorCaption);
                lockChangesCallback = false;
                TryToFireChangesCallback();
                return;
            }

            Statistics.AddStat(vim.StatActionType.userProps_editValues, "objectCount", entities.Count.ToString());
            // hasChanges is set before the lock is released, so the callback reports true.
            hasChanges = true;
            lockChangesCallback = false;
            TryToFireChangesCallback();
        }

        private void FinishSelection()
        {
            // Does nothing while the lock is held. The callback then fires from
            // ChangeEntitiesProperty or from the popup's Cancel after the session fields are
            // already cleared.
            TryToFireChangesCallback();

            openBtnTransform = null;
            entities = null;
            attrib = null;
            property = null;
            lastInteractedEntity = null;
            autoCompleter.Clear();
        }
        
        private void TryToFireChangesCallback()
        {
            if (lockChangesCallback)
            {
                return;
            }
            
            hasAnyChangesCallback?.Invoke(hasChanges);
            // Clearing the callback closes the session, so IsOpen turns false here and a second
            // call does nothing.
            hasAnyChangesCallback = null;
        }

        private void RefreshNewItemValue(string searchString, bool wasCanceled)
        {
            //NOTE: Не должно быть, но если редактирование вдруг закроется пока в поиске есть текст, а мы всё равно на неё реагируем - 
            //      При последующем открытии текст поиска сохранится из прошлого редактирования и добавит NewItemPresenter,
            //      который не очистится до тех пор, пока пользователь не поменяет текст поиска на другой
            if (!IsOpen || String.IsNullOrEmpty(searchString) || wasCanceled)
            {
                editView.SetError(null);
                editPresenter.HideNewItem();
                return;
            }
            
            // Typed text is parsed as the property's value type. If parsing fails, the type's
            // parser error is shown and no new row is offered.
            bool parsed = ValueDataParser.TryParseValue(searchString, property.ValueType, out ValueData newValue);
            if (!parsed)
            {
                editView.SetError(ValueDataParser.GetParserErrorCaption(property.ValueType));
                editPresenter.HideNewItem();
                return;
            }
            
            editView.SetError(null);

            //NOTE: Если нового значения уже есть в существующих значениях, то новое не отображаем, чтобы не плодить полностью дублирующуюся пару
            bool isNewValueHasExists = ExistingValuesHas(newValue);
            if (isNewValueHasExists)
            {
                editPresenter.HideNewItem();
                return;   
            }

            editPresenter.ShowNewItemValue(newValue);
        }

        private bool ExistingValuesHas(ValueData value)
        {
            // With no loaded values, every parsed value counts as new.
            if (existingValues == null || existingValues.Count < 1)
            {
                return false;
            }
            
            foreach (var existingValue in existingValues)
            {
                // A linear IsSame check, the same comparison the list uses for selection.
                if (existingValue.IsSame(value))
                {
                    return true;
                }
            }

            return false;
        }

        private void UpdatePositionOfDropdown()
        {
            if (!IsOpen)
            {
                return;
            }
            
            // The layout is rebuilt first so the dropdown's size is current before it is
            // positioned.
            LayoutRebuilder.ForceRebuildLayoutImmediate(editView.RectTransform);
            // This uses Unity's object truth test. After FinishSelection nulls the button
            // transform, a zero rect is used.
            var rectInt = openBtnTransform ? DropdownHelper.RectToWorldPositionRectInt(openBtnTransform) :  new RectInt(); 

            if (openType == OpenType.ByEditButton)
            {
                DropdownOpener.UpdatePositionBySquareButton(
                    editView.RectTransform, rectInt);
            }
            else if (openType == OpenType.ByContextMenu)
            {
                DropdownOpener.UpdatePositionByContextmenuButton(
                    editView.RectTransform, null, rectInt); 
            }
        }
        
        /// <summary>
        /// Input counts as active only while the presenter is.
        /// </summary>
        bool input2.IToggleConsumer.IsActive => editPresenter.IsActive;

        public void Consume(input2.IReusableData inputData)
        {
            editPresenter.Consume(inputData);
        }

        public void Fill(input2.Input2Log log)
        {
            // Adds this controller's name to the input log and then the presenter's entries.
            log.Add(nameof(ValuePickerDropdownController));
            editPresenter.Fill(log);
        }

        void ValuePickerAutoCompleter.IAutoCompleteListener.SetExistingValues(List<ValueData> existingValues)
        {
            this.existingValues = existingValues;
            // The selection is redone from the attribute's current value, so the value the
            // entities hold now appears selected. With no attribute, that is after
            // FinishSelection, nothing is selected.
            editPresenter.RefreshItems(this.existingValues, true);
            editPresenter.RefreshSelection(attrib != null ? new ValueData(attrib.Value) : null);
        }

        void ValuePickerAutoCompleter.IAutoCompleteListener.SetIsLoading(bool isLoading)
        {
            // Only the start of loading changes the empty-list caption. When loading ends, the
            // list is filled through SetExistingValues.
            if (isLoading)
            {
                editView.SetEmptyViewCaption(UserText.Loading);
            }
        }

        private class ListPresenter : info.ListInfoSinglePickerPresenter<DropdownItemNewValue, ValueData, ItemPresenter>
        {
            private NewItemPresenter newItemPresenter;
            public event Action OnPostRefreshLayout;

            protected override bool IsSameData(ValueData a, ValueData b) => a.IsSame(b);

            protected override ItemPresenter CreatePresenterFor(ValueData item) =>
                new ItemPresenter(itemPrefab, item, item.GetCaption());

            protected override void ConfigureView()
            {
                // Hides the bottom bar and clear-selection buttons, so a value can only be picked
                // by clicking an item.
                dropdown.SetBottomBarButtonsActive(false, false, false);
                dropdown.SetClearSelectionButtonActive(false);
            }

            public override void RefreshSelection(ValueData selection)
            {
                foreach (var presenter in allPresenters)
                {
                    // Marks at most the presenters matching the selection and unmarks the rest. A
                    // null selection unmarks all of them.
                    bool isSame = selection != null && IsSameData(selection, presenter.data);
                    if (isSame)
                    {
                        presenter.Select(true);
                        itemsList.SelectSpecificPresenterPassive(presenter);
                    }
                    else
                    {
                        presenter.Select(false);
                    }   
                }
            }

            /// <summary>
            /// Does nothing until GetCustomPresenters has created the new-item row.
            /// </summary>
            public void ShowNewItemValue(ValueData valueData)
            {
                if (newItemPresenter != null)
                {
                    newItemPresenter.ModifyData(valueData);
                    newItemPresenter.isFiltered = false;
                }
            }

            public void HideNewItem()
            {
                if (newItemPresenter != null)
                {
                    newItemPresenter.isFiltered = true;
                }
            }
            
            protected override IEnumerable<ItemPresenter> GetCustomPresenters()
            {
                // The new-item row is created hidden and shows only after a parsed, non-duplicate
                // value reaches ShowNewItemValue.
                newItemPresenter = new NewItemPresenter(itemPrefab) { isFiltered = true };
                return new[] {newItemPresenter};
            }
            
            protected override bool IsPresenterMustBeFiltered(ItemPresenter presenter, Regex wildcardRegex)
            {
                //NOTE: NewItemPresenter фильтруется только isFiltered
                if (presenter is NewItemPresenter)
                {
                    return presenter.isFiltered;
                }

                return base.IsPresenterMustBeFiltered(presenter, wildcardRegex);
            }

            protected override void RefreshLayout()
            {
                // The width is fitted after the base layout pass, and only then does the
                // controller reposition the dropdown for the new size.
                base.RefreshLayout();
                RefreshContentWidth();
                OnPostRefreshLayout?.Invoke();
            }
            
            private void RefreshContentWidth()
            {
                //NOTE: Контроллер массово хранит все данные, парсит их по нужным юай пресентерам и дропдаун отображает их как нужно. Но нативного способа расчёта ширины в дропдауне в этом случае не получилось
                //      придумать нормально, поэтому идём хардкорным способом: высчитаем видимые элементы и подгоним под них ширину
                float maxWidth = 0;
                foreach (var presenter in allPresenters)
                {
                    if (presenter.isFiltered)
                    {
                        continue;
                    }

                    float contentWidth = itemPrefab.GetEstimateWidth(presenter.Caption, presenter.IsNewCaption);
                    // Takes the widest estimate among visible rows. For example, rows estimated at
                    // 120 and 310 give 310. If every row is filtered the result is 0, which the
                    // dropdown setter raises to its minimum.
                    maxWidth = Mathf.Max(maxWidth, contentWidth);
                }

                if (dropdown is ListInfoValuePickerDropdown editDropdown)
                {
                    editDropdown.PreferredScrollWidth = maxWidth;
                }
            }
        }

        private class NewItemPresenter : ItemPresenter
        {
            public override string IsNewCaption => UserText.NewValue;

            /// <summary>
            /// Starts with no data, so its caption comes only from ModifyData.
            /// </summary>
            public NewItemPresenter(DropdownItemNewValue prefab) : base(prefab, null, null)
            {
                orderInGroup = "-"; //NOTE: Массово установит строки считая, что это обычные данные, поэтому, чтобы NewItem всегда был сверху переопределяем OrderInGroup
            }
            
            public void ModifyData(ValueData data)
            {
                this.data = data;
                // Refreshes the caption after the data is swapped.
                RefreshLocale();
            }
        }
        
        private class ItemPresenter : ListItemPresenter6<DropdownItemNewValue, ValueData>
        {
            /// <summary>
            /// Ordinary rows pass null, so their view shows no new-value marker.
            /// </summary>
            public virtual string IsNewCaption => null;
            
            public ItemPresenter(DropdownItemNewValue prefab, ValueData data, string orderInGroup, float overrideHeight = -1) : base(prefab, data, orderInGroup, overrideHeight)
            {
            }

            protected override void RefreshView()
            {
                if (IsViewExist)
                {
                    // Redraws only while a view is attached to this presenter.
                    View.Refresh(Caption, IsSelected, IsToggled, IsNewCaption);
                }
            }

            protected override string GetCaption() => data.GetCaption();
        }
    }
}
