/*
 * Shows a combo box of positioning choices, with description text that depends on whether the flow
 * is an import or an export, and reports one answer through a callback. OK passes the selected
 * item's type and name. Cancel or closing the window passes null and an empty string. The callback
 * is stored by Show and cleared before it runs, so each Show produces at most one answer.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using SharedGui.Scheduler.Helpers;

namespace BribeRo.Tabs;

public partial class ExportPositioningTab
{
    public readonly struct ShowArgs(IEnumerable<PositioningUiItem> positioningItems, bool isImport)
    {
        public IEnumerable<PositioningUiItem> PositioningItems { get; } = positioningItems;
        public bool IsImport { get; } = isImport;
    }

    public delegate void AnswerDelegate(vim.PositioningType? positioningType, string positioningName);

    private AnswerDelegate _answer;

    public ExportPositioningTab()
    {
        InitializeComponent();
    }

    public void Show(ShowArgs args, AnswerDelegate answer)
    {
        _answer = answer;
        PositioningTextBlock.Text = args.IsImport
            ? PellaTia.Resources.ModelPositioningImportDescription
            : PellaTia.Resources.ModelPositioningDescription;

        PositioningComboBox.ItemsSource = args.PositioningItems;
        // Preselects the first entry so that OK has an item to read without the user having to
        // pick one.
        PositioningComboBox.SelectedIndex = 0;

    }

    internal void OnWindowClosed()
    {
        ClearAndInvokeAnswer(null, string.Empty);
    }

    private void CancelButton_Click(object sender, EventArgs e)
    {
        ClearAndInvokeAnswer(null, string.Empty);
    }

    private void OkButton_Click(object sender, EventArgs e)
    {
        var selected = (PositioningUiItem)PositioningComboBox.SelectedItem;
        ClearAndInvokeAnswer(selected.PositioningType, selected.Name);
    }

    /// <summary>
    /// Copies the delegate and nulls the field before invoking it, so a re-entrant or later call
    /// (for example, Cancel followed by a window close) returns early instead of answering twice.
    /// </summary>
    private void ClearAndInvokeAnswer(vim.PositioningType? positioningType, string positioningName)
    {
        if (_answer == null)
        {
            return;
        }

        var answer = _answer;
        _answer = null;
        answer(positioningType, positioningName);
    }
}
