/*
 * Single button field whose click runs the caller's action. It always reports data and returns an
 * empty string as its field name.
 */
using System;

namespace info;

public sealed class Set3dPositionInfo : SingleInfoField<IssueInfoData.SingleButton>
{
    private readonly Action handler;

    public Set3dPositionInfo(Action handler)
    {
        this.handler = handler;
        // Init runs after the handler is stored, so the handler is in place before any view data
        // can be built.
        base.Init();
    }

    protected override IssueInfoData.SingleButton BuildViewData()
    {
        return new IssueInfoData.SingleButton
               {
                   ClickHandler = handler
               };
    }

    public override bool HasData => true;
    public override string GetFieldName() => string.Empty;
}
