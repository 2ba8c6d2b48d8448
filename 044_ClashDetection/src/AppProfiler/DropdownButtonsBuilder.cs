/*
 * Builds dropdown option descriptions through a fluent Button type. The builder stamps each new
 * Button with the current group number, and StartNextGroup advances that number so that later
 * buttons fall into a new group. Each Button collects its settings through chained calls that
 * return the same instance. CreateOption then copies those settings into a fresh DropdownOptions,
 * localizing the name key and evaluating the interactable condition at that moment.
 */
using System;

namespace AppProfiler {
    public class DropdownButtonsBuilder {
        /// <summary>
        /// Starts at 0, so buttons built before any StartNextGroup call share group 0. For example,
        /// two buttons, then StartNextGroup, then one button gives groups 0, 0, 1.
        /// </summary>
        private int groupId = 0;

        /// <summary>
        /// The Button copies the current group number when it is constructed, so a later
        /// StartNextGroup does not move buttons that already exist.
        /// </summary>
        public Button BuildButton(string nameKey) {
            return new Button(nameKey, groupId);
        }

        public void StartNextGroup() {
            groupId++;
        }


        public class Button {
            public string NameKey;
            public Action ClickAction;
            private int groupId;
            private Func<bool> IsInteractableGetter;
            private DropdownOptions.StyleEnum style;
            private string keyTip;
            private bool isSelected;
            private UnityEngine.Sprite icon;
            private DropdownElementBase prefabOverride;
            private string tooltip;
            
            public Button(string nameKey, int groupId) {
                NameKey = nameKey;
                this.groupId = groupId;
            }

            public bool IsInteractable() {
                // With no condition added, the button counts as interactable. When several
                // conditions were combined, invoking the multicast delegate yields only the
                // last-added one's result.
                return IsInteractableGetter?.Invoke() ?? true;
            }

            public Button WithInteractableCondition(Func<bool> condition) {
                // Uses += so each call adds another delegate instead of replacing the previous
                // one. Contrast OnClick, which overwrites.
                IsInteractableGetter += condition;
                return this;
            }

            public Button WithStyle(DropdownOptions.StyleEnum style) {
                this.style = style;
                return this;
            }

            public Button WithKeyTip(string value) {
                keyTip = value;
                return this;
            }

            public Button WithSelectionState(bool value) {
                isSelected = value;
                return this;
            }
            
            public Button WithPrefab(DropdownElementBase value) {
                prefabOverride = value;
                return this;
            }

            public Button WithIcon(UnityEngine.Sprite value) {
                icon = value;
                return this;
            }

            public Button WithTooltip(string value) {
                tooltip = value;
                return this;
            }

            public Button OnClick(Action clickAction) {
                // Replaces any previously set click action.
                ClickAction = clickAction;
                return this;
            }

            public DropdownOptions CreateOption() {
                // Each call creates a new options object, so the localized name and the
                // interactable state are read again every time.
                return new DropdownOptions {
                    Name = NameKey.LocalizeString(),
                    IsInteractable = IsInteractable(),
                    Action = ClickAction,
                    GroupID = groupId,
                    IsSelected = isSelected,
                    pfButton = prefabOverride,
                    Icon = icon,
                    Tooltip = tooltip,
                    KeyTip = keyTip,
                    Style = style
                };
            }
        }
    }
}
