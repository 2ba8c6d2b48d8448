/*
 * Renders into a settable texture, with an enumerator to wait on and a Close call.
 */
#nullable enable

using System.Collections;
using UnityEngine;
using vim;

public interface IDocumentRenderer
{
    public IEnumerator WaitForRendered();

    public void Close();
    
    public void SetTargetTexture(Texture2D texture);
}
