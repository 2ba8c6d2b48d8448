/*
 * Draws one selectable entry for an EntityIdNamed in a radio group or combobox. Repaint sets the
 * title, which is the localized "All models" text for the all-models entry and otherwise the name.
 * It shows a warning icon, with a tooltip, when the linked model is not loaded. Release hides the
 * warning and clears the text so the view can be reused. EstimateWidth lets the owning group size
 * itself before any item is shown.
 */
using aux;
using ui5;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project.Props5;

public sealed class EntityIdNamedComboboxItemView : BaseRadioGroupItem5<EntityIdNamed>
{
    protected override void Repaint(EntityIdNamed model)
    {
        var title = model.IsAllModels ?
            UserText.GetLocalizedString("All models") :
            model.Name ?? string.Empty;

        titleElement.text = title;

        var isLinkedModelLoaded = ProjectHelperShared.IsLinkedModelLoaded(model);
        // The warning's parent object is what gets switched, so the icon and its tooltip holder
        // appear or disappear together.
        warningElement.transform.parent.gameObject.SetActive(!isLinkedModelLoaded);
        if (!isLinkedModelLoaded)
            RepaintTooltip(title);

        // Naming the object by sibling index keeps the hierarchy readable and sorted, for example
        // index 7 with title "Roof" gives "0007.Roof".
        gameObject.name = $"{SiblingIndex.Value:0000}.{title}";
    }

    void RepaintTooltip(string title)
    {
        //  sub title
        var subTitle = UserText.GetLocalizedString("The model is currently unloaded");

        //  total
        var totalTitle = $"{title}\n{subTitle}";
        warningElement.SetText(totalTitle);
    }

    public override void Release()
    {
        base.Release();
        warningElement.transform.parent.gameObject.SetActive(false);
        titleElement.text = string.Empty;
    }

    public float EstimateWidth(EntityIdNamed model)
    {
        const float borderOffsetWidth = 24f;
        const float warningSize = 24f;

        if (string.IsNullOrEmpty(model.Name))
            return 0;

        var settings = titleElement.GetGenerationSettings(Vector2.zero);
        // Width is the text generator's preferred pixel width for Name divided by pixelsPerUnit,
        // plus 24 for borders, plus 24 more if the warning icon will be shown. For example, 120 px
        // at 1 pixel per unit for an unloaded model gives 168. The width is measured from Name,
        // not from the localized "All models" title.
        var result = titleElement.cachedTextGeneratorForLayout.GetPreferredWidth(model.Name, settings) /
            titleElement.pixelsPerUnit + borderOffsetWidth +
            (!ProjectHelperShared.IsLinkedModelLoaded(model) ? warningSize : 0f);
        return result;
    }

    #region Private fields

    [Header("Common")]
    [SerializeField] Text titleElement = null;

    [Header("Warning")]
    [SerializeField] StaticTooltip warningElement = null;
    #endregion
}
