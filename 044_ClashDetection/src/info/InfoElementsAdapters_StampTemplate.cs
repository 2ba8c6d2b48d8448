/*
 * Registers adapters for stamp template fields, using the same static, shared-instance pattern as
 * Issue. These adapters reuse issue views, namely stampAbrFieldView and deadlineFieldView, but
 * pair them with template-specific editors, and Duplicate is a view-only button.
 */
namespace info
{
    public static partial class InfoElementsAdapters
    {
        public static class StampTemplate
        {
            public static readonly AdapterWithEditor<IssueInfoData.CommonInfo, IssueInfoData.StampTemplateAbrEdit> Abr = new AbrAdapter();
            public static readonly Adapter<IssueInfoData.SingleButton>                                             Duplicate = new DuplicateAdapter();
            public static readonly AdapterWithEditor<IssueInfoData.CommonInfo, IssueInfoData.DateOffsetEdit>    Deadline      = new DeadlineAdapter();

            /// <summary>
            /// Uses the same stampAbrFieldView as Issue's StampAbrAdapter but edits through
            /// stampTemplateAbrFieldEditor with StampTemplateAbrEdit data.
            /// </summary>
            class AbrAdapter : AdapterWithEditor<IssueInfoData.CommonInfo, IssueInfoData.StampTemplateAbrEdit>
            {
                protected override IFieldViewController<IssueInfoData.CommonInfo>            GetController(InfoElements6 ge) => ge.stampAbrFieldView;
                protected override IFieldEditorController<IssueInfoData.StampTemplateAbrEdit> GetEditor(InfoElements6 ge)     => ge.stampTemplateAbrFieldEditor;
            }

            /// <summary>
            /// View-only button that resolves to duplicateTemplateFieldView.
            /// </summary>
            class DuplicateAdapter : Adapter<IssueInfoData.SingleButton>
            {
                protected override IFieldViewController<IssueInfoData.SingleButton> GetController(InfoElements6 ge) => ge.duplicateTemplateFieldView;
            }

            /// <summary>
            /// Uses the same deadlineFieldView as Issue's DeadlineAdapter but edits a
            /// DateOffsetEdit through stampTemplateDateFieldEditor instead of dateFieldEditor.
            /// </summary>
            class DeadlineAdapter : AdapterWithEditor<IssueInfoData.CommonInfo, IssueInfoData.DateOffsetEdit>
            {
                protected override IFieldViewController<IssueInfoData.CommonInfo> GetController(InfoElements6 ge) => ge.deadlineFieldView;
                protected override IFieldEditorController<IssueInfoData.DateOffsetEdit> GetEditor(InfoElements6 ge)     => ge.stampTemplateDateFieldEditor;
            }
        }
    }
}
