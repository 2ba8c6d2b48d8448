/*
 * Factory that subclasses implement to create a node view for a given view type id.
 */
using UnityEngine;

public abstract class NodeViewBuilder : MonoBehaviour
{
    protected abstract void Start();

    public abstract NodeView Build(int viewId);
}
