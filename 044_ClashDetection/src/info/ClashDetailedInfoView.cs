/*
 * Shows the details of one clash: its caption, the two clashing items, an optional distance, and a
 * status. The status uses either a legacy style (a colour swatch plus a name) or a newer style (a
 * texture plus a localized name). Refresh looks the clash up in the component as a new item first
 * and falls back to an old one, and the item type picks the overload that fills the view. Each
 * overload sets the distance, legacy and new status containers itself, so switching between clash
 * kinds leaves no stale panel visible.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using vim;
using Color = UnityEngine.Color;

// ReSharper disable StringLiteralTypo

namespace info {
    public class ClashDetailedInfoView : MonoBehaviour, IInfoFieldView<IssueInfoData.ClashInfo>  {
        [SerializeField] private GameObject container;
        [SerializeField] private ListReadonlyInfoView clashName;
        [SerializeField] private GameObject distanceContainer;
        [SerializeField] private ZText distanceLb;
        [SerializeField] private ClashDetailedItemInfoView item1;
        [SerializeField] private ClashDetailedItemInfoView item2;
        [SerializeField] private Color redItemColor;
        [SerializeField] private Color greenItemColor;
        
        [Header("navis (legacy)")]
        [SerializeField] private GameObject statusLegacyContainer;
        [SerializeField] private Image statusColor;
        [SerializeField] private ZText statusLegacyText;
        
        [Header("evvirel (new)")]
        [SerializeField] private GameObject statusNewContainer;
        [SerializeField] private RawImage statusNew;
        [SerializeField] private ZText statusNewText;

        string IInfoFieldView.FieldName { set { } }

        /// <summary>
        /// Default marker colours; each Refresh overwrites them.
        /// </summary>
        private void Start() {
            item1.SetIdentifierColor(redItemColor);
            item2.SetIdentifierColor(greenItemColor);
        }

        void IInfoFieldView.SetVisible(bool visible) {
            container.SetActive(visible);
        }

        void IInfoFieldView.Clear() {
            
        }

        void IRefreshableBy<IssueInfoData.ClashInfo>.Refresh(IssueInfoData.ClashInfo data) {
            Refersh(data.comp, data.clashId);
        }

        /// <summary>
        /// When the id matches neither a new nor an old item, nothing is changed and the previous
        /// clash stays on screen.
        /// </summary>
        private void Refersh(IHasClashInfo comp, ClashPair clashId) {
            var clashItemN = comp.GetNewClashItem(clashId);
            if (clashItemN != null) {
                Refresh(comp, clashItemN, clashId);
                return;
            }

            var clashItemO = comp.GetOldClashItem(clashId);
            if (clashItemO != null) {
                Refresh(comp, clashItemO, clashId);
            }
        }

        private void Refresh(IHasClashInfo comp, vim.Marker.RClashItem clash, ClashPair clashId) {
            var clashNameList = new List<string> { MarkersHelperShared.GetClashCaption(clash, clashId) };
            clashName.Refresh(new IssueInfoData.ReadonlyList<string> { Elements = clashNameList });

            distanceContainer.SetActive(false);

            // The colours come from the component, and alpha 128 out of 255 makes both markers
            // about half transparent.
            Color32 c1, c2;
            comp.Colors(out c1, out c2);
            c1.a = 128;
            c2.a = 128;
            item1.SetIdentifierColor(c1);
            item2.SetIdentifierColor(c2);

            // A null category and discipline hide those lines. A missing source becomes an empty
            // string, which FillLabels shows as the none placeholder.
            item1.FillLabels(null, null, clash.SrcA == null ? "" : clash.SrcA);
            item2.FillLabels(null, null, clash.SrcB == null ? "" : clash.SrcB);

            statusLegacyContainer.SetActive(false);
            statusNewContainer.SetActive(true);
            // The status supplies both a texture and a text key, and the key is localized before
            // it is displayed.
            var (statusNewTex, statusNewTextAssetKey) = aux.Singleton<SerializedDataHolder>.Instance.GetClashStatusTextureAndName(clash.Status);
            statusNew.texture = statusNewTex;
            statusNewText.text = aux.UserText.GetLocalizedString(statusNewTextAssetKey);
        }

        private void Refresh(IHasClashInfo comp, vim.Marker.ClashItem clash, ClashPair clashId) {
            var clashNameList = new List<string> { MarkersHelperShared.GetClashCaption(clash, clashId) };
            clashName.Refresh(new IssueInfoData.ReadonlyList<string> { Elements = clashNameList });

            distanceContainer.SetActive(true);
            // Only the magnitude is formatted, so -0.05 and 0.05 produce the same text.
            distanceLb.text = UnitsConverter.FormatLengthToString(Mathf.Abs(clash.Distance));

            var redIds = comp.DetermineClashRedIds();
            ClashDetailedItemInfoView greenItem, redItem;
            // The item whose id is in the component's red set receives the
            // Category0/Discipline0/Src0 labels; otherwise those labels go to item2.
            if (redIds.Contains(clashId.id1)) {
                redItem = item1;
                greenItem = item2;
            } else {
                redItem = item2;
                greenItem = item1;
            }

            item1.SetIdentifierColor(redItemColor);
            item2.SetIdentifierColor(greenItemColor);

            // A null category or source becomes an empty string, which keeps the line visible. For
            // the source this shows the none placeholder; for the category it shows an empty
            // label. A null discipline hides its line.
            redItem.FillLabels(clash.Category0 ?? "", clash.Discipline0, clash.Src0 ?? "");
            greenItem.FillLabels(clash.Category1 ?? "", clash.Discipline1, clash.Src1 ?? "");

            var status = comp.GetOldClashStatusData(clash);
            // The legacy status panel appears only when the component has status data for this
            // clash.
            statusLegacyContainer.SetActive(status != null);
            statusNewContainer.SetActive(false);
            if (status != null) {
                statusLegacyText.text = status.name;
                statusColor.color = status.color;
            }
        }
    }
}
