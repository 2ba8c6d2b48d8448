/*
 * Modal popup that asks which project caches to clear and reports the choice through a callback.
 * Show switches the feature controller into the message-box state, resets a ClearCacheOptionsModel
 * to its defaults and reveals the canvas. Checkbox clicks write into the model, and the model's
 * OnChanged repaints the checkboxes. Yes hides the popup and passes the model's Options to the
 * handler; No, Close and leaving the message-box state only hide it. Return and Escape are bound
 * to Yes and No, and the popup registers itself as an input blocker.
 */
using System;
using System.Collections.Generic;
using static amazon.lib.RevisionControl;
using application.logic;
using @async;
using aux;
using input2;
using ui7;
using UnityEngine;
using UnityEngine.UI;
using amazon.lib;

public sealed class ClearCachePopup : MonoBehaviour, IToggleConsumer
{
    [Header("common")]
    [SerializeField]
    private Canvas root;

    public bool IsVisible
    {
        get => root.enabled;

        set
        {
            if (IsVisible == value) return;
            // Hiding while still in the message-box state hands that state back; the early return
            // above keeps a repeated hide from reverting twice.
            if (!value && Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.MEASSAGE_BOX)
            {
                Singleton<FeaturesController>.Instance.RevertState(true);
            }
            root.enabled = value;
            VisibleProp.Value = IsVisible;
        }
    }

    [Space]
    [SerializeField]
    private Button yesButton;

    [SerializeField]
    private Button noButton;

    [SerializeField]
    private Button closeButton;

    [Space]
    [SerializeField]
    private Text messageElement;

    [Header("Options")]

    [SerializeField]
    private Checkbox7 allElement;

    [SerializeField]
    private Checkbox7 modelsIssuesDocsElement;

    [SerializeField]
    private Checkbox7 offlineSettingElement;

    [SerializeField]
    private Checkbox7 export2EvvirelElement;

    [SerializeField]
    private Checkbox7 cachedMetadatatElement;

    private void Repaint()
    {
        var message = UserText.ClearCacheMessage;
        messageElement.text = string.Format(message, ProjectTitle);

        // With no model every checkbox shows Undefined; All is set last, after the individual
        // boxes.
        modelsIssuesDocsElement.SetState(Model?.ModelsIssuesDocuments.Value.ToCheckboxStatesEnum() ?? CheckboxStatesEnum.Undefined, false);
        cachedMetadatatElement.SetState(Model?.CachedMetadata.Value.ToCheckboxStatesEnum() ?? CheckboxStatesEnum.Undefined, false);
        export2EvvirelElement.SetState(Model?.Export2EvvirelSettings.Value.ToCheckboxStatesEnum() ?? CheckboxStatesEnum.Undefined, false);
        offlineSettingElement.SetState(Model?.OfflineAvailabilitySettings.Value.ToCheckboxStatesEnum() ?? CheckboxStatesEnum.Undefined, false);
        allElement.SetState(Model?.All.Value.ToCheckboxStatesEnum() ?? CheckboxStatesEnum.Undefined, true);
    }

    public string ProjectTitle
    {
        get => _projectTitle;
        private set
        {
            if (_projectTitle == value) return;
            _projectTitle = value;
        }
    }
    private string _projectTitle = string.Empty;

    private ClearCacheOptionsModel _model;

    /// <summary>
    /// Swapping the model moves the Repaint subscription from the old instance to the new one and
    /// repaints at once.
    /// </summary>
    private ClearCacheOptionsModel Model
    {
        get => _model;
        set
        {
            if (_model == value) return;
            if (_model != null)
            {
                _model.OnChanged -= Repaint;
            }
            _model = value;
            if (_model != null)
            {
                _model.OnChanged += Repaint;
            }
            Repaint();
        }
    }

    /// <summary>
    /// Must run after Model is assigned, as Start does, or it returns without wiring anything. The
    /// handlers read Model when they fire, and the All box writes every flag through SetOptions.
    /// </summary>
    private void Subscribe()
    {
        if (Model == null) return;
        allElement.CheckedChanged += value => Model.SetOptions(value);
        modelsIssuesDocsElement.CheckedChanged += value => Model.ModelsIssuesDocuments.Value = value;
        cachedMetadatatElement.CheckedChanged += value => Model.CachedMetadata.Value = value;
        export2EvvirelElement.CheckedChanged += value => Model.Export2EvvirelSettings.Value = value;
        offlineSettingElement.CheckedChanged += value => Model.OfflineAvailabilitySettings.Value = value;
    }

    public static ClearCachePopup Instance => Singleton<ClearCachePopup>.Instance;

    private void Start()
    {
        yesButton.onClick.AddListener(decisionHandler1);
        noButton.onClick.AddListener(decisionHandler2);
        closeButton.onClick.AddListener(decisionHandler2);

        Singleton<FeaturesController>.Instance.CurrentStateChanged += (from, to) =>
        {
            if (from != ScreensEnum.MEASSAGE_BOX) return;
            IsVisible = false;
        };

        InitHotkeys();

        Model = new ClearCacheOptionsModel();
        Subscribe();

        VisibleProp.Value = IsVisible;
        iGUIHelper.RegisterUI5Msg(VisibleProp);
    }

    private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

    private InterruptionViewParams viewParams;

    public void Show(string projectTitle, Action<ClearCacheOptions> clearDataHandler)
    {
        // Proceeds if the state switch succeeds or the message-box state is already current, so a
        // second Show while open just refreshes the popup.
        if (!Singleton<FeaturesController>.Instance.ChangeCurrentState(ScreensEnum.MEASSAGE_BOX) && Singleton<FeaturesController>.Instance.CurrentState != ScreensEnum.MEASSAGE_BOX)
        {
            return;
        }

        // Only DecisionReaction1 is set, so No and Close do nothing beyond hiding. Options is read
        // at confirm time, so checkbox changes made after Show are included.
        viewParams = new InterruptionViewParams
        {
            DecisionReaction1 = () =>
            {
                if (Model != null)
                {
                    clearDataHandler?.Invoke(Model.Options);
                }
            }
        };

        ProjectTitle = projectTitle;
        // Each Show starts from the Reset defaults rather than from the previous choice.
        Model?.Reset();
        Repaint();
        IsVisible = true;
    }

    void decisionHandler1()
    {
        // Hides first, so a message-box state that is still current is reverted before the yes
        // reaction passes the model's Options to the handler.
        IsVisible = false;
        viewParams.DecisionReaction1?.Invoke();
    }

    void decisionHandler2()
    {
        IsVisible = false;
        viewParams.DecisionReaction2?.Invoke();
    }

    #region HotKeys
    bool IToggleConsumer.IsActive => IsVisible;
    void IConsumer.Consume(IReusableData inputData)
    {
        // Runs the popup's own Return and Escape triggers first, then consumes the rest of the
        // input data.
        Strategy.Consume(inputData, hotKeys);
        inputData.ConsumeAllData();
    }
    void IConsumer.Fill(Input2Log log)
    {
        log.Add("Clear cache project popup");
        UIHelperShared.Fill(log, hotKeys, true);
    }

    private List<TriggerData> hotKeys;

    private void InitHotkeys()
    {
        hotKeys = new()
        {
            GetTrigger_Ok(),
            GetTrigger_Cancel()
        };

        // IsActive follows IsVisible, so the blocker only reports itself active while the popup is
        // shown.
        LSingleton<Input2>.Instance.RegisterBlocker(this);
    }

    TriggerData GetTrigger_Ok() => UIHelper.Generate(yesButton,
        new HotKeyConfig(KeyCode.Return)
        );
    TriggerData GetTrigger_Cancel() => UIHelper.Generate(noButton,
        new HotKeyConfig(KeyCode.Escape)
        );
    #endregion
}
