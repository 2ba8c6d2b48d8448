/*
 * Gallery image model whose descriptor wraps a project document; the document comes from a
 * DocumentGalleryWrapper descriptor.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using static ralveto.Project;

namespace ui.screens.gallery.mvc
{
public abstract class ImageBasedOnDocumentModel : ImageElementModel
{
  public IDocument Document
  {
    get 
    {
      // Null when the descriptor is not a DocumentGalleryWrapper.
      var wrapper = Descriptor as DocumentGalleryWrapper;
      return wrapper?.document;
    }
  }

  /// <summary>
  /// Completes synchronously: false without a loaded project or when removal throws (the exception
  /// is logged), otherwise the result of Document.Remove.
  /// </summary>
  public override Task<Boolean> Delete()
  {
    if (LoadedProject.Instance == null)
      return Task.FromResult<Boolean>(false);

    try
    {
      return Task.FromResult(Document.Remove());
    }
    catch (Exception e)
    {
      Debug.LogException(e);
    }

    return Task.FromResult(false);
  }

  #region life cycle
  public ImageBasedOnDocumentModel(DocumentGalleryWrapper data, GalleryScrollView _controller, GalleryElementView _viewPrefab) :
    base(data, _controller, _viewPrefab)
  {
  }
  #endregion // life cycle
}
}
