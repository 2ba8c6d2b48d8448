/*
 * Creates TiledDocumentRenderer instances, passing the view, sheet identity and texture straight
 * through.
 */
using UnityEngine;

public sealed class TiledDocumentRendererFactory : IDocumentRendererFactory
{
    public IDocumentRenderer CreateInstance(IDocumentView documentView, string sheetUuid, int sheetRevisionId, Texture2D texture) =>
        new TiledDocumentRenderer(documentView, sheetUuid, sheetRevisionId, texture);
}
