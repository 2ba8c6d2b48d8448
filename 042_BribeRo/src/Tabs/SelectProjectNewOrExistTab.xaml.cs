/*
 * Asks whether to create a new project or use an existing one, and answers through a one-shot
 * callback: true for new, false for existing, null on Cancel or window close. The callback is
 * cleared before it is called, so only the first of OK, Cancel or a close gives an answer.
 */
using System;
using System.Windows.Controls;

namespace BribeRo.Tabs;

public partial class SelectProjectNewOrExistTab
{
    internal AnswerDelegate Answer;

    public SelectProjectNewOrExistTab()
    {
        InitializeComponent();
    }

    public void Show(AnswerDelegate answer)
    {
        Answer = answer;

        // Each Show starts with New preselected.
        new_or_exist_new.IsChecked = true;
    }

    public delegate void AnswerDelegate(bool? isNew);

    private void OkButton_OnClick(object sender, EventArgs e)
    {
        if (Answer != null)
        {
            var answer = Answer;
            Answer = null;

            if (answer != null)
            {
                // An IsChecked value of null counts as not new, so the answer is false.
                if (new_or_exist_new.IsChecked ?? false)
                {
                    answer(true);
                }
                else
                {
                    answer(false);
                }
            }
        }
    }

    private void CancelButton_OnClick(object sender, EventArgs e)
    {
        if (Answer != null)
        {
            var answer = Answer;
            Answer = null;

            answer(null);
        }
    }

    internal void OnWindowClosed()
    {
        if (Answer != null)
        {
            // A close after an answer finds Answer null and does nothing.
            var answer = Answer;
            Answer = null;

            answer(null);
        }
    }
}
