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

	int loadId;

	/// <summary>
	/// Any sprite from an earlier call is released first, so switching documents leaves no stale
	/// image on screen.
	/// </summary>
	public void Refresh(Document document)
	{
		Clear();
		if(indicator != null) indicator.Play();
		int id = ++loadId;
		ProjectHelperShared.CreateImage(document.Body, true, t =>
		{
			if (id == loadId)
			{
				OnTextureLoaded(t);
				return;
			}
			Texture2D stale = t as Texture2D;
			if (stale != null) stale.UnUse();
		});
	}

	public void Clear()
	{
		Unload();
	}

	/// <summary>
	/// Only the callback of the latest Refresh arrives here; Unload here drops whatever sprite is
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
