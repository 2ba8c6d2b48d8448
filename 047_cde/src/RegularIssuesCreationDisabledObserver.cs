/*
 * True only when the loaded project is not local and its params disable regular issue creation. A
 * project switch updates both flags, while a property change updates only the disabled flag, and
 * only for the currently loaded project.
 */
using amazon.lib;
using ralveto;
using static vim.Marker;

public class RegularIssuesCreationDisabledObserver : EventedProperty<bool>
{
    private bool IsProjectLocal = false;
    private bool Disabled = false;

    public RegularIssuesCreationDisabledObserver()
    {
        LoadedProject.OnProjectWasChanged += OnProjectWasChangedHandler;
        RevisionControl.OnProjectPropsChanged += OnProjectPropsChangedHandler;
    }

    private void OnProjectWasChangedHandler(Project from, Project to)
    {
        // Switching to no project keeps the previous flags and value.
        if(to != null)
        {
            IsProjectLocal = to.IsLocal;
            Disabled = to.Params.RegularIssuesCreationDisabled;
            Refresh();
        }
    }
    private void OnProjectPropsChangedHandler(Project proj)
    {
        if(proj == LoadedProject.Instance)
        {
            Disabled = proj.Params.RegularIssuesCreationDisabled;
            Refresh();
        }
    }

    private void Refresh()
    {
        Value = !IsProjectLocal && Disabled;
    }
}
