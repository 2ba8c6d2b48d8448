/*
 * Whitelist state delegates entirely to SceneScreenLogic.
 */
using ui.screens;

public class WhitelistState : WhitelistStateBase
{
    public override bool IsInWhitelistState() => SceneScreenLogic.IsWhiteListState();
}
