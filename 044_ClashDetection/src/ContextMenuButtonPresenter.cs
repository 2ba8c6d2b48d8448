using AppProfiler;
using System;

/// <summary>
/// Builds a dropdown entry that mirrors an icon button connection. The name is read fresh on each
/// call.
/// </summary>
public class ContextMenuButtonPresenter
{
    private IIconButtonConnection connection;
    private Func<string> nameGetter;

    public bool IsVisible => connection.visible.Value;

    public ContextMenuButtonPresenter(Func<string> nameGetter)
    {
        this.nameGetter = nameGetter;
    }

    public void Connect(IIconButtonConnection connection)
    {
        this.connection = connection;
    }
    
    public DropdownOptions GetOption() {
        // Before Connect, the entry is shown greyed out with no callback.
        if (connection == null) {
            return new DropdownOptions(
                text: nameGetter.Invoke(), 
                backSprite: null, 
                icon: null, 
                callback: null, 
                group: 0, 
                interactable: false, 
                tooltip: "", 
                iconTooltip: "", 
                style: DropdownOptions.StyleEnum.Normal);
        }

        return new DropdownOptions(
            text: nameGetter.Invoke(), 
            backSprite: null, 
            icon: null, 
            callback: () => {
                // The callback reads the connection field when clicked, so it uses whatever
                // connection is current at that moment.
                connection?.Click();
            }, 
            group: 0, 
            interactable: connection.interactable.Value, 
            tooltip: "", 
            iconTooltip: "", 
            style: DropdownOptions.StyleEnum.Normal);
    }

}
