/*
 * Builds a context menu entry for an icon button. The name is read from the getter on every call.
 * With no connection, the entry is disabled and has no action. With a connection, the entry clicks
 * through it and copies its interactable state at build time.
 */
using AppProfiler;
using System;

public class ContextMenuButtonPresenter
{
    private IIconButtonConnection connection;
    private Func<string> nameGetter;

    /// <summary>
    /// Needs Connect to have been called first; a null connection throws here.
    /// </summary>
    public bool IsVisible => connection.visible.Value;

    public ContextMenuButtonPresenter(Func<string> nameGetter)
    {
        this.nameGetter = nameGetter;
    }

    public void Connect(IIconButtonConnection connection)
    {
        this.connection = connection;
    }
    
    /// <summary>
    /// The entry reflects the connection's state when GetOption is called; it must be called again
    /// for a later change to show.
    /// </summary>
    public DropdownOptions GetOption() {
        if (connection == null) {
            return new DropdownOptions(
                name: nameGetter.Invoke(), 
                spr: null, 
                action: null, 
                groupID: 0, 
                isInteractable: false, 
                tooltip: "", 
                style: DropdownOptions.StyleEnum.Normal);
        }

        return new DropdownOptions(
            name: nameGetter.Invoke(), 
            spr: null, 
            action: () => {
                // The field is read when the entry is clicked, so a later Connect call redirects
                // clicks from entries that were already built.
                connection?.Click();
            }, 
            groupID: 0, 
            isInteractable: connection.interactable.Value, 
            tooltip: "", 
            style: DropdownOptions.StyleEnum.Normal);
    }

}
