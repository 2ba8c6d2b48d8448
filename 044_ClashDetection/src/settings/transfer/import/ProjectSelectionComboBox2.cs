/*
 * Searchable drop-down for choosing a project: Model supplies the list, SelectedItem mirrors the
 * choice into the radio-group items controller, and a title search narrows what is shown. The
 * search element feeds a NodeSearchRequest into listFilter; when the filter changes a repaint is
 * requested, and the items controller asks the filter which items to hide. Collapsing the box
 * clears the search.
 */
using System.Collections.Generic;
using aux;
using ui5;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;

namespace settings.transfer.import
{
    public sealed class ProjectSelectionComboBox2 : 
        BaseDynamicComboBox5
            <ProjectWrapper, ProjectSelectionItemView>
    {
        // --------------------------

        public class NodeSearchRequest : SearchRequest5<ProjectWrapper>
        {
            /// <summary>
            /// With no active search every project passes; otherwise the title must match the
            /// request's wildcard regex.
            /// </summary>
            public override bool MatchFilter(ProjectWrapper item)
            {
                if (!IsActive)
                    return true;

                if (wildcardRegex.IsMatch(item.Title))
                    return true;

                return false;
            }

            
            public NodeSearchRequest(SimpleFilterViewImpl5 view, int orderId = 0)
                : base(view, orderId, true)
            {
            }
        }
        
        // --------------------------

        [Header("Extra data")]
        [SerializeField]
        private Text expandTitleElement;

        [SerializeField] 
        private SimpleFilterViewImpl5 searchElement;

        [SerializeField]
        private ProjectSelectionRadioGroup5 itemsGroupElement;

        // --------------------------

        public override bool IsExpanded
        {
            get => base.IsExpanded;
            set
            {
                // Setting the same value again does nothing, so the search is not cleared
                // needlessly.
                if (base.IsExpanded == value)
                    return;
                
                base.IsExpanded = value;
                
                if (!base.IsExpanded)
                {
                    searchElement.Clear();
                }
            }
        }
        /// <summary>
        /// The box can only be used once a project list has been assigned.
        /// </summary>
        protected override bool IsInteractable => Model.Value != null;

        protected override DynamicRadioGroupBase5<
            ProjectWrapper, ProjectSelectionItemView> ItemsController => itemsGroupElement;


        public readonly EventedProperty<List<ProjectWrapper>> Model = 
            new EventedProperty<List<ProjectWrapper>>();
        public readonly EventedProperty<ProjectWrapper> SelectedItem = 
            new EventedProperty<ProjectWrapper>();
        
        private FilterImpl<ProjectWrapper> listFilter = 
            new FilterImpl<ProjectWrapper>();

        
        // --------------------------

        protected override void Repaint()
        {
            base.Repaint();
            // Falls back to the select-project prompt when nothing is selected.
            expandTitleElement.text = ItemsController.SelectedItem?.Title ?? 
                UserText.SettingsTransferSelectProject;
        }
        
        // --------------------------

        protected override void Start()
        {
            base.Start();

            Model.SetHandlerAndCall(model =>
            {
                // A null list is ignored, leaving the previous items in place; a real list
                // replaces the items and resets the selection.
                if (model == null)
                    return;
                ItemsController.Models = model;
                SelectedItem.Value = null;
            });

            SelectedItem.OnChanged += value =>
                ItemsController.SelectedItem = value;
            
            var nodeSearchRequest = new NodeSearchRequest(searchElement);
            
            listFilter.ConnectRequest(nodeSearchRequest);
            listFilter.OnFilterChanged += FireRepaintRequest;
            
            // Returns true, meaning filtered out, for each project that fails the search filter.
            ItemsController.IsNodeFilteredExternalChecher += 
                id =>
                !listFilter.PassFilter(id);
        }
    }
}
