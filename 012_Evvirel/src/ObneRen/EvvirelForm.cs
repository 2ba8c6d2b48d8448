using System;
using System.Windows.Forms;

namespace ObneRen
{
    /// <summary>
    /// What the user picked in EvvirelForm; EvvirelPluginExport.Run carries it out. None (the form
    /// closed without a choice) runs nothing.
    /// </summary>
    public enum UserAction
    {
        None,
        Expor,
        IssueTracker,
        NewIssue,
    }

    /// <summary>
    /// The plug-in's dialog (PluginUserInterface): one button per action; a click keeps the action
    /// in m_action and closes the form.
    /// </summary>
    public class EvvirelForm : Form
    {
        public UserAction m_action = UserAction.None;

        public EvvirelForm()
        {
            Text = "Evvirel";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(8) };
            panel.Controls.Add(ActionButton("Export", UserAction.Expor));
            panel.Controls.Add(ActionButton("Issue Tracker", UserAction.IssueTracker));
            panel.Controls.Add(ActionButton("New Issue", UserAction.NewIssue));
            Controls.Add(panel);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
        }

        Button ActionButton(string text, UserAction action)
        {
            var button = new Button { Text = text, Width = 160, Tag = action };
            button.Click += (s, e) => Choose(action);
            return button;
        }

        /// <summary>Keeps the action and closes the dialog.</summary>
        public void Choose(UserAction action)
        {
            m_action = action;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
