/*
 * Checkbox that takes its own default style and wires a template Button named PART_InfoButton to
 * call ShowHelpDialog on this control.
 */
using System.Windows;
using SharedGui.Extensions;

namespace SharedGui.CustomControls
{
    public class CheckBox : System.Windows.Controls.CheckBox
    {
        static CheckBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CheckBox),
                new FrameworkPropertyMetadata(typeof(CheckBox)));
        }

        public override void OnApplyTemplate()
        {
            // A missing part, or one that is not a Button, is skipped.
            if (GetTemplateChild("PART_InfoButton") is System.Windows.Controls.Button infoButton)
            {
                infoButton.Click += (_, _) => this.ShowHelpDialog();
            }
            
            base.OnApplyTemplate();
        }
    }
}
