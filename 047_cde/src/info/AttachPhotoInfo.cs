/*
 * Wraps a photo-attach action as a single info field that always counts as present; its view data
 * is one button whose click runs the stored handler.
 */
using System;

namespace info
{
    public sealed class AttachPhotoInfo : SingleInfoField<IssueInfoData.SingleButton>
    {
        private readonly Action photoHandler;

        public AttachPhotoInfo(Action photoHandler)
        {
            this.photoHandler = photoHandler;
            // Init comes after the handler is assigned, because building the view data reads it.
            Init();
        }

        protected override IssueInfoData.SingleButton BuildViewData()
        {
            return new IssueInfoData.SingleButton
            {
                ClickHandler = photoHandler
            };
        }

        public override bool HasData => true;
        public override string GetFieldName() { return "AttachPhotoInfo"; }
    }
}
