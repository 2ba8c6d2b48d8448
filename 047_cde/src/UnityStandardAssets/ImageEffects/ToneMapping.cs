/*
 * Eye-adaptation tone mapping: each frame the source becomes a luminance image, is averaged down
 * to 2x2 by repeated halving, and feeds an adaptation pass that updates a 1x1 value kept between
 * frames. The apply material then maps the source into the destination using that adapted value.
 * Two 1x1 textures take turns, with the previous one read while the other is written. The four
 * materials are created from their shaders on first use.
 */
using aux;
using UnityEngine;

namespace UnityStandardAssets.ImageEffects
{
    [ExecuteInEditMode]
    [AddComponentMenu("Image Effects/Tone Mapping")]
    [RequireComponent(typeof(Camera))]
    public sealed class ToneMapping : MonoBehaviour
    {
        private Camera holder;
        public const float minDeltaK = 0.001f;
        public const float maxDeltaK = 1.000f;
        /// <summary>
        /// Index of the adaptation texture holding the latest result; CalculateAdaptation flips it
        /// between 0 and 1.
        /// </summary>
        private int curAdaptIndex = 0;

        public float dK = 0.001f;
        public float minimumK = 0.8f;
        public float maximumK = 1.2f;
        public float N = 0.5f;
        public Shader shaderLum;
        private Material m_materialLum;
        public Shader shaderAverage;
        private Material m_materialAverage;
        public Shader shaderAdapt;
        private Material m_materialAdapt;
        public Shader shaderApply;
        private Material m_materialApply;
        private RenderTexture[] adaptRenderTex = new RenderTexture[2];
        private bool adaptationEnable = true;

        private Material materialLum {
            get
            {
                if (m_materialLum == null)
                {
                    m_materialLum = new Material(shaderLum);
                    m_materialLum.hideFlags = HideFlags.HideAndDontSave;
                }
                return m_materialLum;
            }
        }
        private Material materialAverage
        {
            get
            {
                if (m_materialAverage == null)
                {
                    m_materialAverage = new Material(shaderAverage);
                    m_materialAverage.hideFlags = HideFlags.HideAndDontSave;
                }
                return m_materialAverage;
            }
        }
        private Material materialAdapt
        {
            get
            {
                if (m_materialAdapt == null)
                {
                    m_materialAdapt = new Material(shaderAdapt);
                    m_materialAdapt.hideFlags = HideFlags.HideAndDontSave;
                }
                return m_materialAdapt;
            }
        }
        public Material materialApply
        {
            get
            {
                if (m_materialApply == null)
                {
                    m_materialApply = new Material(shaderApply);
                    m_materialApply.hideFlags = HideFlags.HideAndDontSave;
                }
                return m_materialApply;
            }
        }
        /// <summary>
        /// Reads isSupported on each shader, so all four must be assigned before this is queried.
        /// </summary>
        public bool Supported {
            get {
                return shaderApply.isSupported && shaderLum.isSupported && shaderAverage.isSupported && shaderAdapt.isSupported;
            }
        }

        private void Start() {
            if (!Supported ) {
                enabled = false;
                return;
            }
            
            InitializeResources();
        }

        void InitializeResources () {
            holder = GetComponent<Camera> ();
            for (int i = 0; i < 2; ++i) {
                if (adaptRenderTex[i] == null) {
                    // 1x1 targets that carry the adapted value from one frame to the next.
                    adaptRenderTex[i] = new RenderTexture (1, 1, 32);
                    adaptRenderTex[i].hideFlags = HideFlags.HideAndDontSave;
                }
            }
        }

        void OnEnable ()
        {
            // The null checks keep Supported from touching an unassigned shader. With any shader
            // missing, the enabled state is left as it is.
            if (shaderApply != null && shaderLum != null && shaderAverage != null && shaderAdapt != null)
            {
                enabled = Supported;
            }
        }

        void OnDestroy()
        {
            for (int i = 0; i < 2; ++i)
            {
                if (adaptRenderTex[i] != null)
                {
                    DestroyImmediate(adaptRenderTex[i]);
                    adaptRenderTex[i] = null;
                }
            }

            if (m_materialLum)
            {
                DestroyImmediate(m_materialLum);
            }
            if (m_materialAverage)
            {
                DestroyImmediate(m_materialAverage);
            }
            if (m_materialAdapt)
            {
                DestroyImmediate(m_materialAdapt);
            }
            if (m_materialApply)
            {
                DestroyImmediate(m_materialApply);
            }
        }

        void OnRenderImage(RenderTexture source, RenderTexture destination)
        {

            RenderTexture rt = aux.TextureHelper.GetRenderTexture("ToneMapping average", true, 256, 256, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);

            // When the camera renders into a texture, the luminance pass samples only its viewport
            // rect. Otherwise, or before Start has set holder, it samples the full screen
            // viewport.
            Rect sourceRect = holder?.targetTexture != null ? holder.rect : aux.GraphicsHelper.ScreenViewportRect;

            aux.GraphicsHelper.Blit(source, rt, materialLum, sourceRect);
            
            // Each pass halves both sides through the average material and releases the previous
            // target, so the fixed 256x256 start reaches 2x2 after seven halvings.
            while (rt.width > 2 || rt.height > 2)
            {
                int w = rt.width / 2;
                int h = rt.height / 2;
                var rt1 =aux.TextureHelper.GetRenderTexture("ToneMapping temp", true,  w, h, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
                Graphics.Blit(rt, rt1, materialAverage);
                aux.TextureHelper.ReleaseRenderTexture(rt);
                rt = rt1;
            }

            // The 2x2 average is released only after the apply blit, once the adaptation pass has
            // consumed it.
            Texture tempTexture = CalculateAdaptation(rt);
            materialApply.SetTexture("_AdaptTex", tempTexture);
            Graphics.Blit(source, destination, materialApply);
            aux.TextureHelper.ReleaseRenderTexture(rt);
        }

        public bool AdaptationEnable {
            get { return adaptationEnable; }
            set { adaptationEnable = value; }
        }

        private Texture CalculateAdaptation(Texture averageTexture)
        {
            // With adaptation off, the last adapted value is reused without moving toward the new
            // average.
            if (!AdaptationEnable) {
                return adaptRenderTex[curAdaptIndex];
            }
            // Ping-pong: the pass reads the previous frame's texture and writes the other one, so
            // source and target always differ. With index 0 it reads slot 0, writes slot 1 and
            // leaves the index at 1.
            int curAdaptIndex1 = curAdaptIndex;
            curAdaptIndex = (curAdaptIndex + 1) % 2;

            // dK is clamped in place to 0.001..1 and sent with N and the K bounds, packed as x, y,
            // z, w of _Params.
            dK = Mathf.Clamp(dK, minDeltaK, maxDeltaK);
            materialAdapt.SetTexture("_AverageTex", averageTexture);
            materialAdapt.SetVector("_Params", new Vector4(N, dK, minimumK, maximumK));
            Graphics.Blit(adaptRenderTex[curAdaptIndex1], adaptRenderTex[curAdaptIndex], materialAdapt);
            return adaptRenderTex[curAdaptIndex];

        }
    }
}
