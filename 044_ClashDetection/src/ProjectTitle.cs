/*
 * Keeps the attached Element's title and tooltip equal to the loaded project's title. It refreshes
 * on project switches and property changes, and leaves both empty when no project is loaded.
 */
using ui.common;
using UnityEngine;
using UnityEngine.UI;
using ralveto;

[RequireComponent(typeof(Element))]
public class ProjectTitle : MonoBehaviour
{
    private Element projectTitle;
    
    /// <summary>
    /// Nothing is shown until the first project event arrives, because Start does not call Refresh.
    /// </summary>
    void Start()
    {
        projectTitle = GetComponent<Element>();
        LoadedProject.OnProjectWasChanged += Refresh;
        LoadedProject.OnProjectPropertiesWereChanged += Refresh;
    }

    private void Refresh(Project from, Project to)
    {
        Refresh(to);
    }

    private void Refresh(Project project)
    {
        string title = project == null ? "" : project.Title;
        projectTitle.Title = title;
        projectTitle.Tooltip = title;
    }
}
