/*
 * Pairs a marker with a texture object; both are set once in the constructor and are read-only
 * from outside.
 */
using aux;
using UnityEngine;
// ReSharper disable once RedundantUsingDirective
using UISelector = UnityEngine.GameObject;

public class ChatPastedTextureData
{
    public MarkerComponent marker { get; private set; }

    public ITextureObject texture { get; private set; }

    public ChatPastedTextureData(MarkerComponent marker, ITextureObject texture)
    {
        this.marker = marker;
        this.texture = texture;
    }
}
