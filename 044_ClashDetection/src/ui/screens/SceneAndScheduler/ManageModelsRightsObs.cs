/*
 * Combines a selected-count input, checked by a caller-supplied predicate, with an edit-rights
 * input into one bool that is true only when both pass.
 */
using System;
using aux;

namespace ui.screens.SceneAndScheduler
{
  internal class ManageModelsRightsObs : EventedProperty<bool>
  {
    private bool canEditSelectedHeads;
    private bool passCountCondition;

    public ManageModelsRightsObs(
      IGetEventedProperty<int> countSelected, 
      Func<int, bool> countCondition, 
      IGetEventedProperty<bool> canEditSelectedHeads)
    {
      TypeHelperShared.SetHandlerAndCall<int>(countSelected, value =>
      {
        // A null predicate yields null, which does not equal true, so the count condition fails.
        passCountCondition = countCondition?.Invoke(value) == true;
        this.Refresh();
      });

      TypeHelperShared.SetHandlerAndCall<bool>(canEditSelectedHeads, value =>
      {
        this.canEditSelectedHeads = value;
        this.Refresh();
      });
    }

    private void Refresh()
      => Value = canEditSelectedHeads && passCountCondition;
  }
}
