// Written from its callers (the stamp drag selector reads Unity's mouse buttons by name): the button indices
// Input.GetMouseButton takes.
public enum MouseButton
{
    Left = 0,
    Right = 1,
    Center = 2,
}
