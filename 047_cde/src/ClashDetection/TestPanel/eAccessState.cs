// Written from its callers: the eAccessState values they name.
public enum eAccessState
{
    Editing,
    LocalTest,
    LockedByUser,
    NoPermission,
    OK,
}
