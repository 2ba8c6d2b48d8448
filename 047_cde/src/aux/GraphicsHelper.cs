using UnityEngine;

namespace aux
{
    public static class GraphicsHelper
    {
        public static Rect ScreenViewportRect = new Rect(Vector2.zero, Vector2.one);

        /// <summary>
        /// Blits over the whole target, with uv 0..1 covering the full texture.
        /// </summary>
        public static void Blit(RenderTexture source, RenderTexture destination, Material material)
        {
            Blit(source, destination, material, ScreenViewportRect);
        }

        /// <summary>
        /// Taken from src (March 2020) and fixed Blit() being called before after-MS resolving on Core profile
        /// https://forum.unity.com/threads/graphics-blitgraphics-blit-in-lwrp.761881/#post-5244071
        /// </summary>
        public static void Blit(RenderTexture source, RenderTexture destination, Material material, Rect viewport)
        {
            // The viewport selects the source UV range; the quad always fills the whole
            // destination.
            Vector2 uvmin;
            Vector2 uvmax;
            uvmin = viewport.min;
            uvmax = viewport.max;
            // The target must be set before PushMatrix and LoadOrtho, because the quad is drawn
            // into whatever render target is active.
            Graphics.SetRenderTarget(destination);
            GL.PushMatrix();
            GL.LoadOrtho(); // Note: z value of vertices don't make any difference because we are using ortho projection
            // The material's shader must sample _MainTex; pass 0 is the only pass used.
            material.SetTexture("_MainTex", source);
            material.SetPass(0);
            GL.Begin(GL.QUADS);
            {
                GL.TexCoord2(uvmin.x, uvmin.y);
                GL.Vertex3(0, 0, 0);
                GL.TexCoord2(uvmax.x, uvmin.y);
                GL.Vertex3(1, 0, 0);
                GL.TexCoord2(uvmax.x, uvmax.y);
                GL.Vertex3(1, 1, 0);
                GL.TexCoord2(uvmin.x, uvmax.y);
                GL.Vertex3(0, 1, 0);
            }
            GL.End();
            GL.PopMatrix();
        }
    }
}
