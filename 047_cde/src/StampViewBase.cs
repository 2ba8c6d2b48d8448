/*
 * Base for stamp views: visibility maps to the game object's active state, and subclasses draw the
 * caption and colour.
 */
using UnityEngine;

public abstract class StampViewBase : MonoBehaviour
{
    public bool Visible
    {
        get => gameObject.activeSelf;
        set => gameObject.SetActive(value);
    }

    public abstract void Refresh(string caption, Color color);
}
