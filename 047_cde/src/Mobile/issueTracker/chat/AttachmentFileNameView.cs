/*
 * Lays out an attachment's file name and extension as two captions, capping the name's preferred
 * width at the container width minus the measured extension width. Refresh records the container
 * width it used, so IsSizeDirty turns true once the container is resized and a caller can then
 * call Resize, which reruns Refresh with the texts already shown.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Mobile.issueTracker.chat
{
    [System.Serializable]
    public class AttachmentFileNameView
    {
        public RectTransform Container;
        public LayoutElement NameLayoutElt;
        public Text NameCaption;
        public Text ExtensionCaption;

        public bool IsSizeDirty => lastContainerWidth != Container.rect.width;
        
        private float lastContainerWidth = 0;


        public void Resize()
        {
            Refresh(NameCaption.text, ExtensionCaption.text);
        }
        
        public void Refresh(string name, string ext)
        {
            NameCaption.text = name;
            ExtensionCaption.text = ext;

            var extWid = HelperV5.CalculateCaptionWidth(ExtensionCaption, ext);
            var nameWid = HelperV5.CalculateCaptionWidth(NameCaption, name);
            // Example: container 200 and extension 40 cap the name at 160, so a 250-wide name gets
            // 160 while a 100-wide name keeps 100.
            nameWid = Mathf.Min(nameWid, Container.rect.width - extWid);
            NameLayoutElt.preferredWidth = Mathf.RoundToInt(nameWid);
            
            lastContainerWidth = Container.rect.width;
        }
    }
}
