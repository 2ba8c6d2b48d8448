/*
 * Code-behind for a control whose task message list starts empty and is set only at
 * initialization.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using SharedGui.Scheduler.Helpers;

namespace SharedGui.Scheduler.Controls;

public partial class MessageListControl: UserControl
{
    public List<TaskMessage> Messages { get; init; } = [];

    public MessageListControl() => InitializeComponent();
}
