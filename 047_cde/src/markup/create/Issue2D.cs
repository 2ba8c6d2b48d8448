/*
 * Unity UI marker for issues and clashes, built on Issue2DBase. RefreshViewMode picks a shadow,
 * base and icon sprite set for the given ViewMode and assigns them to three Image components.
 * Refresh tints the base image by status or selection. The sprites and images come from serialized
 * fields set in the inspector.
 */
using aux;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace markup.create
{
    public class Issue2D : Issue2DBase
    {
        public enum ViewMode
        {
            ISSUE,
            ISSUE_2D,
            ISSUE_3D,
            CLASH_SINGLE,
            CLASH_MULTI,
            ISSUE_2D_FROM_OTHER_SHEET,
        }

        [Space]
        [SerializeField] Sprite shadowIssue = default;
        [SerializeField] Sprite baseIssue = default;
        [Space]
        [SerializeField] Sprite shadowClash = default;
        [SerializeField] Sprite baseClash = default;
        [Space]
        [SerializeField] Sprite clashIconSingle = default;
        [SerializeField] Sprite clashIconMultiple = default;
        [Space]
        [SerializeField] Sprite otherSheetIssueIcon = default;
        [SerializeField] Sprite issue2dIcon = default;
        [SerializeField] Sprite issue3dIcon = default;
        [Space]
        [SerializeField] Image shadowElem = default;
        [SerializeField] Image back = default;
        [SerializeField] Image icon = default;

        /// <summary>
        /// Selection overrides the status colour; the alpha always comes from the inherited
        /// backTransparency value, whichever colour is used.
        /// </summary>
        public void Refresh(Color statusColor, bool isSelected)
        {
            Color backgroundColor = isSelected ? selectionColor : statusColor;
            back.color = backgroundColor.WithAlpha(backTransparency);
        }

        /// <summary>
        /// ISSUE and any mode not listed here use the issue shadow and base sprites with no icon,
        /// which hides the icon image.
        /// </summary>
        public void RefreshViewMode(ViewMode mode)
        {
            switch (mode)
            {
                case ViewMode.ISSUE_2D:
                    ApplyTexturesSet(shadowIssue, baseIssue, issue2dIcon);
                    break;
                case ViewMode.ISSUE_3D:
                    ApplyTexturesSet(shadowIssue, baseIssue, issue3dIcon);
                    break;
                case ViewMode.CLASH_SINGLE:
                    ApplyTexturesSet(shadowClash, baseClash, clashIconSingle);
                    break;
                case ViewMode.CLASH_MULTI:
                    ApplyTexturesSet(shadowClash, baseClash, clashIconMultiple);
                    break;
                case ViewMode.ISSUE_2D_FROM_OTHER_SHEET:
                    ApplyTexturesSet(shadowIssue, baseIssue, otherSheetIssueIcon);
                    break;
                default:
                    ApplyTexturesSet(shadowIssue, baseIssue);
                    break;
            }
        }

        /// <summary>
        /// The shadow and base sprites are always replaced. The icon object is disabled when no
        /// icon sprite is given, and in that case its sprite is left as it was.
        /// </summary>
        private void ApplyTexturesSet(Sprite shadowTex, Sprite tex1, Sprite tex2 = null)
        {
            SetStyleTexture(shadowElem, shadowTex);
            SetStyleTexture(back, tex1);
            icon.gameObject.SetActive(tex2 != null);
            if (tex2 != null)
                SetStyleTexture(icon, tex2);
        }

        private void SetStyleTexture(Image elem, Sprite sprite)
        {
            elem.sprite = sprite;
        }
    }
}
