/*
 * Notification tip that can be permanently dismissed through a PlayerPrefs key and optionally
 * limited to one showing per run. Init must supply the key and a text provider before
 * ShowIfNotRemembered is called. Start wires the done and don't-notify buttons and builds hotkey
 * triggers that the input system feeds through Consume while the tip reports itself active.
 */
using input2;
using aux;
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.UI;
using cde;

public class NotificationTip5 : MonoBehaviour, input2.IToggleConsumer
{
    [SerializeField] RectTransform container;
    [SerializeField] Text caption;
    [SerializeField] Button doneBtn;
    [SerializeField] Button dontNotifyBtn;

    [SerializeField] bool resetSaveKeyInEditor;

    public event Action OnDone;
    public event Action OnDontNotify;

    string saveNotifyKey;
    Func<string> localizationProvider;
    bool showOnceInARun;

    bool showedOnThisRun;

    List<TriggerData> triggers;

    /// <summary>
    /// showOnceInARun defaults to true, so by default the tip appears at most once per run.
    /// </summary>
    public void Init(string saveNotifyKey, Func<string> localizationProvider, bool showOnceInARun = true)
    {
        this.saveNotifyKey = saveNotifyKey;
        this.localizationProvider = localizationProvider;
        this.showOnceInARun = showOnceInARun;
    }

    public bool ShowIfNotRemembered()
    {
        if (CanShow())
        {
            Show();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Bypasses the checks but still marks the tip as shown, so a later ShowIfNotRemembered in
    /// once-per-run mode returns false.
    /// </summary>
    public void Show()
    {
        showedOnThisRun = true;
        Visible = true;
    }

    bool CanShow()
    {
        return !UserClickedDontNotify() && !(showOnceInARun && showedOnThisRun);
    }

    bool UserClickedDontNotify()
    {
        // A missing key reads as 1, meaning not dismissed; DontNotifyBtn_clickCallback stores 0 to
        // dismiss.
        return PlayerPrefs.GetInt(saveNotifyKey, 1) != 1;
    }

    public void HideIfVisible()
    {
        Visible = false;
    }

    void Start()
    {
        doneBtn.onClick.AddListener(DoneBtn_clickCallback);
        dontNotifyBtn.onClick.AddListener(DontNotifyBtn_clickCallback);
        InitHotkeys();
    }

    /// <summary>
    /// Triggers are built in Start, so input consumed before then passes a null list.
    /// </summary>
    public void Consume(IReusableData inputData)
    {
        Strategy.Consume(inputData, triggers);
    }

    void input2.IConsumer.Fill(Input2Log log)
    {
        log.Add("Notification Tooltip");
        UIHelperShared.Fill(log, triggers, true);
    }

    void InitHotkeys()
    {
        // Escape and Return are both bound to the done button, so either closes the tip the same
        // way as clicking it.
        triggers = new List<TriggerData>
        {
             UIHelperShared.Generate(doneBtn, new HotKeyConfig(KeyCode.Escape),
                new HotKeyConfig(KeyCode.Return))
        };
    }

    private bool Visible
    {
        get => gameObject.activeSelf;
        // Showing re-reads the caption from the localization provider, so the text reflects the
        // provider at the moment of display.
        set
        {
            gameObject.SetActive(value);
            if (value)
                Reposition();
        }
    }

    public bool IsActive => Visible;

    void Reposition()
    {
        var text = localizationProvider();
        caption.text = text;
    }

    void DontNotifyBtn_clickCallback()
    {
        PlayerPrefs.SetInt(saveNotifyKey, 0);
        Visible = false;
        OnDontNotify?.Invoke();
    }

    private void DoneBtn_clickCallback()
    {
        Visible = false;
        OnDone?.Invoke();
    }
}
