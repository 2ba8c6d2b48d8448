/*
 * Sized gallery item view that is positioned, released and clicked.
 */
using ui6;
using System;

 public interface IGalleryItemView: IHasWidth, IHasHeight
{
   void SetPosition(float x, float y);
   void Release();
   event Action OnClicked;
}
