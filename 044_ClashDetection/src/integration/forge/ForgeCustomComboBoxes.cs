/*
 * Wraps hub and project records as named items and shows them in a single-selection dropdown. The
 * wrappers expose the record's name through IGotName, which the shared dropdown base uses to label
 * entries. The two combo box subclasses add nothing and only fix the item type. Refresh chooses
 * the starting index from the list size, and DeselectItem clears the selection.
 */
using System.Collections.Generic;
using static amazon.lib.Forge;
using UnityEngine;
using ralveto;
using Project = amazon.lib.Forge.Project;

namespace integration.forge
{
    public class ForgeIntegrationComboBox<DATA> : OneSelectToggleDropdownWithCanvas<DATA> where DATA : class, IGotName
    {
        [Header("Custom Settings")]
        [SerializeField] private int maxVisibleElements = 6;

        public void Refresh(List<DATA> elements)
        {
            // Exactly one element passes 0, so that element starts selected. An empty or longer
            // list passes -1, the same value DeselectItem gives SelectByIndex.
            if (elements.Count == 1)
            {
                Refresh(elements, maxVisibleElements, 0);
            }
            else
            {
                Refresh(elements, maxVisibleElements, -1);
            }
        }

        public void DeselectItem()
        {
            SelectByIndex(-1, true);
        }
    }

    public class HubComboBox : ForgeIntegrationComboBox<HubWrapper>
    {
        //nothing
    }

    public class HubWrapper : IGotName
    {
        public HubWrapper(Hub hub)
        {
            this.hub = hub;
        }

        public Hub hub { get; private set; }

        // IGotName
        public string nameStr
        {
            get => hub.name;
        }
    }

    public class ProjectComboBox : ForgeIntegrationComboBox<ProjectWrapper>
    {
        //nothing
    }

    public class ProjectWrapper : IGotName
    {
        public ProjectWrapper(Project project)
        {
            this.project = project;
        }

        public Project project { get; private set; }

        // IGotName
        public string nameStr
        {
            get => project.name;
        }
    }
}
