// Written from its callers: the DrawPropertiesMode values they name.
public enum DrawPropertiesMode
{
    Common,
    LastInteracted,
    ManageProperties,
    MultiSelection,
    None,
    Single,
    VisualProperties,
}
