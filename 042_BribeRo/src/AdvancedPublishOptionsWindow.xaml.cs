/*
 * Edits a set of publish options held on an ExportParams object, with one check box per option.
 * Setup first builds the check boxes in the order the options are given, then fills each one from
 * its option's GetValue. The stored (option, check box) pairs let ApplyChanges pass each box's
 * state to the matching option's SetValue. Only the OK button applies changes, so Cancel or
 * closing the window leaves the parameters as they were.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using vimexp;
using vim;
using Debug = ralveto.Utils.Debug;

namespace BribeRo;

public partial class AdvancedPublishOptionsWindow
{
    /// <summary>
    /// Holds each option next to the check box built for it, in list order; ApplyChanges writes
    /// every box back to its own option through these pairs.
    /// </summary>
    private List<(AdvancedPublishOption option, SharedGui.Controls.OptionWithTooltip checkBox)> _checkBoxes;
    /// <summary>
    /// The parameters given to Setup; OK passes this same object to each option's SetValue.
    /// </summary>
    private vim.ExportParams _exportParams;

    public AdvancedPublishOptionsWindow()
    {
        InitializeComponent();
    }

    private void Initialize(IReadOnlyList<AdvancedPublishOption> optionsDescs)
    {
        _checkBoxes = new List<(AdvancedPublishOption option, SharedGui.Controls.OptionWithTooltip checkBox)>(optionsDescs.Count);
        foreach (var optionDesc in optionsDescs)
        {
            var checkBox = new SharedGui.Controls.OptionWithTooltip
            {
                Header = optionDesc.Name,
                Tooltip = optionDesc.Tooltip,
                IconType = optionDesc.Warning ? SharedGui.IconType.Warning : SharedGui.IconType.Info
            };
            // Check boxes are appended in list order, so the panel shows the options in the order
            // received.
            OptionsPanel.Children.Add(checkBox);

            _checkBoxes.Add((optionDesc, checkBox));
        }
    }

    public void Setup(IReadOnlyList<AdvancedPublishOption> optionsDescs, ExportParams exportParams)
    {
        // The check boxes must exist before values can be loaded into them, so Initialize runs
        // first.
        Initialize(optionsDescs);
        _exportParams = exportParams;
        foreach (var (option, checkBox) in _checkBoxes)
        {
            var optionValue = option.GetValue(_exportParams);
            checkBox.IsChecked = optionValue;
        }
    }

    private void ApplyChanges()
    {
        foreach (var (option, checkBox) in _checkBoxes)
        {
            var optionValue = checkBox.IsChecked;
            option.SetValue(_exportParams, optionValue);
        }
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Values are written back only here; Cancel and a plain close never call ApplyChanges.
        ApplyChanges();
        Close();
    }

    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Clear()
    {
        _exportParams = null;
        _checkBoxes = null;
    }

    private void OnClosed(object sender, EventArgs e)
    {
        // Both references are dropped when the window closes, so the window no longer holds the
        // caller's parameters.
        Clear();
    }

    private void AdvancedImportOptionsWindow_OnInitialized(object sender, EventArgs e)
    {
        // The window stays above other windows only when the debug Topmost flag is set.
        Topmost = Debug.Topmost;
    }
}
