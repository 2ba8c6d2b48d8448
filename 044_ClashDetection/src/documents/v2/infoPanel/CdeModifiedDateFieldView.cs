/*
 * Shows a sheet's CDE modification date in one of five modes: the date as local text, offline,
 * error with a tooltip, loading, or a multiple-selection placeholder. Refresh picks the mode from
 * the date info and updates the CDE icon. SetView then activates the children for that mode and
 * deactivates the rest.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace documents.v2.infoPanel
{
    public class CdeModifiedDateFieldView : MonoBehaviour
    {
        [SerializeField]
        private Text title;
        
        [SerializeField]
        private Image cdeIcon;
        
        [SerializeField]
        private Text regularLabel;
        
        [SerializeField]
        private Text offlineLabel;
        
        [SerializeField]
        private GameObject errorContainer;
        
        [SerializeField]
        private StaticTooltip errorTooltip;
        
        [SerializeField]
        private GameObject loadingComponent;
        
        [SerializeField]
        private GameObject multipleView;
        
        [SerializeField]
        private GameObject noneView;

        public string Title => title.text;

        public void Refresh(SheetCDEDate.Date info)
        {
            Mode mode;
            // A known date wins over any status value.
            if (info.dateCdeModified != null)
            {
                regularLabel.text = MarkersHelperShared.GetDateString_ToLocal(info.dateCdeModified.Value);

                mode = Mode.TEXT;
            }
            else
            {
                switch (info.otherCdeStatus)
                {
                    case SheetCDEDate.OtherDateStatus.LOADING:
                        mode = Mode.LOADING;
                        break;
                    case SheetCDEDate.OtherDateStatus.OFFLINE:
                        mode = Mode.OFFLINE;
                        break;
                    case SheetCDEDate.OtherDateStatus.ERROR:
                        errorTooltip.SetText(info.errorString ?? "");
                        mode = Mode.ERROR;
                        break;
                    // Any other status clears the label, so a previously shown date is not left
                    // visible.
                    default:
                        regularLabel.text = "";
                        mode = Mode.TEXT;
                        break;
                }
            }

            RefreshCdeImage(info.cde);
            SetView(mode);
        }
        
        /// <summary>
        /// Only switches the view; the icon and labels keep whatever the last Refresh set.
        /// </summary>
        public void RefreshAsMultiple()
        {
            SetView(Mode.MULTIPLE);
        }

        private void RefreshCdeImage(NN<ICde> cdeType)
        {
            // A new sprite is built from the texture on every Refresh.
            cdeIcon.sprite = TextureHelper.CreateSprite(cdeType.nn.GetTexture16());
        }

        private void SetView(Mode mode)
        {
            // Each toggle compares against a single mode, so switching modes hides the objects of
            // the previous one.
            regularLabel.gameObject.SetActive(mode == Mode.TEXT);
            offlineLabel.gameObject.SetActive(mode == Mode.OFFLINE);
            loadingComponent.SetActive(mode == Mode.LOADING);
            multipleView.SetActive(mode == Mode.MULTIPLE);
            errorContainer.SetActive(mode == Mode.ERROR);
            noneView.SetActive(mode == Mode.ERROR);
        }
        
        private enum Mode
        {
            TEXT,
            OFFLINE,
            ERROR,
            LOADING,
            MULTIPLE
        }
    }
}
