/// <summary>
/// Contract for the items a search walks through: a position and an order for sorting, select and
/// highlight actions, a text match test, a hidden state and the owning description group.
/// </summary>
public interface SearchableItem {
    float GetYPosition ();
    float GetOrder ();
    void SelectItem ();
    void HighlightItem ();
    void RemoveHighlighting();
    bool Contains (string searchString);
    bool IsHided();
    DescriptionGroup GetGroupParent();
}
