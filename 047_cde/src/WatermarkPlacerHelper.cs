/*
 * Draws the watermark texture as one immediate-mode GL quad in pixel coordinates, centred
 * horizontally at the bottom of the 3D camera's pixel rect and raised by a fixed offset. The size
 * starts at the texture's pixel size and shrinks to fit narrow cameras. It is then multiplied by a
 * shared UI scale and converted by AdoptScreenToCamera.
 */
using UnityEngine;

using aux;

public static class WatermarkPlacerHelper
{
    private const int ToolbarsHeight = 80; // toolbars "height", we are attaching watermark to the bottom of the screen
    public static void PlaceWaterMark(Texture2D watermark, Material mat)
    {
        if(watermark == null || mat == null) return;

        mat.mainTexture = watermark;
        mat.color = Color.white;
        // SetPass(0) has to come before GL.Begin so the quad is drawn with this material's first
        // pass and the texture assigned above.
        mat.SetPass(0);
        Rect CamPixelRect = UnityHelpersShared.Camera3d.pixelRect;
        Vector3 WaterMarkSizeInPixels = new(watermark.width, watermark.height, 0);
        //screen size less than wm size
        if (CamPixelRect.width < watermark.width + 20)
        {
            // For a 1000-pixel-wide camera and a 1080-pixel texture, scaleToFit is 1000 / 1100 ≈
            // 0.91, which leaves a 20-pixel margin. Height is scaled by the same factor, so the
            // aspect ratio is kept.
            float scaleToFit = (CamPixelRect.width / (watermark.width + 20));
            WaterMarkSizeInPixels *= scaleToFit;
        }
        float wm3DSize = UnityHelpersShared.ui3Scale;
        WaterMarkSizeInPixels *= wm3DSize;
        WaterMarkSizeInPixels = UnityHelpersShared.AdoptScreenToCamera(WaterMarkSizeInPixels);

        //place this on pivotX = 0.5f	center,
        float pivX = CamPixelRect.position.x + CamPixelRect.width * 0.5f;
        //pivotY = 0, bottom
        float pivY = CamPixelRect.position.y;

        //leftbottom corner
        float leftX = pivX - WaterMarkSizeInPixels.x * 0.5f;
        float leftY = pivY;

        leftY += VRManagerShared.Active ? 300 : 30;

        Vector3 BottomLeftCornerOfWaterMark = new(leftX, leftY);

        GL.PushMatrix();
        GL.LoadPixelMatrix();
        GL.Begin(GL.QUADS);
        // Each vertex gets the matching texture corner, starting bottom-left and going up, right,
        // then down, so the image is not flipped.
        GL.TexCoord2(0, 0);
        GL.Vertex3(BottomLeftCornerOfWaterMark.x, BottomLeftCornerOfWaterMark.y, 0);
        GL.TexCoord2(0, 1);
        GL.Vertex3(BottomLeftCornerOfWaterMark.x, BottomLeftCornerOfWaterMark.y + WaterMarkSizeInPixels.y, 0);
        GL.TexCoord2(1, 1);
        GL.Vertex3(BottomLeftCornerOfWaterMark.x + WaterMarkSizeInPixels.x, BottomLeftCornerOfWaterMark.y + WaterMarkSizeInPixels.y, 0);
        GL.TexCoord2(1, 0);
        GL.Vertex3(BottomLeftCornerOfWaterMark.x + WaterMarkSizeInPixels.x, BottomLeftCornerOfWaterMark.y, 0);
        GL.End();
        GL.PopMatrix();
    }
}
