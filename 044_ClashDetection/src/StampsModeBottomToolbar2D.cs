/*
 * Adds a toggle to the stamps toolbar that flips the shared Halftone2dMode setting and shows it as
 * the toggle's state, 1 for on and 0 for off. The toggle is synced again from settings whenever
 * the toolbar or the toggle becomes visible while the toggle is enabled, so changes made elsewhere
 * are picked up. Init runs the base popup-blocker setup before wiring the click handler.
 */
using settings;
using UnityEngine;
using vim;

public class StampsModeBottomToolbar2D : StampsModeBottomToolbar
{

    [SerializeField]
    private ui.common.ToggleButton halftone2dModeToggle;

    private ApplicationOptions Settings => aux.Singleton<SettingsService>.Instance.CurrentSettings;

    protected override void Init()
    {
        base.Init();
        halftone2dModeToggle.clickCallback += Halftone2dModeToggle_clickCallback;
    }

    public override void SetVisible(bool visible)
    {
        base.SetVisible(visible);
        // A hidden toolbar or a disabled toggle skips the refresh; it happens on the next show.
        if (visible && halftone2dModeToggle.enabled)
        {
            RefreshHalftone2dMode();
        }
    }

    public void SetVisibleHalftone(bool value)
    {
        // If the enabled state already matches, nothing is done, so repeated calls don't refresh
        // the rect again.
        if (value != halftone2dModeToggle.enabled)
        {
            halftone2dModeToggle.setEnabled(value);
            halftone2dModeToggle.container.refreshRect();
            if (value)
            {
                RefreshHalftone2dMode();
            }
        }
    }

    private void Halftone2dModeToggle_clickCallback()
    {
        Settings.Halftone2dMode.Value = !Settings.Halftone2dMode.Value;
        RefreshHalftone2dMode();

        // The statistic is recorded only when this click turned the mode on, not when it turned it
        // off.
        if (Settings.Halftone2dMode.Value)
        {
            Statistics.AddSheetStat(StatActionType.SheetHalftone);
        }
    }

    private void RefreshHalftone2dMode()
    {
        halftone2dModeToggle.CurrentState = Settings.Halftone2dMode.Value ? 1 : 0;
    }
}
