/*
 * Shows a modal window saying a filter preset refers to items that no longer exist, lists those
 * items grouped by filter rule type, and offers to clean them up or to close. Show stores the two
 * callbacks, makes the window visible, then builds the message text; assigning Message resizes the
 * layout through UpdateUI and then sets the label. Both buttons hide the window before calling
 * their callback, and Escape reaches the close button through the trigger list run in Consume.
 * Visibility is held by the Animatable component and copied into VisibleProp, which Awake
 * registers with the GUI message handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using Localization;
using issue;
using issue.filter;
using iGUI;
using input2;
using ui;
using ui.common;
using UnityEngine;
using ui.text;


[RequireComponent(typeof(TransparencyAnimation)), RequireComponent(typeof(ui.common.Area))]
public class BrokenPresetMessage : MonoBehaviour, IToggleConsumer
{
    /// <summary>
    /// Copy of Visible for the registration done in Awake; the Visible setter keeps the two in
    /// step.
    /// </summary>
    private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

    private string _message;

    [SerializeField]
    private iGUI.iGUIElement messageWindowContainer;

    [Header("layout"), SerializeField]
    private iGUIElement verticalContainerPanel;
    [SerializeField]
    private iGUIElement top;
    [SerializeField]
    private iGUIElement middleTextContainer;
    [SerializeField]
    private int maxContentHeight = 200;
    [SerializeField]
    private iGUIElement bottom;

    [Space, SerializeField]
    private Element title;
    [SerializeField]
    private Element messageTitle;
    [SerializeField]
    private Element messageLabel;
    [SerializeField]
    private Element messageExplanation;
    [SerializeField]
    private iGUIScrollViewExtented scroll;

    [SerializeField]
    private Element blocker;
    [SerializeField]
    private Element removeMissingsButton;
    [SerializeField]
    private Element closeBtnButton;

    private Action OnRemoveMissngs;
    private Action OnCancel;

    private Animatable transparencyAnimation;

    /// <summary>
    /// Set by Show; when false, the explanation and the clean-up button are disabled and UpdateUI
    /// counts no bottom height.
    /// </summary>
    private bool hasRightsToChangePreset;

    /// <summary>
    /// Hotkey triggers built once in Awake, run by Consume and listed by Fill.
    /// </summary>
    private List<TriggerData> triggers;
    protected void Awake()
    {
        // Escape is bound to the close button, so it acts like a click on close: hide the window
        // and call OnCancel.
        triggers = new List<TriggerData>
        {
            UIHelper.Generate(closeBtnButton, new HotKeyConfig(KeyCode.Escape))
        };

        transparencyAnimation = GetComponent<Animatable>();
     
        blocker.clickCallback += () => { }; // всегда блокируем
        removeMissingsButton.clickCallback += RemoveMissingsButton_clickCallback;
        closeBtnButton.clickCallback += CloseBtnButton_clickCallback;

        iGUIHelper.RegisterIGUIMsg(VisibleProp, true, this);
    }

    /// <summary>
    /// The callbacks are stored before anything else because the empty case below already calls
    /// OnCancel.
    /// </summary>
    public void Show(PresetCore presetCore, Action OnRemoveMissngs, Action OnCancel, bool hasRightsToChangePreset)
    {
        this.hasRightsToChangePreset = hasRightsToChangePreset;

        title.Title = string.Format(UserText.PresetIsBroken, "\"" + presetCore.nameStr + "\"");

        this.OnRemoveMissngs = OnRemoveMissngs;
        this.OnCancel = OnCancel;

        messageExplanation.setEnabled(hasRightsToChangePreset);
        removeMissingsButton.setEnabled(hasRightsToChangePreset);

        // The window is made visible before the missing ids are read; when there are none it is
        // closed again at once.
        Visible = true;

        Dictionary<IssueFilterRuleType, HashSet<string>> missingValues = presetCore.GetMissingIdsLink();

        // Nothing is missing: close as if close were pressed, which also runs OnCancel, and keep
        // the previous message text.
        if(!missingValues.Any())
        {
            CloseBtnButton_clickCallback();
            return;
        }

        var localizer = LocalizationImpl.Instance;

        messageTitle.Title = UserText.CantApplyBrokenPreset;
        messageExplanation.Title = string.Format(UserText.FixPresetExplanation, "\"" + UserText.CleanUp + "\"");
        removeMissingsButton.Title = UserText.CleanUp;

        // Groups are joined with a blank line; first suppresses the separator before the first
        // non-empty group, so two groups give "A: x, y\n\nB: 3".
        bool first = true;
        string result = "";

        foreach (var pair in missingValues)
        {
            if(pair.Value.Any())
            {
                if(!first)
                {
                    result += "\n\n";
                }

                var type = pair.Key;
                var set = pair.Value;

                // Types with readable ids list the ids themselves; other types show only how many
                // ids are missing.
                if (IssueFiltersHelper.IsReadableIds(type))
                {
                    // ToList builds a new list, so the in-place replacement in
                    // ValidateReadableIdsList leaves the preset's own set unchanged.
                    var readableValues = ValidateReadableIdsList(type, set.ToList(), localizer);
                    result += localizer.Localize(IssueFiltersHelper.GetLocalizationString(type)) + ": " + ListUtil.FormString(readableValues);
                }
                else
                    result += localizer.Localize( IssueFiltersHelper.GetLocalizationString(type)) + ": " + set.Count;

                if (first) first = false;
            }
            else
                Debug.LogError("missings should not contain empty sets");
        }
        // Assigning Message sizes the window for the text and then sets the label.
        Message = result;
    }



    /// <summary>
    /// Replaces the fixed ByStamp2 id with a localized "&lt;Any stamp&gt;" label, so that entry shows
    /// as a readable name instead of a raw id. Changes the passed list in place.
    /// </summary>
    private List<string> ValidateReadableIdsList(IssueFilterRuleType type, List<string> values, LocalizationImpl localizer)
    {
        if (type == IssueFilterRuleType.ByStamp2) // check for special non-error case, because unselected  mean Any stamp
        {
            for (int i = 0; i < values.Count; i++)
            {
                if (values[i] == "78f63fa3-0bfa-44ec-928f-5c92bab647f2")
                {
                    values[i] = localizer.Localize("<Any stamp>");
                }
            }
        }    
        return values;
    }

    /// <summary>
    /// Shared by the close button, the Escape trigger and the empty case in Show.
    /// </summary>
    void CloseBtnButton_clickCallback()
    {
        Visible = false;

        OnCancel?.Invoke();
    }

    void RemoveMissingsButton_clickCallback()
    {
        Visible = false;

        OnRemoveMissngs?.Invoke();
    }

    /// <summary>
    /// Gives the label its full computed height inside the scroll area, while the outer panel grows
    /// with the content up to maxContentHeight. Example: top 40, bottom 30 and label 180 give 250
    /// &gt; 200, so the panel becomes 200 and the middle area 130, and the remaining label height
    /// scrolls.
    /// </summary>
    void UpdateUI(string text)
    {
        // gui related things
        GUIContent content = new GUIContent(text);

        // compute total height
        float topHeight = (top.getAbsoluteRectNonScaled().height);
        float bottomHeight = hasRightsToChangePreset ? (bottom.getAbsoluteRectNonScaled().height) : 0; // no bottom container for viewer
        float labelWidth = messageLabel.getAbsoluteRectNonScaled().width;

        // compute labels height
        float labelHeight = messageLabel.Style.CalcHeight(content, labelWidth);

        // UI till auto-calculate contents size (like height)
        scroll.areaHeight = labelHeight;
        messageLabel.setHeight(labelHeight);

        float increasedHeight = topHeight + labelHeight + bottomHeight;

        if (increasedHeight > maxContentHeight)
        {
            // max height int sets -> use scroll
            verticalContainerPanel.setHeight(maxContentHeight);
            middleTextContainer.setHeight(maxContentHeight - topHeight - bottomHeight);
        }
        else
        {
            // fit contents
            verticalContainerPanel.setHeight(increasedHeight);
            middleTextContainer.setHeight(labelHeight);
        }

        // Recomputes the window rectangle so the new heights take effect.
        messageWindowContainer.refreshRect();
    }

    string Message
    {
        get { return _message; }
        set
        {
            _message = value;
            UpdateUI(_message);

            if (messageLabel != null)
                messageLabel.Title = _message;
        }
    }

    public bool Visible {

        get { return transparencyAnimation.Visible; }
        set

        {
            // Repeated assignments are ignored, so VisibleProp changes only on a real change.
            if (this.Visible == value) return;


            this.transparencyAnimation.Visible = value;
            this.VisibleProp.Value = value;

        }
    }


    /// <summary>
    /// After the triggers run, all remaining input is consumed so none reaches elements behind the
    /// window.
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
    public iGUIElement GestureBlockerElement => messageWindowContainer;
    public bool IsActive => Visible;
}
