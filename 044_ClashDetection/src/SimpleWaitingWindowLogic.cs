/*
 * Shows a modal waiting window around one asynchronous loader. Load shows the window and makes a
 * fresh token, and the loader's result is delivered only if that token is still current. Results
 * that arrive after a cancel or a newer Load are therefore dropped. Cancel, by button or Escape,
 * closes the window and runs the stored cancel action. The visibility property drives both the UI
 * toggle and the input registration.
 */
using aux;
using input2;
using loader;
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class SimpleWaitingWindowLogic : IToggleConsumer
{
    private SimpleWaitingWindowUI ui;
    private List<TriggerData> triggers;

    /// <summary>
    /// Compared by reference; Close sets it to null and every Load replaces it.
    /// </summary>
    private object requestToken;
    private EventedProperty<bool> IsVisible = new EventedProperty<bool>(false);
    private Action onCanceled;

    public SimpleWaitingWindowLogic()
    {
        ui = Singleton<SimpleWaitingWindowUI>.Instance;
        IsVisible.OnChanged += ChangeVisibility;

        ui.cancelElement.clickCallback += CancelHandler;
        triggers = new List<TriggerData>
        {
            UIHelper.Generate(ui.cancelElement, new HotKeyConfig[] { new HotKeyConfig(KeyCode.Escape, Array.Empty<KeyCode>()) })
        };
        iGUIHelper.RegisterIGUIMsg(IsVisible, false, this);
    }

    void ChangeVisibility(bool visible)
    {
        ui.Toggle(visible);
    }

    public void Load<DATA>(ILoader<DATA> process, Action<DATA> handler, Action onCanceled)
    {
        IsVisible.Value = true;
        this.onCanceled = onCanceled;
        requestToken = new object();
        object localRequestToken = requestToken;
        process.Load(delegate (DATA data)
        {
            // Fails when Close ran or a later Load issued a new token, so a stale result neither
            // closes the window nor reaches its handler.
            if (localRequestToken == requestToken)
            {
                Close();
                handler?.Invoke(data);
            }
        });
    }

    void CancelHandler()
    {
        // Copied first because Close clears onCanceled.
        var localCancelHandler = onCanceled;
        Close();
        localCancelHandler?.Invoke();
    }

    private void Close()
    {
        requestToken = null;
        IsVisible.Value = false;
        onCanceled = null;
    }

    public bool IsActive => IsVisible.Value;

    public void Consume(IReusableData inputData)
    {
        Strategy.Consume(inputData, triggers);
        inputData.ConsumeAllData();
    }

    public void Fill(Input2Log log)
    {
        log.Add("SimpleWaitingWindow");
        UIHelperShared.Fill(log, triggers, true);
    }
}
