// Written from its callers: the UI parts of the manage-stamps delete and export modes; both are
// select modes (ManageStampsSelectMode<UI> where UI: IManageStampSelectUI) and use nothing more.
public interface IManageStampDeleteUI : IManageStampSelectUI
{
}

public interface IManageStampExportUI : IManageStampSelectUI
{
}
