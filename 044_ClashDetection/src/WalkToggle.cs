/*
 * Binds a toggle button to the fly/walk mode. Clicking it or holding gamepad B flips FlyMode while
 * in the 3D state. The button shows walk as on when FlyMode is off, and it is interactable only
 * while collisions are present. Init must run before use, since it wires these events and adds the
 * Space hotkey trigger that Consume matches.
 */
using application.logic;
using aux;
using input2;
using System.Collections.Generic;
using System.Linq;
using ui6;
using UnityEngine;
using UnityEngine.Events;

public class WalkToggle : IConsumer
{
    ToggleButton6 toggleBtn;
    List<TriggerData> triggers;
    public WalkToggle(ToggleButton6 tgl)
    {
        toggleBtn = tgl;
        triggers = new List<TriggerData>();
    }
    TriggerData GetTrigger_RunWalk()
    {
        HotKeyConfig hkc = new HotKeyConfig(KeyCode.Space, HotkeyOptions.PartialMatch_NotBlocker_Letter);
        return UIHelper.Generate(toggleBtn.GetAreaForHotKey(), hkc);
    }

    FlyAndCollisions flyAndCollisions => RuntimePropertiesShared.Instance.flyAndCollisions;
    public void Init()
    {
        toggleBtn.OnClick.AddListener(ToggleFlyMode);

        Events.Subscribe<GamepadButtonsHolded>(OnGamepadButtonsHolded);

        var settingsService = Singleton<SettingsService>.Instance;
        // A navigation mode change re-checks interactability, just as a change in collision
        // presence does.
        settingsService.CurrentSettings.NavigationModeChanged += (from, to) => UpdateFlyWalkAccessibility();

        flyAndCollisions.AreCollisionsPresentChanged += (value) => UpdateFlyWalkAccessibility();
        flyAndCollisions.FlyModeChanged += OnFlyModeChanged;

        UpdateState();
        UpdateFlyWalkAccessibility();

        triggers.Add(GetTrigger_RunWalk());
    }

    /// <summary>
    /// Flips FlyMode only; the button itself is updated through the FlyModeChanged handler.
    /// </summary>
    private void ToggleFlyMode()
    {
        if (Singleton<FeaturesController>.Instance.Is3dState())
            flyAndCollisions.FlyMode = !flyAndCollisions.FlyMode;
    }
    void OnFlyModeChanged(bool fly)
    {
        UpdateState();
    }
    void UpdateState()
    {
        toggleBtn.SetState(!flyAndCollisions.FlyMode);
    }

    void UpdateFlyWalkAccessibility()
    {
        toggleBtn.SetInteractable(flyAndCollisions.AreCollisionsPresent);
    }

    void OnGamepadButtonsHolded(GamepadButtonsHolded ev)
    {
        // Any set of held buttons that contains B toggles, whatever else is held.
        if (ev.buttons.Contains(GamepadButtons.B))
            ToggleFlyMode();
    }

    public void Consume(IReusableData inputData)
    {
        Strategy.Consume(inputData, triggers);
    }

    public void Fill(Input2Log log)
    {
        UIHelperShared.Fill(log, triggers, true);
    }
}
