/*
 * Wraps a caller-supplied action as a single button field. BuildViewData puts that action into a
 * SingleButton as its click handler, and the field name is a fixed string.
 */
using System;

namespace info;

public sealed class DuplicateTemplateInfo : SingleInfoField<IssueInfoData.SingleButton>
{
    private readonly Action duplicateHandler;

    public DuplicateTemplateInfo(Action duplicateHandler)
    {
        // The handler is stored before Init is called, so it is already set if Init builds view
        // data.
        this.duplicateHandler = duplicateHandler;
        base.Init();
    }

    protected override IssueInfoData.SingleButton BuildViewData()
    {
        return new IssueInfoData.SingleButton
               {
                   ClickHandler = duplicateHandler
               };
    }

    /// <summary>
    /// True regardless of the handler, so this field always counts as having data.
    /// </summary>
    public override bool HasData => true;
    public override string GetFieldName() => "DuplicateTemplateInfo";
}
