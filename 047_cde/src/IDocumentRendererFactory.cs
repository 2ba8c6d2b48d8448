/*
 * Creates a renderer for one sheet revision of a document view, given a target texture.
 */
#nullable enable

using UnityEngine;
using vim;

public interface IDocumentRendererFactory
{
    public IDocumentRenderer CreateInstance(IDocumentView documentView, string sheetUuid, int sheetRevisionId, Texture2D texture);
}
