/*
 * Mirrors the loaded project's title into a UI Text. It refreshes on project switches and property
 * changes, and shows an empty string when no project is loaded.
 */
using UnityEngine;
using UnityEngine.UI;
using ralveto;

public class ProjectTitle5 : MonoBehaviour
{
    [SerializeField] Text projectTitle;
    
    void Start()
    {
        LoadedProject.OnProjectWasChanged += Refresh;
        LoadedProject.OnProjectPropertiesWereChanged += Refresh;
    }

    private void Refresh(Project from, Project to)
    {
        Refresh(to);
    }

    private void Refresh(Project project)
    {
        projectTitle.text = project == null ? "" : project.Title;
    }
}
