/*
 * Binds a toggle button to the shared gyroscope activation flag. After Init, a click flips the
 * flag only while the 3D state is active, each change of the flag updates the button, and every
 * screen change turns the gyroscope off.
 */
using application.logic;
using ui6;
using UnityEngine;
using UnityEngine.UI;

public class GyroscopeToggleLogic
{
    public static bool IsGyroscopeActivated
    {
        get => GyroscopeController.Instance.IsActivated;

        private set => GyroscopeController.Instance.IsActivated = value;
    }

    private ToggleButton6 toggleBtn;

    public GyroscopeToggleLogic(ToggleButton6 tgl)
    {
        toggleBtn = tgl;
    }

    public void Init()
    {
        // Init wires all three handlers and then syncs the button with the current flag once.
        toggleBtn.OnClick.AddListener(ToggleGyroscopeMode);

        aux.Singleton<FeaturesController>.Instance.CurrentStateChanged += OnScreenWasChanged;
        GyroscopeController.Instance.OnIsActivatedWasChanged += RefreshGyroState;
        RefreshGyroState();
    }

    public void ToggleGyroscopeCanBeVisible(bool isEnabled)
    {
        // Bitwise & on bools is a plain AND, so the button shows only when the gyroscope is
        // supported and the caller enables it.
        toggleBtn.gameObject.SetActive(GyroscopeController.IsGyroscopeSupported & isEnabled);
    }

    private void ToggleGyroscopeMode()
    {
        if (aux.Singleton<FeaturesController>.Instance.Is3dState())
        {
            IsGyroscopeActivated = !IsGyroscopeActivated;
        }
    }

    private void RefreshGyroState()
    {
        toggleBtn.SetState(IsGyroscopeActivated);
    }

    private void OnScreenWasChanged(ScreensEnum from, ScreensEnum to)
    {
        // Any screen transition turns the gyroscope off, whatever the from and to screens are.
        IsGyroscopeActivated = false;
    }
}
