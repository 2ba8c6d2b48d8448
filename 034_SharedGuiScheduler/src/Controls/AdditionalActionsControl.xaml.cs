/*
 * Code-behind for a user control that only builds its XAML-defined content.
 */
using System.Windows.Controls;

namespace SharedGui.Scheduler.Controls
{
    public partial class AdditionalActionsControl : UserControl
    {
        public AdditionalActionsControl()
        {
            InitializeComponent();
        }
    }
}
