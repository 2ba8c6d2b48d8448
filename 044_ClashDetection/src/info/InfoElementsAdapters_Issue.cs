/*
 * Registers one adapter instance per issue info field. Each is a private nested class that maps
 * the field to a specific view controller on InfoElements6, and editable fields also to an editor
 * controller. Callers reach the adapters through the public static readonly members, give each its
 * model through SetInfoField and SetEditField, and then call Refresh to attach the controllers it
 * looks up. Because the members are static, one adapter instance and its stored fields are shared
 * by all code that uses it, so the field set last is the one the next Refresh attaches to. Some
 * editable fields resolve to the same editor controller.
 */
using ui6;
using UnityEngine;

namespace info
{
    public static partial class InfoElementsAdapters
    {
        public static class Issue
        {
            /// <summary>
            /// Declaring a member as AdapterWithEditor exposes SetEditField to callers. Members
            /// typed as plain Adapter offer only SetInfoField and never get an editor attached.
            /// </summary>
            public static readonly AdapterWithEditor<IssueInfoData.CommonInfo, IssueInfoData.TitleEdit> Title = new TitleAdapter();
            /// <summary>
            /// Id and Actions share the IssueId data type but are separate instances, each with its
            /// own stored field and its own view.
            /// </summary>
            public static readonly Adapter<IssueInfoData.IssueId>                                       Id    = new IdAdapter();
            public static readonly Adapter<IssueInfoData.IssueId>                                       Actions = new ActionsAdapter();

            public static readonly Adapter<IssueInfoData.SingleButton>                                           Photo = new PhotoAdapter();
            public static readonly AdapterWithEditor<IssueInfoData.ColorInfo, IssueInfoData.ColorEdit>           StampColor    = new StampColorAdapter();
            /// <summary>
            /// StampAbr and StampInstance have different view data types, yet both classes return
            /// stampAbrFieldEditor as their editor.
            /// </summary>
            public static readonly AdapterWithEditor<IssueInfoData.CommonInfo, IssueInfoData.SelectStampEdit>    StampAbr      = new StampAbrAdapter();
            public static readonly AdapterWithEditor<IssueInfoData.StampInfo, IssueInfoData.SelectStampEdit>    StampInstance = new StampInstanceAdapter();
            /// <summary>
            /// RfiResultedIn and RfiStatus are view-only, since their declared type has no
            /// SetEditField.
            /// </summary>
            public static readonly Adapter<IssueInfoData.RFIResultedIn>                                          RfiResultedIn = new RfiResultedInAdapter();
            public static readonly Adapter<IssueInfoData.RFIStatus>                                              RfiStatus     = new RfiStatusAdapter();
            public static readonly AdapterWithEditor<IssueInfoData.Status, IssueInfoData.StatusEdit>              Status        = new IssueStatusAdapter();
            public static readonly AdapterWithEditor<IssueInfoData.CustomType, IssueInfoData.TypeEdit>            IssueType     = new IssueTypeAdapter();
            public static readonly AdapterWithEditor<IssueInfoData.Priority, IssueInfoData.PriorityEdit>         Priority      = new PriorityAdapter();
            /// <summary>
            /// This Deadline edits through DateEdit. StampTemplate.Deadline maps to the same
            /// deadlineFieldView but uses a DateOffsetEdit editor.
            /// </summary>
            public static readonly AdapterWithEditor<IssueInfoData.CommonInfo, IssueInfoData.DateEdit>           Deadline      = new DeadlineAdapter();
            public static readonly Adapter<IssueInfoData.CommonInfo>                                             Created       = new CreatedAdapter();
            /// <summary>
            /// Assignee and Reporter both edit SelectUserEdit data but resolve to different editor
            /// controllers.
            /// </summary>
            public static readonly AdapterWithEditor<IssueInfoData.CommonInfo, IssueInfoData.SelectUserEdit>     Assignee      = new AssigneeAdapter();
            public static readonly AdapterWithEditor<IssueInfoData.CommonInfo, IssueInfoData.SelectUserEdit>     Reporter      = new ReporterAdapter();
            /// <summary>
            /// Here IsPublic and IAmWatching are view-only SingleToggle fields. The MultiIssue
            /// members with the same names are editable through boolFieldEditor.
            /// </summary>
            public static readonly Adapter<IssueInfoData.SingleToggle>                                           IsPublic      = new IsPublicAdapter();
            public static readonly Adapter<IssueInfoData.SingleToggle>                                           IAmWatching   = new IAmWatchingAdapter();
            /// <summary>
            /// Watchers and Tags show ListInfo data. Their editors are the same InfoElements6
            /// members that the MultiIssue variants return, while those variants show
            /// MultiAddRemoveList data.
            /// </summary>
            public static readonly AdapterWithEditor<IssueInfoData.ListInfo, IssueInfoData.WatchersEdit>         Watchers      = new WatchersAdapter();
            public static readonly AdapterWithEditor<IssueInfoData.ListInfo, IssueInfoData.TagsEdit>             Tags          = new TagsAdapter();
            public static readonly AdapterWithEditor<IssueInfoData.CommonInfo, IssueInfoData.DefaultSheetEdit>    DefaultSheet  = new DefaultSheetAdapter();
            /// <summary>
            /// The RFI attachment field is editable through BoolEdit here, whereas its MultiIssue
            /// counterpart is view-only.
            /// </summary>
            public static readonly AdapterWithEditor<IssueInfoData.RFIAttachment, IssueInfoData.BoolEdit>         ProcoreAttach = new ProcoreAttachAdapter();
            public static readonly Adapter<IssueInfoData.ClashInfo>                                              Clash         = new ClashAdapter();
            public static readonly Adapter<IssueInfoData.ClashNum>                                               ClashNum      = new ClashNumAdapter();
            /// <summary>
            /// The list members from here to ZoneList are view-only adapters over
            /// IssueInfoData.ReadonlyList. The five string lists differ only in which InfoElements6
            /// view they resolve to.
            /// </summary>
            public static readonly Adapter<IssueInfoData.ReadonlyList<IssueInfoData.GridData>>                   GridList      = new GridListAdapter();
            public static readonly Adapter<IssueInfoData.ReadonlyList<string>>                                   LevelList     = new LevelListAdapter();
            public static readonly Adapter<IssueInfoData.ReadonlyList<string>>                                   RoomList      = new RoomListAdapter();
            public static readonly Adapter<IssueInfoData.ReadonlyList<string>>                                   SpaceList     = new SpaceListAdapter();
            public static readonly Adapter<IssueInfoData.ReadonlyList<string>>                                   AreaList      = new AreaListAdapter();
            public static readonly Adapter<IssueInfoData.ReadonlyList<string>>                                   ZoneList      = new ZoneListAdapter();
            /// <summary>
            /// Photo and Set3dPosition both carry SingleButton data, but each resolves to its own
            /// view.
            /// </summary>
            public static readonly Adapter<IssueInfoData.SingleButton>                                           Set3dPosition = new Set3dAdapter();

            /// <summary>
            /// Pairs titleFieldView with titleFieldEditor. Both are read from the InfoElements6
            /// passed to each Refresh.
            /// </summary>
            class TitleAdapter : AdapterWithEditor<IssueInfoData.CommonInfo, IssueInfoData.TitleEdit>
            {
                protected override IFieldViewController<IssueInfoData.CommonInfo>  GetController(InfoElements6 ge) => ge.titleFieldView;
                protected override IFieldEditorController<IssueInfoData.TitleEdit> GetEditor(InfoElements6     ge) => ge.titleFieldEditor;
            }

            /// <summary>
            /// View-only, resolving to idFieldView, with no editor lookup to override.
            /// </summary>
            class IdAdapter : Adapter<IssueInfoData.IssueId>
            {
                protected override IFieldViewController<IssueInfoData.IssueId> GetController(InfoElements6 ge) => ge.idFieldView;
            }

            /// <summary>
            /// Sends the same IssueId data type to actionsFieldView instead of idFieldView. As a
            /// separate instance, it keeps its own stored field.
            /// </summary>
            class ActionsAdapter : Adapter<IssueInfoData.IssueId>
            {
                protected override IFieldViewController<IssueInfoData.IssueId> GetController(InfoElements6 ge) => ge.actionsFieldView;
            }

            /// <summary>
            /// View-only button field that resolves to photoFieldView.
            /// </summary>
            class PhotoAdapter : Adapter<IssueInfoData.SingleButton>
            {
                protected override IFieldViewController<IssueInfoData.SingleButton> GetController(InfoElements6 ge) => ge.photoFieldView;
            }

            /// <summary>
            /// Colour field with its own view and editor: stampColorFieldView and
            /// stampColorFieldEditor.
            /// </summary>
            class StampColorAdapter : AdapterWithEditor<IssueInfoData.ColorInfo, IssueInfoData.ColorEdit>
            {
                protected override IFieldViewController<IssueInfoData.ColorInfo>  GetController(InfoElements6 ge) => ge.stampColorFieldView;
                protected override IFieldEditorController<IssueInfoData.ColorEdit> GetEditor(InfoElements6     ge) => ge.stampColorFieldEditor;
            }

            /// <summary>
            /// Shows CommonInfo in stampAbrFieldView and edits through stampAbrFieldEditor.
            /// StampInstanceAdapter and MultiIssue's SelectStampTemplateAdapter also return that
            /// editor.
            /// </summary>
            class StampAbrAdapter : AdapterWithEditor<IssueInfoData.CommonInfo, IssueInfoData.SelectStampEdit>
            {
                protected override IFieldViewController<IssueInfoData.CommonInfo>      GetController(InfoElements6 ge) => ge.stampAbrFieldView;
                protected override IFieldEditorController<IssueInfoData.SelectStampEdit> GetEditor(InfoElements6     ge) => ge.stampAbrFieldEditor;
            }

            /// <summary>
            /// Has its own StampInfo view but returns stampAbrFieldEditor, the same editor as
            /// StampAbrAdapter. So on each Refresh, whichever edit field is attached receives that
            /// one controller.
            /// </summary>
            class StampInstanceAdapter : AdapterWithEditor<IssueInfoData.StampInfo, IssueInfoData.SelectStampEdit>
            {
                protected override IFieldViewController<IssueInfoData.StampInfo>      GetController(InfoElements6 ge) => ge.stampInstanceFieldView;
                protected override IFieldEditorController<IssueInfoData.SelectStampEdit> GetEditor(InfoElements6     ge) => ge.stampAbrFieldEditor;
            }

            /// <summary>
            /// View-only; resolves to rfiResultedInFieldView.
            /// </summary>
            class RfiResultedInAdapter : Adapter<IssueInfoData.RFIResultedIn>
            {
                protected override IFieldViewController<IssueInfoData.RFIResultedIn> GetController(InfoElements6 ge) => ge.rfiResultedInFieldView;
            }

            /// <summary>
            /// View-only; resolves to rfiStatusFieldView.
            /// </summary>
            class RfiStatusAdapter : Adapter<IssueInfoData.RFIStatus>
            {
                protected override IFieldViewController<IssueInfoData.RFIStatus> GetController(InfoElements6 ge) => ge.rfiStatusFieldView;
            }

            /// <summary>
            /// Backs the IssueType member: CustomType is shown in typeFieldView, and TypeEdit is
            /// edited through typeFieldEditor.
            /// </summary>
            class IssueTypeAdapter : AdapterWithEditor<IssueInfoData.CustomType, IssueInfoData.TypeEdit>
            {
                protected override IFieldViewController<IssueInfoData.CustomType>  GetController(InfoElements6 ge) => ge.typeFieldView;
                protected override IFieldEditorController<IssueInfoData.TypeEdit> GetEditor(InfoElements6   ge) => ge.typeFieldEditor;
            }

            /// <summary>
            /// Status field pairing statusFieldView with statusFieldEditor.
            /// </summary>
            class IssueStatusAdapter : AdapterWithEditor<IssueInfoData.Status, IssueInfoData.StatusEdit>
            {
                protected override IFieldViewController<IssueInfoData.Status>  GetController(InfoElements6 ge) => ge.statusFieldView;
                protected override IFieldEditorController<IssueInfoData.StatusEdit> GetEditor(InfoElements6 ge) => ge.statusFieldEditor;
            }

            /// <summary>
            /// Priority field pairing priorityFieldView with priorityFieldEditor.
            /// </summary>
            class PriorityAdapter : AdapterWithEditor<IssueInfoData.Priority, IssueInfoData.PriorityEdit>
            {
                protected override IFieldViewController<IssueInfoData.Priority>  GetController(InfoElements6 ge) => ge.priorityFieldView;
                protected override IFieldEditorController<IssueInfoData.PriorityEdit> GetEditor(InfoElements6     ge) => ge.priorityFieldEditor;
            }

            /// <summary>
            /// Shows the deadline in deadlineFieldView and edits it through dateFieldEditor.
            /// StampTemplate's DeadlineAdapter returns the same view with a different editor.
            /// </summary>
            class DeadlineAdapter : AdapterWithEditor<IssueInfoData.CommonInfo, IssueInfoData.DateEdit>
            {
                protected override IFieldViewController<IssueInfoData.CommonInfo> GetController(InfoElements6 ge) => ge.deadlineFieldView;
                protected override IFieldEditorController<IssueInfoData.DateEdit> GetEditor(InfoElements6     ge) => ge.dateFieldEditor;
            }

            /// <summary>
            /// View-only; resolves to createdFieldView, with no editor.
            /// </summary>
            class CreatedAdapter : Adapter<IssueInfoData.CommonInfo>
            {
                protected override IFieldViewController<IssueInfoData.CommonInfo> GetController(InfoElements6 ge) => ge.createdFieldView;
            }

            /// <summary>
            /// Edits through selectWithRecentUserFieldEditor, whereas ReporterAdapter uses
            /// selectUserFieldEditor for the same SelectUserEdit type.
            /// </summary>
            class AssigneeAdapter : AdapterWithEditor<IssueInfoData.CommonInfo, IssueInfoData.SelectUserEdit>
            {
                protected override IFieldViewController<IssueInfoData.CommonInfo> GetController(InfoElements6 ge) => ge.assigneeFieldView;
                protected override IFieldEditorController<IssueInfoData.SelectUserEdit> GetEditor(InfoElements6 ge) => ge.selectWithRecentUserFieldEditor;
            }

            /// <summary>
            /// Reporter field with reporterFieldView as its view and selectUserFieldEditor as its
            /// editor.
            /// </summary>
            class ReporterAdapter : AdapterWithEditor<IssueInfoData.CommonInfo, IssueInfoData.SelectUserEdit>
            {
                protected override IFieldViewController<IssueInfoData.CommonInfo> GetController(InfoElements6 ge) => ge.reporterFieldView;
                protected override IFieldEditorController<IssueInfoData.SelectUserEdit> GetEditor(InfoElements6 ge) => ge.selectUserFieldEditor;
            }

            /// <summary>
            /// View-only toggle that resolves to isPublicSingleFieldView. MultiIssue's
            /// IsPublicAdapter uses isPublicMultiFieldView instead.
            /// </summary>
            class IsPublicAdapter : Adapter<IssueInfoData.SingleToggle>
            {
                protected override IFieldViewController<IssueInfoData.SingleToggle> GetController(InfoElements6 ge) => ge.isPublicSingleFieldView;
            }

            /// <summary>
            /// View-only toggle that resolves to iAmWatchingSingleFieldView.
            /// </summary>
            class IAmWatchingAdapter : Adapter<IssueInfoData.SingleToggle>
            {
                protected override IFieldViewController<IssueInfoData.SingleToggle> GetController(InfoElements6 ge) => ge.iAmWatchingSingleFieldView;
            }

            /// <summary>
            /// Shows ListInfo in watchersSingleFieldView and edits through watchersFieldEditor, the
            /// editor MultiIssue's WatchersAdapter also returns.
            /// </summary>
            class WatchersAdapter : AdapterWithEditor<IssueInfoData.ListInfo, IssueInfoData.WatchersEdit>
            {
                protected override IFieldViewController<IssueInfoData.ListInfo>   GetController(InfoElements6 ge) => ge.watchersSingleFieldView;
                protected override IFieldEditorController<IssueInfoData.WatchersEdit> GetEditor(InfoElements6 ge)     => ge.watchersFieldEditor;
            }

            /// <summary>
            /// Default sheet field, edited through selectSheetFieldEditor.
            /// </summary>
            class DefaultSheetAdapter : AdapterWithEditor<IssueInfoData.CommonInfo, IssueInfoData.DefaultSheetEdit>
            {
                protected override IFieldViewController<IssueInfoData.CommonInfo>      GetController(InfoElements6 ge) => ge.defaultSheetFieldView;
                protected override IFieldEditorController<IssueInfoData.DefaultSheetEdit> GetEditor(InfoElements6 ge)     => ge.selectSheetFieldEditor;
            }

            /// <summary>
            /// Shows tags in tagsSingleFieldView and edits through tagsFieldEditor, which
            /// MultiIssue's TagsAdapter also returns.
            /// </summary>
            class TagsAdapter : AdapterWithEditor<IssueInfoData.ListInfo, IssueInfoData.TagsEdit>
            {
                protected override IFieldViewController<IssueInfoData.ListInfo>   GetController(InfoElements6 ge) => ge.tagsSingleFieldView;
                protected override IFieldEditorController<IssueInfoData.TagsEdit> GetEditor(InfoElements6 ge)     => ge.tagsFieldEditor;
            }

            /// <summary>
            /// RFI attachment field whose view is rfiAttachmentSingleFieldView and whose editor
            /// works on BoolEdit data.
            /// </summary>
            class ProcoreAttachAdapter : AdapterWithEditor<IssueInfoData.RFIAttachment, IssueInfoData.BoolEdit>
            {
                protected override IFieldViewController<IssueInfoData.RFIAttachment>  GetController(InfoElements6 ge) => ge.rfiAttachmentSingleFieldView;
                protected override IFieldEditorController<IssueInfoData.BoolEdit> GetEditor(InfoElements6 ge)     => ge.procoreElevateRFIOptionsFieldEditor;
            }

            /// <summary>
            /// View-only; clash data goes to clashFieldView.
            /// </summary>
            class ClashAdapter : Adapter<IssueInfoData.ClashInfo>
            {
                protected override IFieldViewController<IssueInfoData.ClashInfo> GetController(InfoElements6 ge) => ge.clashFieldView;
            }

            /// <summary>
            /// View-only; the clash number goes to clashNumberFieldView.
            /// </summary>
            class ClashNumAdapter : Adapter<IssueInfoData.ClashNum>
            {
                protected override IFieldViewController<IssueInfoData.ClashNum> GetController(InfoElements6 ge) => ge.clashNumberFieldView;
            }

            /// <summary>
            /// View-only GridData list that resolves to gridFieldView.
            /// </summary>
            class GridListAdapter : Adapter<IssueInfoData.ReadonlyList<IssueInfoData.GridData>>
            {
                protected override IFieldViewController<IssueInfoData.ReadonlyList<IssueInfoData.GridData>> GetController(InfoElements6 ge) => ge.gridFieldView;
            }

            /// <summary>
            /// View-only string list that resolves to levelFieldView. The room, space, area and
            /// zone adapters below differ only in their view member.
            /// </summary>
            class LevelListAdapter : Adapter<IssueInfoData.ReadonlyList<string>>
            {
                protected override IFieldViewController<IssueInfoData.ReadonlyList<string>> GetController(InfoElements6 ge) => ge.levelFieldView;
            }

            class RoomListAdapter : Adapter<IssueInfoData.ReadonlyList<string>>
            {
                protected override IFieldViewController<IssueInfoData.ReadonlyList<string>> GetController(InfoElements6 ge) => ge.roomFieldView;
            }

            class SpaceListAdapter : Adapter<IssueInfoData.ReadonlyList<string>>
            {
                protected override IFieldViewController<IssueInfoData.ReadonlyList<string>> GetController(InfoElements6 ge) => ge.spaceFieldView;
            }

            class AreaListAdapter : Adapter<IssueInfoData.ReadonlyList<string>>
            {
                protected override IFieldViewController<IssueInfoData.ReadonlyList<string>> GetController(InfoElements6 ge) => ge.areaFieldView;
            }

            class ZoneListAdapter : Adapter<IssueInfoData.ReadonlyList<string>>
            {
                protected override IFieldViewController<IssueInfoData.ReadonlyList<string>> GetController(InfoElements6 ge) => ge.zoneFieldView;
            }
            
            /// <summary>
            /// The only sealed adapter in Issue; it resolves to Set3dPositionFieldView.
            /// </summary>
            sealed class Set3dAdapter : Adapter<IssueInfoData.SingleButton>
            {
                protected override IFieldViewController<IssueInfoData.SingleButton> GetController(InfoElements6 ge) => ge.Set3dPositionFieldView;
            }
        }
    }
}
