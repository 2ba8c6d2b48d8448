/*
 * Thumbnail picker for a watermark image that keeps two paths. One is the file the user chose; the
 * other is the file shown in the UI, which is a downscaled temporary PNG when the image exceeds
 * 256 pixels on either side. Choosing a file through AddAttachment sets OriginalThumbnailFilePath,
 * which normalises the image and stores the result in ThumbnailFilePath.
 */
using System;
using System.IO;
using UnityEngine;
using aux;
using ui5;

[Serializable]
public sealed class WatermarkThumbnail : PictureThumbnail
{
    string _originalThumbnailFilePath = string.Empty;
    const int WATERMARK_SIZE = 256; //desctop viewer value
    
    #region Public
    public override void ResetModel()
    {
        base.ResetModel();
        
        _originalThumbnailFilePath = string.Empty;
    }

    public string OriginalThumbnailFilePath
    {
        get => _originalThumbnailFilePath;
        set
        {
            // The comparison ignores case, so a path that differs only in letter case is treated
            // as unchanged and is not reloaded.
            if (string.Compare(_originalThumbnailFilePath, value, true) == 0) return;

            // File to set DB 
            _originalThumbnailFilePath = value;
            
            // File to Show at UI and set to Viewer DB runtime
            ThumbnailFilePath = NormilizeWatermarkTexture(_originalThumbnailFilePath);
        }
    }

    #endregion Public

    // return temp filename
    string NormilizeWatermarkTexture(string path)
    {
        // Null or empty paths are returned unchanged, without reading any file.
        if (String.IsNullOrEmpty(path))
            return path;

        Texture2D texture = null;
        try
        {
            // get filereader
            byte[] fileData = File.ReadAllBytes(path);

            // read file
            texture = TextureHelper.CreateFromBytes(fileData, "watermark", false, true, false,  FilterMode.Bilinear, TextureWrapMode.Repeat);

            // resize if bigger than 256
            bool change = false;
            // An image that fits within 256x256 keeps its size, and the original file path is
            // returned.
            var size = GetSizeDownscaledToSquare(texture.width, texture.height, WATERMARK_SIZE);
            if (size.x != texture.width || size.y != texture.height)
            {
                texture = TextureOperations.Scale2FitIfLarger(texture, size.x, size.y, true);
                if (texture == null)
                {
                    Debug.LogError("Failed to downscale watermark texture ");
                    return null;
                }
                change = true;
            }

            // save texture if needed, return final texture
            if(change)
            {
                // temp file path
                var path_tmp = System.IO.Path.GetTempFileName();

                // save texture
                fileData = texture.EncodeToPNG();
                using (var fs = File.Create(path_tmp, fileData.Length))
                {
                    fs.Write(fileData, 0, fileData.Length);
                    fs.Close();
                }

                // A new temporary file is created for each resized image.
                return path_tmp;
            }
            else
            {
                return path;
            }
        }
        catch (Exception e)
        {
            // Any failure to read, decode, scale or write yields null.
            Debug.LogException(e);
            return null;
        }
        finally
        {
            // The texture is destroyed on every exit, including early returns and exceptions.
            if (texture != null)
                TextureHelper.DestroyTexture(texture);
        }
    }

    /// <summary>
    /// Fits the size into a lenSide square, keeping the aspect ratio with integer division. For
    /// example, with side 256: 1024x512 gives 256x128, 300x300 gives 256x256, and 200x100 is
    /// returned as it is.
    /// </summary>
    static Vector2Int GetSizeDownscaledToSquare(int orig_x, int orig_y, int lenSide)
    {
        Vector2Int size = new Vector2Int(orig_x, orig_y);
        if (orig_x > lenSide || orig_y > lenSide)
        {
            size.Set(lenSide, lenSide);
            if (orig_x > orig_y)
                size.y = size.y * (orig_y) / orig_x;
            else if (orig_x < orig_y)
                size.x = size.x * (orig_x) / orig_y;
        }
        return size;
    }

    #region overrides

    protected override void AddAttachment(bool result, string path)
    {
        // A failed pick or an empty path leaves the watermark unchanged.
        if (!result || string.IsNullOrEmpty(path)) return;

        this.OriginalThumbnailFilePath = path;
    }

    #endregion overrides
}
