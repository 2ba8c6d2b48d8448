/*
 * Only on the iOS player does Awake replace the sibling TextControl's style font with iosFont;
 * defaultFont is not read here.
 */
namespace ui.text
{

    using UnityEngine;

    [RequireComponent(typeof(TextControl))]
    public class PlatformFontChanger : MonoBehaviour
    {
        public Font defaultFont;
        public Font iosFont;

        void Awake()
        {
            if (Application.platform != RuntimePlatform.IPhonePlayer)
            {
                return;
            }
            GetComponent<TextControl>().Style.font = this.iosFont;
        }
    }
}
