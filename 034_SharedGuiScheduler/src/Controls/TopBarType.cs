/*
 * Top bar variants; Default is the TopBarControl property's default.
 */
namespace SharedGui.Scheduler.Controls;

public enum TopBarType
{
    Default,
    Simple
}
