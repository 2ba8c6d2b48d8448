/*
 * Loads a project thumbnail from a local file, rejects files above the web upload limit, and crops
 * and resizes the image to a fixed size. The last loaded path is cached so a repeated refresh with
 * the same file does no work. Paths that are empty or missing fall back to the base
 * PictureThumbnail behaviour and clear the cache.
 */
using amazon.lib;
using aux;
using System;
using System.IO;
using UnityEngine;

[Serializable] public sealed class ProjectThumbnail : PictureThumbnail
{
    string lastLoadedThumbnailPath;

    public override void ResetModel()
    {
        base.ResetModel();
        lastLoadedThumbnailPath = string.Empty;
    }

    Texture2D GetPreview(string previewUrl, int width, int height)
    {
        try
        {
            var previewData = File.ReadAllBytes(previewUrl);
            // Oversized files produce a warning and no texture, and the cache is left unchanged.
            if (previewData.Length > Web.MAX_UPLOAD_SIZE)
            {
                ShowWarningAboutAttachmentSizeLimitation();
                return null;
            }
            var srcTexture = TextureHelper.CreateFromBytes(previewData, "project.thumbnail");
            var croppedTextureForSizes = TextureOperations.CropAndResize(srcTexture, width, height);

            // The source is destroyed only when CropAndResize returned a different texture, so the
            // returned texture stays alive.
            if (croppedTextureForSizes != srcTexture)
                TextureHelper.DestroyTexture(srcTexture);

            // The path is recorded only after a successful load, so a failed read or decode is
            // retried on the next refresh.
            lastLoadedThumbnailPath = previewUrl;
            return croppedTextureForSizes;
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            return null;
        }
    }

    protected override void RefreshImage(string previewUrl)
    {
        if (!string.IsNullOrEmpty(previewUrl) && File.Exists(previewUrl))
        {
            if (previewUrl == lastLoadedThumbnailPath)
                return;

            var thumbnailWidth = 208;
            var thumbnailHeight = 160;
            var croppedTextureForSizes = GetPreview(previewUrl, thumbnailWidth, thumbnailHeight);
            ReplaceTexture(loadedSmallImg, croppedTextureForSizes);
        }
        else
        {
            lastLoadedThumbnailPath = string.Empty;
            base.RefreshImage(previewUrl);
        }
    }
}
