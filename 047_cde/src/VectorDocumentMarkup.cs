/*
 * Page-view markup that records pending changes as flags and pushes them to the native page
 * through VectorDocumentProcessor. Callers set data, layer or deletion. Update creates the native
 * markup on first use and sends changed data, or clears the markup if it is deleted. UpdateLayer
 * sends the layer. Instances sort by layer through CompareTo.
 */
using System;
using markup;

// Represent a markup that will be placed on a document page view
// Not the same as markup stored in projects
public sealed class VectorDocumentMarkup : IComparable<VectorDocumentMarkup>
{
    [Flags]
    public enum EChanges
    {
        None = 0,
        Data = 1 << 0,
        Layer = 1 << 1,
        Deleted = 1 << 7
    }

    private readonly IntPtr pageHandle;
    private IntPtr handle = IntPtr.Zero;
    private VectorDocumentProcessor.MarkupData data;
    private int _layer;
    /// <summary>
    /// Starts with Data set, so the first Update sends the initial render data.
    /// </summary>
    private EChanges flagsChanges = EChanges.Data;

    public VectorDocumentMarkup(IntPtr pageHandle)
    {
        this.pageHandle = pageHandle;
    }

    public int Layer
    {
        get => _layer;
        set
        {
            _layer = value;
            flagsChanges |= EChanges.Layer;
        }
    }

    public bool IsLayerChanged => (flagsChanges & EChanges.Layer) == EChanges.Layer;

    public bool IsDeleted => (flagsChanges & EChanges.Deleted) == EChanges.Deleted;

    public void SetDeleted()
    {
        flagsChanges |= EChanges.Deleted;
    }

    public void UpdateOwnData(IVectorMarkupDrawablePart part)
    {
        part.UpdateRenderData(ref data);
        flagsChanges |= EChanges.Data;
    }

    public void Update()
    {
        if (IsDeleted)
        {
            // A markup deleted before its native object exists needs no native call.
            if (handle != IntPtr.Zero)
            {
                VectorDocumentProcessor.Instance.DoClearMarkup(pageHandle, handle);
            }
            return;
        }

        if (handle == IntPtr.Zero)
        {
            // Created lazily, so the type taken from data must be set before the first Update.
            VectorDocumentProcessor.Instance.DoCreateMarkup(pageHandle, data.markupType, ref handle);
        }

        if ((flagsChanges & EChanges.Data) == EChanges.Data)
        {
            VectorDocumentProcessor.Instance.DoUpdateMarkup(pageHandle, handle, ref data);
        }
        // Cleared even when nothing was sent, so only later data changes trigger a resend.
        flagsChanges &= ~EChanges.Data;
    }

    public void UpdateLayer()
    {
        // The layer flag is not checked here. Callers can use IsLayerChanged to decide whether to
        // call this.
        VectorDocumentProcessor.Instance.DoChangeLayer(pageHandle, handle, _layer);
        flagsChanges &= ~EChanges.Layer;
    }

    public int CompareTo(VectorDocumentMarkup other)
    {
        return Layer.CompareTo(other.Layer);
    }
}
