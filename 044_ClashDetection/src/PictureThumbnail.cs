/*
 * Holds the path of a chosen picture and shows it in a small Image. Initialize must run once to
 * wire the choose and clear buttons and to make every path change call Refresh. Refresh downloads
 * and shows the image, or unloads it when the path is empty. A chosen file is accepted only if its
 * size fits the upload limit.
 */
using aux;
using DorviLin;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

[Serializable]
public class PictureThumbnail
{
	public event Action<string> OnThumbnailFilePathWasChanged;

	private string _thumbnailFilePath;

	[SerializeField]
	protected Image loadedSmallImg;

	[SerializeField]
	private Button chooseImgBtn;

	[SerializeField]
	private Button clearBtn;

	public string ThumbnailFilePath
	{
		get
		{
			return _thumbnailFilePath;
		}
		set
		{
			// The comparison ignores case, so a path differing only in letter case fires no event;
			// null and empty count as different.
			if (string.Compare(_thumbnailFilePath, value, true) == 0)
				return;

			_thumbnailFilePath = value;
			OnThumbnailFilePathWasChanged?.Invoke(_thumbnailFilePath);
		}
	}

	public virtual void ResetModel()
	{
		// Set on the field so no change event or Refresh follows.
		_thumbnailFilePath = string.Empty;
		Unload(loadedSmallImg);
	}

	public virtual void Initialize()
	{
		chooseImgBtn.onClick.AddListener(BrowseButtonWasClickedHandler);
		clearBtn?.onClick.AddListener(HandleOnClearClick);

		OnThumbnailFilePathWasChanged += delegate (string path)
		{
			Refresh();
		};

		var isBrowserAvailable = Application.platform != RuntimePlatform.Android 
								 && Application.platform != RuntimePlatform.IPhonePlayer;

		// The file browser is disabled on Android and iOS.
		chooseImgBtn.interactable = isBrowserAvailable;
	}

	public virtual void Refresh()
	{
		if (clearBtn != null)
		{
			clearBtn.interactable = !string.IsNullOrEmpty(ThumbnailFilePath);
		}

		RefreshImage(ThumbnailFilePath);
	}

	protected virtual void RefreshImage(string previewUrl)
	{
		if (!string.IsNullOrEmpty(previewUrl))
		{
			ProjectHelperShared.RequestToDownloadImage(previewUrl, true,
				FilterMode.Point, OnTextureLoaded);
		}
		else
		{
			Unload(loadedSmallImg);
		}
	}

	private void HandleOnClearClick()
	{
		Unload(loadedSmallImg);
		ThumbnailFilePath = string.Empty;
	}

	private void BrowseButtonWasClickedHandler()
	{
		if (ViewerMaster.Instance.IsLockHostDB)
		{
			SingletonShared<IMessageBoxPopup>.Instance.ShowError(UserText.ErrorProjectIsLocked);
			return;
		}

		AttachPictureWindow.Instance.BeginInvoke(AddAttachment);
	}

	protected virtual void AddAttachment(bool result, string path)
	{
		if (!result || string.IsNullOrEmpty(path))
		{
			return;
		}

		try
		{
			// Reads the whole file to measure it; a read failure is logged and leaves the path
			// unchanged.
			if (File.ReadAllBytes(path).Length > amazon.lib.Web.MAX_UPLOAD_SIZE)
			{
				ShowWarningAboutAttachmentSizeLimitation();
				return;
			}

			ThumbnailFilePath = path;
		}
		catch (Exception exception)
		{
			UnityEngine.Debug.LogException(exception);
		}
	}


	protected void ShowWarningAboutAttachmentSizeLimitation()
	{
		// Converts the byte limit to megabytes, so a limit of 10485760 bytes shows as 10.
		Trace.Warning(string.Format(UserText.AttachmentTextSizeIsLimited, amazon.lib.Web.MAX_UPLOAD_SIZE / (1024f * 1024f)));
	}

	protected void OnTextureLoaded(Texture t)
	{
		ReplaceTexture(loadedSmallImg, t as Texture2D);
	}

	protected void Unload(Image img)
	{
		if (img.sprite != null)
		{
			var texture = img.sprite.texture;

			// The texture is destroyed only when UnUse returns false; the sprite is always
			// destroyed.
			if (!texture.UnUse())
				TextureHelper.DestroyTexture(texture);

			UnityEngine.Object.Destroy(img.sprite);

			img.sprite = null;
		}

		img.enabled = false;
	}

	protected void ReplaceTexture(Image img, Texture2D texture)
	{
		Unload(img);
		SetTexture(img, texture);
	}

	protected void SetTexture(Image img, Texture2D texture)
	{
		// A null texture leaves the image disabled, as Unload left it.
		if (texture != null)
		{
			img.sprite = TextureHelper.CreateSprite(texture);
			img.enabled = true;
		}
	}
}
