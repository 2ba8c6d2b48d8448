/*
 * Shows a modal message listing the values that a broken stamp type or stamp category refers to
 * but that the project lacks. It offers a clean-up action and a close action. One of the two
 * public Show overloads builds a quoted preset name and a window title, then hands off to the
 * private Show. That method stores the clean-up callback, makes the window visible, and joins the
 * missing values into one text. Setting Message then resizes the layout to fit that text. While
 * visible, the window takes input through IsActive and Consume, and Escape is bound to the close
 * button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using iGUI;
using input2;
using Localization;
using ui;
using ui.common;
using UnityEngine;

[RequireComponent(typeof(TransparencyAnimation))]
[RequireComponent(typeof(Area))]
public class BrokenStampMessage : MonoBehaviour, IToggleConsumer
{
    string _message;

    [SerializeField] iGUIElement messageWindowContainer = null;

    [Header("layout")]
    [SerializeField] iGUIElement verticalContainerPanel = null;
    [SerializeField] iGUIElement top = null;
    [SerializeField] iGUIElement middleTextContainer = null;
    [SerializeField] iGUIElement bottom = null;

    [Space]
    [SerializeField] Element title = null;
    [SerializeField] Element messageTitle = null;
    [SerializeField] Element messageLabel = null;
    [SerializeField] Element messageExplanation = null;
    [SerializeField] iGUIScrollViewExtented scroll = null;
    [SerializeField] Element blocker = null;

    [SerializeField] private int maxContentHeight = 200;
    
    [SerializeField] Element removeMissingsButton = null;
    [SerializeField] Element closeBtnButton = null;

    System.Action OnRemoveMissings;
    Animatable transparencyAnimation;

    List<TriggerData> triggers;

    /// <summary>
    /// Builds the input trigger list once, binding Escape to the close button, so Consume can match
    /// it later. It also registers VisibleProp with the iGUI helper, so visibility changes made
    /// through Visible are reported there.
    /// </summary>
    protected void Awake()
    {
        triggers = new List<TriggerData>{ UIHelper.Generate(closeBtnButton, new HotKeyConfig(KeyCode.Escape)) };
        transparencyAnimation = GetComponent<Animatable>();
        blocker.clickCallback += () => { };
        removeMissingsButton.clickCallback += RemoveMissingsButton_clickCallback;
        closeBtnButton.clickCallback += CloseBtnButton_clickCallback;


        iGUIHelper.RegisterIGUIMsg(VisibleProp, true, this);
    }

    #region IToggleConsumer

    private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();
    public bool Visible
    {
        get => transparencyAnimation.Visible;
        set
        {
            // Returns early when the value is unchanged, so VisibleProp fires only on a real
            // change.
            if (Visible == value) return;

            transparencyAnimation.Visible = value;
            this.VisibleProp.Value = value;
        }
    }

    public iGUIElement GestureBlockerElement => messageWindowContainer;

    #endregion

    /// <summary>
    /// Formats the name as "ABBR - Title" in quotes and puts it in the stamp-type title before the
    /// shared Show builds the body.
    /// </summary>
    public void Show(StampType stamp, StampBrokenHelper.MissingsDict missings, System.Action OnRemoveMissngs)
    {
        var preset = stamp.vimStampData;
        var presetName = $"\"{preset.StampAbbr} - {preset.Title}\"";

        title.Title = string.Format(UserText.StampTypeIsBroken, presetName);

        Show(false, presetName, missings, OnRemoveMissngs);
    }

    public void Show(StampsCategory category, StampBrokenHelper.MissingsDict missings, System.Action OnRemoveMissngs)
    {
        // A category without preset data logs an error and returns here, so the window stays as it
        // was and the callback is not stored.
        var preset = category.TryGetVimData();
        if (preset == null)
        {
            Debug.LogError("Category with null preset can never have missings");
            return;
        }

        var presetName = $"\"{preset.Title}\"";

        title.Title = string.Format(UserText.StampCategoryIsBroken, presetName);

        Show(true, presetName, missings, OnRemoveMissngs);
    }

    private void Show(bool isCategory, string presetName, StampBrokenHelper.MissingsDict missings, System.Action OnRemoveMissings)
    {
        this.OnRemoveMissings = OnRemoveMissings;
        // The window is made visible before the empty check, so an empty dictionary opens and then
        // closes it at once without calling the clean-up callback.
        Visible = true;


        if (!missings.Any())
        {
            CloseBtnButton_clickCallback();
            return;
        }

        var localizationImpl = LocalizationImpl.Instance;

        messageTitle.Title = UserText.TemplateValuesAreNotInProject;
        string expl = isCategory ? UserText.FixStampCategoryExplanation : UserText.FixStampTypeExplanation;
        messageExplanation.Title = string.Format(expl, $"\"{UserText.CleanUp}\"", presetName);

        removeMissingsButton.Title = string.Format(UserText.CleanUpExtended, presetName);

        // Each non-empty entry becomes "localized type: value list", and entries are separated by
        // a blank line. The first flag keeps a separator from appearing before the first entry.
        // Empty sets are logged and add nothing.
        bool first = true;
        string stackedMissings = "";
        foreach (var item in missings)
        {
            if (item.Value.Any())
            {
                if (!first)
                {
                    stackedMissings += "\n\n";
                }

                StampBrokenHelper.MissingType missingType = item.Key;
                HashSet<string> values = item.Value;
                stackedMissings += localizationImpl.Localize(StampsHelperShared.GetLocalizationString(missingType))
                                + ": "
                                + ListUtil.FormString(values.ToList());

                if (first) first = false;
            }
            else
            {
                Debug.LogError("missings should not contain empty sets");
            }
        }

        Message = stackedMissings;
    }

    private void CloseBtnButton_clickCallback()
    {
        Visible = false;
    }

    private void RemoveMissingsButton_clickCallback()
    {
        // The window hides before the callback runs, so whatever the callback opens is not covered
        // by this message.
        Visible = false;

        OnRemoveMissings?.Invoke();
    }

    /// <summary>
    /// Measures the text's height in the label's style at the label's current width, and sizes the
    /// scroll area and the label to that height. The outer panel gets the top and bottom heights
    /// plus the text height, capped at maxContentHeight. Example: top 40, bottom 50 and text 150
    /// give 240, which is over the 200 cap, so the panel becomes 200 and the middle container 110,
    /// and the rest of the text scrolls.
    /// </summary>
    private void UpdateUI(string text)
    {
        var width = new GUIContent(text);
        float top = this.top.getAbsoluteRectNonScaled().height;
        float bottom = this.bottom.getAbsoluteRectNonScaled().height;
        float areaWidth = messageLabel.getAbsoluteRectNonScaled().width;
        float reqestedHeight = messageLabel.Style.CalcHeight(width, areaWidth);
        scroll.areaHeight = reqestedHeight;
        (messageLabel as iGUIElement).setHeight(reqestedHeight);
        float messageHeight = top + reqestedHeight + bottom;
        if (messageHeight > maxContentHeight) {
            verticalContainerPanel.setHeight(maxContentHeight);
            middleTextContainer.setHeight(maxContentHeight - top - bottom);
        }

        else
        {
            verticalContainerPanel.setHeight(messageHeight);
            middleTextContainer.setHeight(reqestedHeight);   
        }
        
        messageWindowContainer.refreshRect();
    }

    private string Message
    {
        get => _message;
        set
        {
            // UpdateUI runs before the label's title is set, and it sizes from the string passed
            // in, not from the label's content.
            _message = value;
            this.UpdateUI(_message); 

            if (messageLabel != null) messageLabel.Title = _message;
        }
    }

    #region IInputReceiverMember

    public bool IsActive => Visible;

    /// <summary>
    /// After the triggers are matched, all input data is marked consumed, including input that no
    /// trigger matched.
    /// </summary>
    public void Consume(IReusableData inputData)
    {
        Strategy.Consume(inputData, triggers);
        inputData.ConsumeAllData();
    }

    public void Fill(Input2Log log)
    {
        log.Add("BrokenPresetMessage");
        UIHelperShared.Fill(log, triggers, true);
    }

    #endregion
}
