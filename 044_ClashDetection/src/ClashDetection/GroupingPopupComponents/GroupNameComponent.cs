/*
 * Drives the group-name editor. It fills the brick list from grouping rules and inserts a clicked
 * brick at the field's cached caret. While the user has typed nothing beyond bricks and spaces, it
 * rewrites the field from the brick list. Removing a rule drops its brick and strips "{name}" from
 * the text once no brick of that name is left. ConvertNameFormatItemToCaption turns a stored name
 * format item into display text, and SetIsEditMode switches between read-only and editing layouts.
 */
using System.Collections.Generic;
using Evvirel.Clashes;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.GroupingPopupComponents
{
    public class GroupNameComponentView : MonoBehaviour
    {
        public GroupNameField NameField;
        public GameObject BricksContent;
        public Transform BricksButtonsContent;
        public LayoutElement FlexBeforeBricks;
        public LayoutElement FlexAfterScroll;
        public GroupNameBricks BricksController;
    }

    public class GroupNameComponent : MonoBehaviour
    {
        [SerializeField] private GroupNameComponentView view;
        private bool isActive = false;
        
        private void Awake()
        {
            // Clicks on every brick button reach InsertBrick through this single subscription.
            view.BricksController.OnAddBrickByUserRequested += InsertBrick;
        }

        /// <summary>
        /// The numeric Key is cast to NameFormatKeys. Text items return their stored text, and
        /// every other handled key returns a caption wrapped in braces. Property keys join the
        /// category and property display values with the key's selection suffix: Walls, Mark and a
        /// suffix S give "{Walls Mark S}". An unhandled key logs an error and falls back to
        /// item.Text.
        /// </summary>
        public string ConvertNameFormatItemToCaption(SClashesNameFormatItem item)
        {
            var key = (SClashesTestGrouping.NameFormatKeys) item.Key;
            switch (key)
            {
                case SClashesTestGrouping.NameFormatKeys.Text:
                    return item.Text;
                
                case SClashesTestGrouping.NameFormatKeys.PropertyElementA:
                case SClashesTestGrouping.NameFormatKeys.PropertyElementB:
                case SClashesTestGrouping.NameFormatKeys.PropertyGeometryA: 
                case SClashesTestGrouping.NameFormatKeys.PropertyGeometryB:
                    return $"{{{item.Condition.Category.Value} {item.Condition.Property.Value} {PropertyGroupingRule.GetSelectionSuffix(key)}}}";
                
                case SClashesTestGrouping.NameFormatKeys.SelectionArea:
                    return "{" + AreaGroupingRule.BrickName + "}";
                    
                case SClashesTestGrouping.NameFormatKeys.SelectionElementA: 
                    return "{Element A}";
                    
                case SClashesTestGrouping.NameFormatKeys.SelectionElementB: 
                    return "{Element B}";
                    
                case SClashesTestGrouping.NameFormatKeys.SelectionGeometryA:
                    return "{Geometry A}";
                    
                case SClashesTestGrouping.NameFormatKeys.SelectionGeometryB:
                    return "{Geometry B}";
                    
                case SClashesTestGrouping.NameFormatKeys.SelectionGrid: 
                    return "{" + GridIntersectionGroupingRule.BrickName + "}";
                    
                case SClashesTestGrouping.NameFormatKeys.SelectionLevel:
                    return "{" + LevelsGroupingRule.BrickName + "}";
                    
                case SClashesTestGrouping.NameFormatKeys.SelectionRoom:
                    return "{" + RoomsGroupingRule.BrickName + "}";
                    
                case SClashesTestGrouping.NameFormatKeys.SelectionSpace:
                    return "{" + SpaceGroupingRule.BrickName + "}";
                    
                case SClashesTestGrouping.NameFormatKeys.SelectionZone: 
                    return "{" + ZonesGroupingRule.BrickName + "}";
                    
                default:
                    Debug.LogError("Unhandled key " + key.ToString());
                    return item.Text;
            }
        }

        public void SetIsActive(bool value)
        {
            isActive = value;
            view.NameField.SetIsActive(value);
        }

        public string GetCaption()
        {
            // Leading and trailing whitespace is trimmed from the returned caption.
            return view.NameField.Value.Trim();
        }

        /// <summary>
        /// Uses the notifying setter, so HasCustomValue is recomputed from the new text.
        /// </summary>
        public void Refresh(string value)
        {
            view.NameField.SetValue(value);
        }

        public void Clear()
        {
            view.BricksController.Clear();
            view.NameField.Clear();
        }

        /// <summary>
        /// Rebuilds the bricks from scratch, adding one for each distinct brick name among rules
        /// whose HasBrick is true, in enumeration order. The field text is regenerated only while
        /// it holds no custom text.
        /// </summary>
        public void RefreshRules(IEnumerable<IGroupingRule> rules)
        {
            view.BricksController.Clear();

            foreach (var group in rules)
            {
                if (group.HasBrick)
                {
                    if (!view.BricksController.HasBrick(group))
                    {
                        view.BricksController.OnGroupAddedHandler(group);
                    }
                }
            }

            if (!view.NameField.HasCustomValue)
            {
                TryToRefreshNameByBricks();
            }
        }

        /// <summary>
        /// Removal is by instance but the check below is by name, so the field text keeps "{name}"
        /// while another brick with that name remains.
        /// </summary>
        public void OnRuleRemovedHandler(IGroupingRule group)
        {
            view.BricksController.OnGroupRemovedHandler(group);

            if (!view.BricksController.HasBrick(group))
            {
                RemoveBrickFromField(group.GetBrickName());
            }
        }

        private void TryToRefreshNameByBricks()
        {
            if (!view.NameField.HasCustomValue)
            {
                // SetValueSilently raises no change event, so HasCustomValue stays false after the
                // bricks are written.
                view.NameField.SetValueSilently(view.BricksController.GetValue());
            }
        }

        private void InsertBrick(string str)
        {
            // A null string becomes empty because string.Insert rejects null.
            view.NameField.InsertTextInCursorPos(str ?? "");
        }

        private void RemoveBrickFromField(string brick)
        {
            view.NameField.Replace($"{{{brick}}}", string.Empty);
        }

        /// <summary>
        /// Editing mode makes the field interactable, shows the bricks panel and sets the spacer's
        /// minimum height to 4; view mode reverses these and uses 2.
        /// </summary>
        public void SetIsEditMode(bool value)
        {
            view.NameField.Interactable = value;

            if (!value)
            {
                view.BricksContent.SetActive(false);
                view.FlexBeforeBricks.minHeight = 2;
            }
            else
            {
                view.BricksContent.SetActive(true);
                view.FlexBeforeBricks.minHeight = 4;
            }
        }
    }
}
