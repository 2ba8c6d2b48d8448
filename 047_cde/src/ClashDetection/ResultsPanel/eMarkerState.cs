// Written from its callers: the eMarkerState values they name.
public enum eMarkerState
{
    Created,
    Deleted,
    Loaded,
    Loading,
    New,
    None,
    WithoutMarker = None, // a clash with no issue: the state a clash without a marker GUID is given
}
