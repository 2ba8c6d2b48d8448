/*
 * Screen-space ambient occlusion: the shader builds an occlusion map from the source at full or
 * half size, blurs it in two passes, then composites it with the source by drawing a quad with
 * pass 6. Start turns the effect off when depth textures or a working material are unavailable,
 * and OnEnable asks the camera for depth and normals. The material is created lazily and receives
 * its radius, intensity, downsample and sample-count values only when it is created.
 */
using System;
using UnityEngine;

namespace UnityStandardAssets.ImageEffects
{
    [ExecuteInEditMode]
    [RequireComponent(typeof(Camera))]
    [AddComponentMenu("Image Effects/Screen Space Ambient Occlusion")]
    public class SSAOEffect : MonoBehaviour
    {
        public float m_Radius = 0.8f;
        public float m_OcclusionIntensity = 4f;
        public bool m_Downsampling = false;

        public Shader m_SSAOShader;
        private Material m_SSAOMaterial;

        public int sampleCountValue = 24;

        private bool m_Supported;

        /// <summary>
        /// Returns null for a missing shader. HideAndDontSave keeps the material out of the scene
        /// and out of saving, so it has to be destroyed explicitly.
        /// </summary>
        private static Material CreateMaterial(Shader shader)
        {
            if (!shader)
            {
                return null;
            }

            Material m = new Material(shader);
            m.hideFlags = HideFlags.HideAndDontSave;
            return m;
        }

        private static void DestroyMaterial(Material mat)
        {
            if (mat)
            {
                DestroyImmediate(mat);
                mat = null;
            }
        }

        /// <summary>
        /// After this destroy, Unity's null check treats the field as missing, so CreateMaterials
        /// builds a new material on the next rendered frame.
        /// </summary>
        void OnDisable()
        {
            DestroyMaterial(m_SSAOMaterial); 
        }

        void Start()
        {
            if (!SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.Depth))
            {
                m_Supported = false;
                enabled = false;
                return;
            }

            CreateMaterials();

            if (!m_SSAOMaterial)
            {
                m_Supported = false;
                enabled = false;
                return;
            }

            m_Supported = true;
        }

        void OnEnable()
        {
            // Adds depth-normals to whatever depth modes the camera already has instead of
            // replacing them.
            GetComponent<Camera>().depthTextureMode |= DepthTextureMode.DepthNormals;
        }

        void CreateMaterials ()
        {
            // Properties are pushed only here, when the material is first made. Later field
            // changes reach the shader only once the material is recreated.
            if (!m_SSAOMaterial && m_SSAOShader.isSupported)
            {
                m_SSAOMaterial = CreateMaterial(m_SSAOShader);
                UpdateMaterialProperties();
            }
        }

        void UpdateMaterialProperties()
        {
            // Fields are clamped in place before upload: radius 0.01..4, intensity 0.1..4, samples
            // 1..256.
            m_Radius = Mathf.Clamp(m_Radius, 0.01f, 4f);
            m_OcclusionIntensity = Mathf.Clamp(m_OcclusionIntensity, 0.1f, 4f);
            sampleCountValue = Mathf.Clamp(sampleCountValue, 1, 256);

            var material = m_SSAOMaterial;

            material.SetFloat("_Intensity", m_OcclusionIntensity);
            material.SetFloat("_Radius", m_Radius);
            material.SetFloat("_Downsample", m_Downsampling ? 0.5f : 1f);
            material.SetInt("_SampleCount", sampleCountValue);
        }

        /// <summary>
        /// ImageEffectOpaque makes Unity run this after opaque geometry and before transparent
        /// objects.
        /// </summary>
        [ImageEffectOpaque]
        private void OnRenderImage (RenderTexture source, RenderTexture destination)
        {
            // Re-checked each frame; an unsupported shader turns the effect off instead of
            // drawing.
            if (!m_Supported || !m_SSAOShader.isSupported)
            {
                enabled = false;
                return;
            }

            CreateMaterials ();

            // Downsampling halves the AO targets by integer division, so 1920x1080 becomes 960x540
            // and an odd width of 1023 becomes 511.
            int divider = m_Downsampling ? 2 : 1;

            var rtFormat = RenderTextureFormat.ARGB32;
            var rtMode =  RenderTextureReadWrite.Linear;
            var camera = GetComponent<Camera>();

            // Render AO map
            int rtW = source.width / divider;
            int rtH = source.height / divider;
            var rt1 = RenderTexture.GetTemporary (rtW, rtH, 0, rtFormat, rtMode);
            Graphics.Blit (source, rt1, m_SSAOMaterial, 1);

            // Blur horizontally
            var rt2 = RenderTexture.GetTemporary (rtW, rtH, 0, rtFormat, rtMode);
            Graphics.Blit (rt1, rt2, m_SSAOMaterial, 3);
            RenderTexture.ReleaseTemporary (rt1);

            // Blur vertically
            rt1 = RenderTexture.GetTemporary (rtW, rtH, 0, rtFormat, rtMode);
            Graphics.Blit (rt2, rt1, m_SSAOMaterial, 5);
            RenderTexture.ReleaseTemporary (rt2);

            // Apply blurred AO information
            rt2 = rt1;

            // The vertically blurred map now sits in rt1, aliased as rt2, and is bound together
            // with the source for the composite pass.
            m_SSAOMaterial.SetTexture("_OcclusionTexture", rt2);
            m_SSAOMaterial.SetTexture("_MainTex", source);

            // The composite is drawn by hand with GL in 0..1 orthographic coordinates instead of
            // with Blit, so the quad can be limited to the camera viewport.
            Graphics.SetRenderTarget(destination);
            GL.PushMatrix ();
            GL.LoadOrtho (); // Note: z value of vertices don't make a difference because we are using ortho projection

            m_SSAOMaterial.SetPass (6);

            GL.Begin (GL.QUADS);

            // When rendering into a texture, the quad and coordinate set 1 follow camera.rect,
            // while set 0 spans the full 0..1. For a rect at x 0.5 with width 0.5, the quad covers
            // x 0.5..1.
            if (camera.targetTexture != null)
            {
                var cameraRect = camera.rect;
                
                // For Single Pass Stereo (VR) we should pass one uv texcoordset to first texture and one more to main texture. They have different space use matrix.
                var tc0 = 0; // uv texture coordinates for _MainTex is the first set
                var tc1 = 1; // uv texture coordinates for _OcclusionTexture is the secont set
                
                // Render BL quad
                GL.MultiTexCoord2(tc0, 0.0f, 0.0f);
                GL.MultiTexCoord2(tc1, cameraRect.position.x, cameraRect.position.y);
                GL.Vertex3(cameraRect.position.x, cameraRect.position.y, 0);

                // Render BR quad
                GL.MultiTexCoord2(tc0, 1.0f, 0.0f);
                GL.MultiTexCoord2(tc1, cameraRect.position.x + cameraRect.size.x, cameraRect.position.y);
                GL.Vertex3(cameraRect.position.x + cameraRect.size.x, cameraRect.position.y, 0);

                // Render TR quad
                GL.MultiTexCoord2(tc0, 1.0f, 1.0f);
                GL.MultiTexCoord2(tc1, cameraRect.position.x + cameraRect.size.x, cameraRect.position.y + cameraRect.size.y);
                GL.Vertex3(cameraRect.position.x + cameraRect.size.x, cameraRect.position.y + cameraRect.size.y, 0);
                
                // Render TL quad
                GL.MultiTexCoord2(tc0, 0.0f, 1.0f);
                GL.MultiTexCoord2(tc1, cameraRect.position.x, cameraRect.position.y + cameraRect.size.y);
                GL.Vertex3(cameraRect.position.x, cameraRect.position.y + cameraRect.size.y, 0);
            }
            else // default case when we render to screen
            {
                // BL
                GL.TexCoord2(0.0f, 0.0f);
                GL.Vertex3(0.0f, 0.0f, 0.0f);

                // BR
                GL.TexCoord2(1.0f, 0.0f);
                GL.Vertex3(1.0f, 0.0f, 0.0f);

                // TR
                GL.TexCoord2(1.0f, 1.0f);
                GL.Vertex3(1.0f, 1.0f, 0.0f);

                // TL
                GL.TexCoord2(0.0f, 1.0f);
                GL.Vertex3(0.0f, 1.0f, 0.0f);
            }
           
            GL.End ();
            GL.PopMatrix ();

            // Releases the blurred map and unbinds it, so the material does not keep pointing at a
            // released temporary.
            RenderTexture.ReleaseTemporary (rt2);
            m_SSAOMaterial.SetTexture("_OcclusionTexture", (Texture)null);
        }
    }
}
