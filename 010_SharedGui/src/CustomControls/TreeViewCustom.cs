namespace SharedGui.CustomControls;

#if false // repeat of IconPosition in IconButton.cs
/// <summary>
/// Which side of a tree item its icon sits on.
/// </summary>
public enum IconPosition
{
    Left,
    Right
}
#endif

public enum TreeViewItemType
{
    Default,
    Wide
}
