/*
 * Disposable, sizable gallery item presenter that holds optional data, is redrawn by RefreshView
 * and raises OnClicked.
 */
using System;
using ui6;

public interface IGalleryItemPresenter<TData> : IDrawableCustomSize, IDrawableCustomHeight, IFilterable, IHasWidth, IHasHeight, IHasCaption, IDisposable
{
    public TData? Data { get; set; }
    public event Action OnClicked;

    public void RefreshView();
}
