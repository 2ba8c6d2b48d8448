/*
 * Shows and edits a stamp template's tags. The view lists mainData's own tags and the tags
 * inherited from parentData as two separately sorted lists. The editor offers the project's tag
 * set plus the template's own tags.
 */
using System.Collections.Generic;
using System.Linq;

namespace info;

public sealed class StampTemplateTagsSingleEditableInfo : StampTemplateEditInfoField<IssueInfoData.ListInfo, IssueInfoData.TagsEdit, List<string>>
{
    public StampTemplateTagsSingleEditableInfo(vim.MarkerPreset mainData, vim.MarkerPreset parentData = null) : base(mainData, parentData)
    {
    }

    protected override IssueInfoData.ListInfo BuildViewData()
    {
        // GetSets splits the tags into the template's own set and an inherited set.
        MarkersHelperShared.GetSets(mainData.Tags, StampsHelperShared.TagsOrNull(parentData), out var mainTags, out var inheritedTags);

        var mainList = mainTags.ToList();
        // Copies are sorted with the default string comparer, so the display order does not depend
        // on set order.
        mainList.Sort();

        var inheritedList = inheritedTags.ToList();
        inheritedList.Sort();

        return new IssueInfoData.ListInfo()
               {
                   mainList = mainList,
                   inheritedList = inheritedList,
                   baseData = base.GetBaseViewData()
               };
    }

    protected override IssueInfoData.TagsEdit GetEditData()
    {
        MarkersHelperShared.GetSets(mainData.Tags, StampsHelperShared.TagsOrNull(parentData), out var mainTags, out var inheritedTags);

        var selected = StampsHelperShared.NotNullTags(mainData);

        var allTags = aux.Singleton<Markers2>.Instance.CloneTagsSet();
        // UnionWith adds the template's own tags, so they appear even if the project set lacks
        // them.
        allTags.UnionWith(selected);

        return new IssueInfoData.TagsEdit
               {
                   addAccessGranted = RuntimePropertiesShared.Instance.IsChangeOperationsEnabled.Value,
                   allTags = allTags,
                   selected = selected,
                   OnReturn = HandleEditComplete,
                   OnCancel = HandleEditCancel,
                   canSelectNone = mainTags.Count > 0
               };
    }

    public override string GetFieldName() => "StampTemplateTagsSingleEditableInfo";

    protected override void SaveChanges(List<string> editedData)
    {
        // Any new tags are registered in the project before the list is written to mainData.
        aux.Singleton<Markers2>.Instance.CreateTagsInProjectIfAnyNew(editedData);
        StampsHelperShared.ChangeTags(mainData, editedData, true);
    }
}
