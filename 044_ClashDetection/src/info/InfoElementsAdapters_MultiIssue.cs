/*
 * Registers adapters for fields that show and edit several issues at once, using the same static,
 * shared-instance pattern as Issue. Most views here are multi-issue variants such as
 * isPublicMultiFieldView and watchersMultiFieldView. The editors, however, are the ones the
 * single-issue adapters also return, for example watchersFieldEditor and tagsFieldEditor, so each
 * editor controller receives whichever edit field was refreshed last.
 */
using ui6;

namespace info
{
    public static partial class InfoElementsAdapters
    {
        public static class MultiIssue
        {
            /// <summary>
            /// Both toggles are editable here and return the same boolFieldEditor, whereas the
            /// Issue members with these names are view-only SingleToggle adapters.
            /// </summary>
            public static readonly AdapterWithEditor<IssueInfoData.CommonInfo, IssueInfoData.BoolEdit>       IsPublic                = new IsPublicAdapter();
            public static readonly AdapterWithEditor<IssueInfoData.CommonInfo, IssueInfoData.BoolEdit>       IAmWatching              = new IAmWatchingAdapter();
            /// <summary>
            /// Watchers and Tags show MultiAddRemoveList data, unlike the ListInfo views of their
            /// single-issue counterparts.
            /// </summary>
            public static readonly AdapterWithEditor<IssueInfoData.MultiAddRemoveList, IssueInfoData.WatchersEdit> Watchers = new WatchersAdapter();
            public static readonly AdapterWithEditor<IssueInfoData.MultiAddRemoveList, IssueInfoData.TagsEdit>    Tags     = new TagsAdapter();

            /// <summary>
            /// SelectStampTemplate shows its own view but edits through stampAbrFieldEditor, the
            /// editor that Issue's StampAbr and StampInstance adapters return.
            /// </summary>
            public static readonly AdapterWithEditor<IssueInfoData.SelectStampTemplate, IssueInfoData.SelectStampEdit> SelectStampTemplate = new SelectStampTemplateAdapter();
            /// <summary>
            /// View-only here, unlike Issue's RFI attachment adapter, which also has a BoolEdit
            /// editor.
            /// </summary>
            public static readonly Adapter<IssueInfoData.MultiRFIAttachment> ProcoreAttach = new ProcoreAttachAdapter();
            
            class IsPublicAdapter : AdapterWithEditor<IssueInfoData.CommonInfo, IssueInfoData.BoolEdit>
            {
                protected override IFieldViewController<IssueInfoData.CommonInfo> GetController(InfoElements6 ge) => ge.isPublicMultiFieldView;
                protected override IFieldEditorController<IssueInfoData.BoolEdit> GetEditor(InfoElements6     ge) => ge.boolFieldEditor;
            }

            class IAmWatchingAdapter : AdapterWithEditor<IssueInfoData.CommonInfo, IssueInfoData.BoolEdit>
            {
                protected override IFieldViewController<IssueInfoData.CommonInfo> GetController(InfoElements6 ge) => ge.iAmWatchingMultiFieldView;
                protected override IFieldEditorController<IssueInfoData.BoolEdit> GetEditor(InfoElements6     ge) => ge.boolFieldEditor;
            }

            class WatchersAdapter : AdapterWithEditor<IssueInfoData.MultiAddRemoveList, IssueInfoData.WatchersEdit>
            {
                protected override IFieldViewController<IssueInfoData.MultiAddRemoveList> GetController(InfoElements6 ge) => ge.watchersMultiFieldView;
                protected override IFieldEditorController<IssueInfoData.WatchersEdit>     GetEditor(InfoElements6     ge) => ge.watchersFieldEditor;
            }

            class SelectStampTemplateAdapter : AdapterWithEditor<IssueInfoData.SelectStampTemplate, IssueInfoData.SelectStampEdit>
            {
                protected override IFieldViewController<IssueInfoData.SelectStampTemplate> GetController(InfoElements6 ge) => ge.selectStampTemplateFieldView;
                protected override IFieldEditorController<IssueInfoData.SelectStampEdit>   GetEditor(InfoElements6     ge) => ge.stampAbrFieldEditor;
            }

            class TagsAdapter : AdapterWithEditor<IssueInfoData.MultiAddRemoveList, IssueInfoData.TagsEdit>
            {
                protected override IFieldViewController<IssueInfoData.MultiAddRemoveList> GetController(InfoElements6 ge) => ge.tagsMultiFieldView;
                protected override IFieldEditorController<IssueInfoData.TagsEdit>         GetEditor(InfoElements6     ge) => ge.tagsFieldEditor;
            }
            
            class ProcoreAttachAdapter : Adapter<IssueInfoData.MultiRFIAttachment>
            {
                protected override IFieldViewController<IssueInfoData.MultiRFIAttachment> GetController(InfoElements6 ge) => ge.rfiAttachmentMultiFieldView;
            }
        }
    }
}
