/*
 * Exposes a bool that is true when the rights input is true and the presets input is false. It is
 * recomputed whenever either input reports a value.
 */
using aux;

namespace ui.screens.SceneAndScheduler
{
  internal class SaveModelsSelectionVisibleProp : EventedProperty<bool>
  {
    private bool hasRights;
    private bool hasPresets;

    public SaveModelsSelectionVisibleProp(
      IGetEventedProperty<bool> rightsObs,
      IGetEventedProperty<bool> hasPresetsObs)
    {
      TypeHelperShared.SetHandlerAndCall<bool>(rightsObs, value =>
      {
        hasRights = value;
        this.Refresh();
      });

      TypeHelperShared.SetHandlerAndCall<bool>(hasPresetsObs, value =>
      {
        hasPresets = value;
        this.Refresh();
      });
    }

    private void Refresh()
      => Value = hasRights && !hasPresets;
  }
}
