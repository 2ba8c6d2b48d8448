/*
 * Dropdown types for choosing a Procore organization and project. Each wrapper gives a Company or
 * Project the IGotName name that the dropdown displays, or it can carry a placeholder label
 * instead. The shared combo box refreshes with a capped number of visible rows and preselects the
 * item when the list holds exactly one.
 */
using System.Collections.Generic;
using UnityEngine;
using static amazon.lib.Procore;
using ralveto;
using Project = amazon.lib.Procore.Project;

namespace integration.procore
{
  public class OrganizationComboBox : ProcoreIntegrationComboBox<OrganizationWrapper>
  {
  }

  public class OrganizationWrapper : IGotName
  {
    private string dummyName;

    public Company organization { get; private set; }

    public OrganizationWrapper(Company organization)
    {
      this.organization = organization;
    }
    public OrganizationWrapper(string dummyName)
    {
      this.dummyName = dummyName;
    }

    /// <summary>
    /// A nonzero organization Id shows the organization's name; otherwise the label given to the
    /// string constructor is shown.
    /// </summary>
    public string nameStr => organization.Id != 0 ? organization.Name : dummyName;
  }

  public class ProcoreIntegrationComboBox<DATA> : OneSelectToggleDropdownWithCanvas<DATA> where DATA : class, IGotName
  {
    [Header("Custom Settings")]
    [SerializeField] private int maxVisibleElements = 6;

    public void Refresh(List<DATA> elements)
    {
      // A single element is preselected at index 0. Any other count passes -1, the same index
      // DeselectItem uses, so a list of three starts with nothing chosen.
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

  public class ProjectComboBox : ProcoreIntegrationComboBox<ProjectWrapper>
  {
  }

  public class ProjectWrapper : IGotName
  {
    public Project project { get; private set; }

    public ProjectWrapper(Project project)
    {
      this.project = project;
    }

    private string dummyName;

    public ProjectWrapper(string dummyName)
    {
      this.dummyName = dummyName;
    }

    /// <summary>
    /// As with organizations, a zero project Id falls back to the placeholder label.
    /// </summary>
    public string nameStr => this.project.Id != 0 ? this.project.Name : dummyName;
  }
}
