/*
 * Forwards opening and closing of the preset editor to the PresetEditorController singleton.
 * CloseWithoutSaving skips the call when the controller was never instantiated, while both open
 * methods reach the controller directly.
 */
using aux;

public class PresetEditorPresenter
{
    public static PresetEditorPresenter Instance => LSingleton<PresetEditorPresenter>.Instance;

    private PresetEditorController controller => Singleton<PresetEditorController>.Instance;

    public void Open(PresetEditorController.Connector connector)
    {
        controller.Open(connector);
    }

    public void CloseWithoutSaving(PresetEditorController.Connector connector)
    {
        if (Singleton<PresetEditorController>.IsInstantiated())
        {
            controller.CloseWithoutSaving(connector);
        }
    }

    public void OpenWindowWithSelectedPreset(PresetEditorController.Connector connector, PropertiesPresetData preset)
    {
        controller.Open(connector);
        // Open runs first, then SelectPreset marks the given preset in the opened editor.
        PresetEditorController.Instance.SelectPreset(preset);
    }
}
