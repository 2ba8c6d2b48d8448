// Stand-in for Unity's XR Plug-in Management package (UnityEngine.XR.Management): the XR settings and
// their manager, which starts the first of its loaders that initialises. No XR loader is installed off a
// headset, so initialisation completes with no active loader.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.XR.Management
{
    public abstract class XRLoader : ScriptableObject
    {
        public virtual bool Initialize() => false;
        public virtual bool Start() => false;
    }

    public sealed class XRManagerSettings : ScriptableObject
    {
        readonly List<XRLoader> loaders = new List<XRLoader>();

        public bool isInitializationComplete { get; private set; }
        public XRLoader activeLoader { get; private set; }
        public IReadOnlyList<XRLoader> activeLoaders => loaders;

        public IEnumerator InitializeLoader()
        {
            activeLoader = null;
            foreach (var loader in loaders)
            {
                if (loader != null && loader.Initialize()) { activeLoader = loader; break; }
            }
            isInitializationComplete = true;
            yield break;
        }

        public void StartSubsystems() => activeLoader?.Start();
    }

    public sealed class XRGeneralSettings : ScriptableObject
    {
        static XRGeneralSettings instance;
        public static XRGeneralSettings Instance => instance ??= CreateInstance<XRGeneralSettings>();
        public XRManagerSettings Manager { get; } = CreateInstance<XRManagerSettings>();
    }
}
