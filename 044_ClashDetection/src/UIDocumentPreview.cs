using UnityEngine;
using UnityEngine.UI;
using ui5;
using static ralveto.Project;

using aux;

public class UIDocumentPreview : MonoBehaviour
{
	[SerializeField]
	Image img;
	[SerializeField]
	RawImageAnimation indicator;

	/// <summary>
	/// Any sprite from an earlier call is released first, so switching documents leaves no stale
	/// image on screen.
	/// </summary>
	public void Refresh(Document document)
	{
		Clear();
		if(indicator != null) indicator.Play();
		ProjectHelperShared.CreateImage(document.Body, true, OnTextureLoaded);
	}

	public void Clear()
	{
		Unload();
	}

	/// <summary>
	/// A callback from an earlier Refresh can still arrive; Unload here drops whatever sprite is
	/// already set before the new one is applied. A result that is not a Texture2D leaves the image
	/// empty.
	/// </summary>
	void OnTextureLoaded(Texture t)
	{
		Unload();
		if(indicator != null) indicator.Stop();

		Texture2D tex = t as Texture2D;
		if (tex != null)
		{
			img.overrideSprite = tex.CreateSprite();
		}
	}

	void Unload()
	{
		if (img.overrideSprite != null)
		{
			img.overrideSprite.texture.UnUse();
			img.overrideSprite = null;
		}
	}
}
