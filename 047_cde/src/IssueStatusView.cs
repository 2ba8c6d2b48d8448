/*
 * Draws an issue status badge. The caption and colours come from the custom status helper, the
 * tooltip is built from localized templates, and an automation icon appears for closed statuses.
 * Refresh by name looks the status up and passes it to the main Refresh, which sets colours and
 * text, then the tooltip, then the icon. The layout's left padding switches with the icon's
 * visibility.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;
using vim;
using static aux.UserText;

public class IssueStatusView : MonoBehaviour
{
    private const string TooltipLocalizationKey = "IssueTracker.IssueStatus.Tooltip";
    private const string ShortTooltipLocalizationKey = "IssueTracker.IssueStatus.TooltipShort";
    [Header("Elements")]
    [SerializeField]
    private ZText title;
    [SerializeField]
    private Image colorableBg;
    [SerializeField]
    private GameObject automationHolder;
    [SerializeField]
    private Image automationImage;
    [SerializeField]
    private HorizontalLayoutGroup layout;
    [SerializeField]
    private int automationLeftOffset = 3;
    [SerializeField]
    private int noAutomationLeftOffset = 8;
    [SerializeField]
    private StaticTooltip tooltip;
    [Header("Options")]
    [SerializeField]
    private bool showAutomationOnlyIfAutoClosed;
    [SerializeField]
    private Sprite automationManualSprite;
    [SerializeField]
    private Sprite automationAutoSprite;

    /// <summary>
    /// A new value takes effect on the next Refresh; the icon already shown is not updated.
    /// </summary>
    public bool ShowAutomationOnlyIfAutoClosed
    {
        get => showAutomationOnlyIfAutoClosed;
        set => showAutomationOnlyIfAutoClosed = value;
    }

    /// <summary>
    /// A failed lookup is passed on as null, which hides the automation icon and leaves the tooltip
    /// as it was.
    /// </summary>
    public void Refresh(in string customStatusName, bool isAutoClosed = false)
    {
        var customStatus = CustomStatusHelper.GetStatusByName(customStatusName);
        Refresh(in customStatus, isAutoClosed);
    }

    public void Refresh(in vim.Marker.CustomStatus? customStatus, bool isAutoClosed = false)
    {
        var (caption, textColor, bgColor) = CustomStatusHelper.GetCustomStatusCaptionAndColors(customStatus);

        colorableBg.color = bgColor;
        title.text = caption;
        title.color = textColor;

        // Without a status, the tooltip keeps its previous text.
        if (customStatus != null)
        {
            RefreshTooltipText(customStatus.Value);
        }

        // A null status gives a null category, which never equals Closed, so the icon is hidden.
        vim.Marker.CustomStatus.CategoryEnum? category = customStatus?.Category;
        RefreshAutomationView(in category, isAutoClosed);
    }

    private void RefreshTooltipText(vim.Marker.CustomStatus customStatus)
    {
        if (tooltip != null)
        {
            // The short template takes two arguments, the status name and the category name. The
            // full template adds the description as a third.
            if (string.IsNullOrEmpty(customStatus.Description))
            {
                tooltip.Text = string.Format(
                    UserText.GetLocalizedString(ShortTooltipLocalizationKey),
                    CustomStatusHelper.GetNameLocalizedIfNeeded(customStatus),
                    CustomStatusHelper.GetNameLocalized(customStatus.Category)
                );
            }
            else
            {
                tooltip.Text = string.Format(
                    UserText.GetLocalizedString(TooltipLocalizationKey),
                    CustomStatusHelper.GetNameLocalizedIfNeeded(customStatus),
                    CustomStatusHelper.GetNameLocalized(customStatus.Category),
                    customStatus.Description
            );
            }
        }
    }

    private void RefreshAutomationView(in vim.Marker.CustomStatus.CategoryEnum? category, bool isAutoClosed)
    {
        // A closed, auto-closed status always shows the auto sprite. A closed status that was not
        // auto-closed shows the manual sprite unless the option limits the icon to auto-closed
        // statuses. Every other case hides the holder.
        if (category == Marker.CustomStatus.CategoryEnum.Closed && isAutoClosed)
        {
            automationHolder.SetActive(true);
            automationImage.sprite = automationAutoSprite;
        }
        else if (category == Marker.CustomStatus.CategoryEnum.Closed && !showAutomationOnlyIfAutoClosed)
        {
            automationHolder.SetActive(true);
            automationImage.sprite = automationManualSprite;
        }
        else
        {
            automationHolder.SetActive(false);
        }

        // With the defaults, the left padding is 3 when the icon shows and 8 when it is hidden. A
        // new RectOffset is assigned because the padding setter is what marks the layout for
        // rebuild. Right, top and bottom are copied unchanged.
        int leftPadding = automationHolder.activeSelf ? automationLeftOffset : noAutomationLeftOffset;
        layout.padding = new RectOffset(leftPadding, layout.padding.right, layout.padding.top,
            layout.padding.bottom);
    }
}
