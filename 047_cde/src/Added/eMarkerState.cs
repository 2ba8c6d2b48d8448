// Written from its callers: the eMarkerState values they name.
public enum eMarkerState
{
    Created,
    Deleted,
    Loaded,
    Loading,
    New,
    None,
    WithoutMarker,
}
