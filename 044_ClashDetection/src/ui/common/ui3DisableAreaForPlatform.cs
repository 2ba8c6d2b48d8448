/*
 * Enables or disables the attached iGUI element from per-platform flags. Editor and player builds
 * of Windows share one flag, as do those of macOS; iOS and Android each have their own, and any
 * other platform keeps the element enabled. Start applies the flag at runtime through the enabled
 * property, and OnValidate applies it again through setEnabled whenever the flags are edited in
 * the inspector.
 */
using iGUI;
using UnityEngine;

namespace ui.common
{
    [RequireComponent(typeof(iGUIElement))]
    public sealed class ui3DisableAreaForPlatform: MonoBehaviour
    {
        [SerializeField]
        private bool isEnableddOnWindows = true;
        [SerializeField]
        private bool isEnabledOnOSX = true;
        [SerializeField]
        private bool isEnabledOnIOS = true;
        [SerializeField]
        private bool isEnabledOnAndroid = true;
        private iGUIElement holder;

        private bool IsEnabledOnCurrentPlatform
        {
            get
            {
                switch (Application.platform)
                {
                    case RuntimePlatform.WindowsEditor:
                    case RuntimePlatform.WindowsPlayer:
                        return isEnableddOnWindows;
                    
                    case RuntimePlatform.OSXEditor:
                    case RuntimePlatform.OSXPlayer:
                        return isEnabledOnOSX;
                    
                    case RuntimePlatform.IPhonePlayer:
                        return isEnabledOnIOS;
                    
                    case RuntimePlatform.Android:
                        return isEnabledOnAndroid;
                    
                    default:
                        return true;
                }
            }
        }

        void Start()
        {
            holder = GetComponent<iGUIElement>();
            holder.enabled = IsEnabledOnCurrentPlatform;
        }

        void OnValidate()
        {
            holder = GetComponent<iGUIElement>();
            holder.setEnabled(IsEnabledOnCurrentPlatform);
        }
    }
}
