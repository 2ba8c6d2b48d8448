/*
 * Pairs view models with pooled views. A model spawns a view from the prefab on its first Repaint,
 * moves the view on every Repaint, and recycles it on Release.
 */
using UnityEngine;

public interface IView5
{
    bool reparentOnRecycle { get; }
    void Repaint(float y);
}

public interface IViewModel5<W> where W : Component, IView5
{
    bool isFiltered { get; set; }
    bool checkForReparent { get; set; }
    void Repaint(W prefab, Transform parent, float y);
    void Release();
}

public abstract class ViewModelBase<W> : IViewModel5<W> where W : Component, IView5
{
    public virtual bool isFiltered { get; set; }
    public bool checkForReparent { get; set; }

    private Transform viewTransform;
    protected W View;
	
	public virtual void Repaint(W prefab, Transform parent, float y)
    {
        if (View == null)
        {
            // RefreshView fills only a freshly spawned view, and later Repaints just move it.
            var new_view = prefab.gameObject.Spawn();
            viewTransform = new_view.transform;
            viewTransform.SetParent(parent, false);
            View = new_view.GetComponent<W>();
            RefreshView();
        }

        // The parent is checked again only when checkForReparent is set.
        if (checkForReparent && viewTransform.parent != parent)
        {
            viewTransform.SetParent(parent, false);
        }

        View.Repaint(y);
    }
 
    public virtual void Release()
    {
        if (View != null)
        {
            // Clearing View lets the next Repaint spawn a fresh view. Release on a model without a
            // view does nothing.
            View.gameObject.Recycle(View.reparentOnRecycle);
            View = null;
            viewTransform = null;
        }
    }

    protected abstract void RefreshView();
}
