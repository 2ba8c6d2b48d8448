// Written from its callers: the CheckboxStatesEnum values they name.
public enum CheckboxStatesEnum
{
    Checked,
    Mixed,
    None,
    Unchecked,
    Undefined,
}
