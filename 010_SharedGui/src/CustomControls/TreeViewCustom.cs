namespace SharedGui.CustomControls;

/// <summary>
/// Which side of a tree item its icon sits on.
/// </summary>
public enum IconPosition
{
    Left,
    Right
}

public enum TreeViewItemType
{
    Default,
    Wide
}
