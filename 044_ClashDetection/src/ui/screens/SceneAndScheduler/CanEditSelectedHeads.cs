/*
 * Publishes a bool that is true only while the object is active, the selection is non-empty, the
 * SceneProps instance exists and at least one selected head's entity allows head removal.
 * SetIsActive attaches the Markers2 project and permission handlers only while active and
 * recomputes once on activation. SetSelectedHeads copies the given list and recomputes.
 */
using System.Collections.Generic;
using System.Linq;
using aux;
using vim;
using ralveto;

namespace ui.screens.SceneAndScheduler
{
  internal class CanEditSelectedHeads : EventedProperty<bool>
  {
    private List<HeadData> selectedHeads;
    private bool isActive;

    public void SetIsActive(bool value)
    {
      if (this.isActive != value)
      {
        this.isActive = value;
        // Handlers are removed on every change of state, so turning the object back on re-adds
        // them exactly once instead of stacking duplicates.
        this.UnsubscribeFromEvents();
        if (value)
        {
          this.SubscribeForEvents();
          this.RefreshRights();
        }
      }
    }

    public void SetSelectedHeads(IReadOnlyList<HeadData> selectedHeads)
    {
      // The list is created lazily. Passing null before any selection exists returns early without
      // a refresh.
      if(this.selectedHeads == null)
      {
        if(selectedHeads == null)
          return;

        this.selectedHeads = new List<HeadData>(selectedHeads.Count);
      }

      this.selectedHeads.Clear();
      if(selectedHeads != null)
        this.selectedHeads.AddRange(selectedHeads);

      Refresh();
    }

    private void SubscribeForEvents()
    {
      Markers2.Instance.OnLoadedProjectChanged += LoadedProjectChangedHandler;
      Markers2.Instance.OnPermissionsChanged += RefreshRights;
    }

    // ReSharper disable once HeapView.BoxingAllocation
    private void UnsubscribeFromEvents()
    {
      Markers2.Instance.OnLoadedProjectChanged -= LoadedProjectChangedHandler;
      Markers2.Instance.OnPermissionsChanged -= RefreshRights;
    }

    private void LoadedProjectChangedHandler(Project proj) => this.RefreshRights();
    private void RefreshRights() => this.Refresh();

    private void Refresh()
    {
      if (this.isActive == false || (this.selectedHeads == null) || (this.selectedHeads.Count == 0))
      {
        this.Value = false;
        return;
      }
      
      var api = SceneProps.Instance;
      if (api == null)
      {
        Value = false;
        return;
      }

      // One removable head is enough. For example, three heads with only the second removable
      // gives true.
      Value = this.selectedHeads.Any(h => api.IsEnableHeadRemove(h.entity));      
    }
  }
}
