/*
 * A modal dialog that offers to skip, install or postpone an available update. Show sets the
 * labels, stores the callback and message, and makes the dialog visible; each button hides the
 * dialog and then passes its Answer to the stored callback. Visibility comes from the Animatable
 * component and is mirrored into an EventedProperty registered with iGUIHelper, and while the
 * dialog is visible the projects screen is marked passive. Escape acts as Later, and any feature
 * state change hides the dialog without calling back.
 */
using System;
using System.Collections.Generic;
using ui.screens.gallery.mvc;
using aux;
using iGUI;
using input2;
using ui;
using ui.common;
using UnityEngine;

[RequireComponent(typeof(TransparencyAnimation))]
[RequireComponent(typeof(Area))]
public class UpdaterMessageBox : MonoBehaviour, IToggleConsumer, IConsumer
{
    public enum Answer
    {
        Skip,
        Install,
        Later,
    }

    [SerializeField]
    private Element title;

    [SerializeField]
    private Element messageLabel;

    [SerializeField]
    private iGUIElement messageWindowContainer;

    [SerializeField]
    private iGUIElement messageContainer;

    [SerializeField]
    private iGUIScrollViewExtented scroll;

    [SerializeField]
    private Element skipButton;
    
    [SerializeField]
    private Element installButton;

    [SerializeField]
    private Element laterButton;
    

    [SerializeField]
    private Element icon;

    /// <summary>
    /// Replaced on each Show, so a second Show before an answer drops the first callback.
    /// </summary>
    private Action<Answer> callback;
    
    private List<TriggerData> triggers;

    bool IToggleConsumer.IsActive => Visible;

    public bool Visible
    {
        get
        {
            return transparencyAnimation.Visible;
        }
        set
        {
            // Repeated values return early, so the passive flag and VisibleProp events change only
            // on a real transition.
            if (Visible == value)
            {
                return;
            }

            Singleton<ProjectsScreen>.Instance.GetComponent<iGUIElement>().passive = value;
            transparencyAnimation.Visible = value;
            VisibleProp.Value = value;
        }
    }

    Animatable transparencyAnimation;

    private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

    public iGUIElement GestureBlockerElement { get => messageWindowContainer; }

    void IConsumer.Consume(IReusableData inputData)
    {
        Strategy.Consume(inputData, triggers);
        // After its own triggers run, all input data is marked consumed.
        inputData.ConsumeAllData();
    }

    void IConsumer.Fill(Input2Log log)
    {
        log.Add("Updater Message Box");
        UIHelperShared.Fill(log, triggers, true);
    }

    private void InitHotkeys()
    {
        // Escape is bound to the Later button.
        triggers = new List<TriggerData>
        {
            UIHelper.Generate(laterButton, new HotKeyConfig(KeyCode.Escape)),
        };
    }

    protected void Awake()
    {
        transparencyAnimation = GetComponent<Animatable>();

        skipButton.clickCallback += () =>
        {
            FireCallback(Answer.Skip);
        };

        installButton.clickCallback += () =>
        {
            FireCallback(Answer.Install);
        };

        laterButton.clickCallback += () =>
        {
            FireCallback(Answer.Later);
        };

        // Hiding here skips FireCallback, so a state change closes the dialog with no answer
        // reported.
        Singleton<application.logic.FeaturesController>.Instance.CurrentStateChanged += (from, to) =>
        {
            Visible = false;
        };

        InitHotkeys();
        
        iGUIHelper.RegisterIGUIMsg(VisibleProp, true, this);
    }

    void FireCallback(Answer ans)
    {
        // Hides before invoking, so a callback that calls Show again leaves the dialog open.
        Visible = false;
        callback?.Invoke(ans);
    }

    private void Start()
    {
        GetComponent<Area>().clickCallback += () => { };
    }

    public void Show(Action<Answer> callback, string message)
    {
        title.Title = UserText.updater_UpdateAvailableShort;
        skipButton.Title = UserText.SkipUpdate;
        installButton.Title = UserText.InstallUpdate;
        this.callback = callback;
        Message = message;
        Visible = true;
    }

    void OnClose()
    {
        Visible = false;
    }

    string _message;
    string Message
    {
        get
        {
            return _message;
        }
        set
        {
            // Showing the same text again skips the relayout in UpdateUI.
            if (_message == value)
            {
                return;
            }

            _message = value;
            UpdateUI(_message);

            if (messageLabel != null)
            {
                messageLabel.Title = _message;
            }
        }
    }

    /// <summary>
    /// Measures the text height at the label's current unscaled width, then resizes the label and
    /// the scroll area to it before refreshing the window.
    /// </summary>
    void UpdateUI(string text)
    {
        GUIContent content = new GUIContent(text);
        float labelWidth = messageLabel.getAbsoluteRectNonScaled().width;
        float height = messageLabel.Style.CalcHeight(content, labelWidth);
        scroll.areaHeight = height;
        messageLabel.setHeight(height);
        messageWindowContainer.refreshRect();
    }
}
