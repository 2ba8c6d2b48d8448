/*
 * Fills one side of a clash detail: a coloured marker, a caption, and three optional lines for
 * category, discipline and source file. Each line is a serializable container holding a value
 * label and a none placeholder. FillLabels decides, per argument, whether a line is hidden, shows
 * text or shows the placeholder. The discipline arrives as an integer flag set and is turned into
 * readable text.
 */
using UnityEngine;
using UnityEngine.UI;
using vim;
using Color = UnityEngine.Color;

namespace info {
    public class ClashDetailedItemInfoView : MonoBehaviour {
        [SerializeField] private GameObject container;
        [SerializeField] private Image identificator;
        [SerializeField] private ZText caption;
        [Header("Category")]
        [SerializeField] private ClashDetailedItemLineInfoView lb1;
        [Header("Discipline")]
        [SerializeField] private ClashDetailedItemLineInfoView lb2;
        [Header("Source file")]
        [SerializeField] private ClashDetailedItemLineInfoView lb3;

        public void SetVisible(bool value) {
            container.SetActive(value);
        }
        
        public void SetNum(int num) {
            caption.text = $"Item {num}";
        }

        public void SetIdentifierColor(Color color) {
            identificator.color = color;
        }
        
        /// <summary>
        /// A null argument hides its line and a non-null one shows it. Only the source
        /// distinguishes empty from non-empty, showing the none placeholder for "".
        /// </summary>
        public void FillLabels(string category, int? eDisipline, string src) {
            lb1.Visible = category != null;
            if (category != null) {
                lb1.SetText(category);
            }

            lb2.Visible = eDisipline != null;
            if (eDisipline != null) {
                var discipline = GetDisipline(eDisipline.Value);
                lb2.SetText(discipline);
            }

            lb3.Visible = src != null;
            if (src != null) {
                if (string.IsNullOrEmpty(src)) {
                    lb3.EnableNoneView();
                } else {
                    lb3.SetText(src);
                }
            }
        }
        
        /// <summary>
        /// An exact None gives "None" and an exact Coordination gives "All". Otherwise, if any
        /// Coordination bit is set, the named flags are joined in a fixed order. Example: a value
        /// that passes that bit check and has the Architectural and Plumbing bits yields
        /// "Architectural, Plumbing". A value that fails all three checks yields an empty string.
        /// </summary>
        private string GetDisipline(int eDisipline) {
            var disipline = "";
            if (eDisipline == (int) SViewPoint.ViewDiscipline.None) {
                disipline = "None";
            } else if (eDisipline == (int) SViewPoint.ViewDiscipline.Coordination) {
                disipline = "All";
            } else if ((eDisipline & (int) SViewPoint.ViewDiscipline.Coordination) != 0) {
                var first = true;
                AddText(ref disipline, eDisipline, SViewPoint.ViewDiscipline.Architectural, ref first);
                AddText(ref disipline, eDisipline, SViewPoint.ViewDiscipline.Electrical, ref first);
                AddText(ref disipline, eDisipline, SViewPoint.ViewDiscipline.Mechanical, ref first);
                AddText(ref disipline, eDisipline, SViewPoint.ViewDiscipline.Plumbing, ref first);
                AddText(ref disipline, eDisipline, SViewPoint.ViewDiscipline.Structural, ref first);
            }

            return disipline;
        }

        /// <summary>
        /// The first matching flag is appended bare and later ones get a ", " separator. The first
        /// flag is shared by reference across the calls to make this work.
        /// </summary>
        private void AddText(ref string disipline, int eDisipline, SViewPoint.ViewDiscipline eDis, ref bool first) {
            if ((eDisipline & (int)eDis) != 0) {
                if (first == false) {
                    disipline += ", ";
                }
                disipline += eDis.ToString();
                first = false;
            }
        }
    }

    [System.Serializable]
    public class ClashDetailedItemLineInfoView {
        [SerializeField]
        private GameObject container;
        [SerializeField]
        private ZText valueLabel;
        [SerializeField]
        private GameObject noneView;

        /// <summary>
        /// Reads the container's own active flag, not whether it is visible in the hierarchy.
        /// </summary>
        public bool Visible {
            get => container.activeSelf;
            set {
                container.SetActive(value);
            }
        }
    
        /// <summary>
        /// SetText and EnableNoneView each show one of the label and the placeholder and hide the
        /// other.
        /// </summary>
        public void SetText(string text) {
            valueLabel.text = text;
            valueLabel.gameObject.SetActive(true);
            noneView.SetActive(false);
        }

        public void EnableNoneView() {
            valueLabel.gameObject.SetActive(false);
            noneView.SetActive(true);
        }
    }
}
