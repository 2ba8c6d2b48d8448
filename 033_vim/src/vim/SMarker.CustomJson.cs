/*
 * Maps JSON documents of custom issue statuses, workflows and types to the model classes
 * CustomStatus, CustomWorkflow and CustomType, and back, and keeps a table from permission names
 * to Marker.OP values plus a set of permission names that have no such entry. JCustom is the root
 * object; its ToSMarker converts statuses first, then workflows, passing them the raw status list
 * so they can fall back to a status for missing clash-status ids, then types. The constructors
 * that take a model object build the JSON form; they leave uuid null when renaming is enabled or
 * the GUID is empty, so the key is left out on write. Colours pass through JCustom.StringColor and
 * JCustom.ParseColor as "#RRGGBB" text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Globalization;
using System.Linq;
using amazon.lib;

namespace vim
{
    public partial class SMarker
    {
        [NonSerialized] public static DateTime dateZero = new DateTime(2000, 1, 1);
        [NonSerialized] static object[] empty_array = new object[] { };

        /// <summary>
        /// Lookups use the default case-sensitive string comparer. Several keys differ from their
        /// enum names, for example "watchMarker" maps to EditIAmWathcher and "attachCDELink" to
        /// AppendCDELink. A repeated key would make the initializer throw when the type is first
        /// used.
        /// </summary>
        private static readonly Dictionary<string, Marker.OP> _userPermissionsToMarkerOpMapping = new Dictionary<string, Marker.OP>
        {
            { "createMarker", Marker.OP.CreateMarker },
            { "createTag", Marker.OP.CreateTag },
            { "createComment", Marker.OP.CreateComment },
            { "deleteMarker", Marker.OP.DeleteMarker },
            { "changeReporter", Marker.OP.EditReporter},
            { "changeTitle", Marker.OP.EditTitle },
            { "changeStatus", Marker.OP.EditStatus },
            { "changePriority", Marker.OP.EditPriority },
            { "changeAssigned", Marker.OP.EditAssigned },
            { "changeWatchers", Marker.OP.EditWatchers },
            { "watchMarker", Marker.OP.EditIAmWathcher },
            { "changeVisibility", Marker.OP.EditVisibility },
            { "changeTags", Marker.OP.EditTags },
            { "changeDeadline", Marker.OP.EditDeadline },
            { "changeMarkup", Marker.OP.EditMarkup },
            { "closeIssue", Marker.OP.CloseIssue },
            { "edit3d", Marker.OP.Edit3d },
            { "append3d", Marker.OP.Append3d },
            { "edit2d", Marker.OP.Edit2d },
            { "append2d", Marker.OP.Append2d },
            { "changeVideotracks", Marker.OP.EditVideotracks },
            { "changeViewpoints", Marker.OP.EditViewpoints },
            { "viewPublicIssue", Marker.OP.ViewPublicIssue },
            { "manageProjectRights", Marker.OP.ManageProjectRights },
            { "revertProjectToOlderRevision", Marker.OP.RevertProjectToOlderRevision },
            { "changeProjectOwner", Marker.OP.ChangeProjectOwner },
            { "createProject", Marker.OP.CreateProject },
            { "deleteProject", Marker.OP.DeleteProject },
            { "inviteNewLicenseMember", Marker.OP.InviteNewLicenseMember },
            { "changeGuest", Marker.OP.ChangeGuest },
            { "changeCollaborator", Marker.OP.ChangeCollaborator },
            { "changeContentCreator", Marker.OP.ChangeContentCreator },
            { "changeAdministrate", Marker.OP.ChangeAdministrate },
            { "changeSuperAdministrate", Marker.OP.ChangeSuperAdministrate },
            { "changeMetadata", Marker.OP.ChangeMetadata },
            { "controlSyncVimed", Marker.OP.ControlSyncVimed },
            { "archiveProject", Marker.OP.ArchiveProject },
            { "manageIssueTagsAcrossProject", Marker.OP.ManageIssueTagsAcrossProject },
            { "changeCamera", Marker.OP.ChangeCamera },
            { "changeSelections", Marker.OP.ChangeSelection },
            { "changeSectioncuts", Marker.OP.ChangeSectioncuts },
            { "changeClash", Marker.OP.ChangeClash },
            { "changeVisibilitySelection", Marker.OP.ChangeVisibilitySelection },
            { "changePhaseSelection", Marker.OP.ChangePhaseSelection },
            { "changeColorSelection", Marker.OP.ChangeColorSelection },
            { "changeSheet", Marker.OP.ChangeSheet },
            { "manageIssueFilterSet", Marker.OP.ManageIssueFilterSet },
            { "manageExportSheetsToPdf", Marker.OP.ExportSheetsToPdf },
            { "manageExportProjectToExe", Marker.OP.ExportProjectToExe },
            { "exportToIfc", Marker.OP.ExportProjectToIfc },
            { "changeInternalProperties", Marker.OP.ChangeInternalProperties },
            { "editIssueStampColor", Marker.OP.ChangeStampColor },
            { "editIssueStampAbbr", Marker.OP.ChangeStampAbbr },
            { "editIssueStampScale", Marker.OP.ChangeStampScale },
            { "manageIssuePreset", Marker.OP.ManageIssuePreset },
            { "attachProjectToProcore", Marker.OP.AttachProjectToProcore },
            { "attachIssueToProcore", Marker.OP.AttachIssueToProcore },
            { "detachIssueFromProcore", Marker.OP.DetachIssueFromProcore },
            { "detachProjectFromProcore", Marker.OP.DetachProjectFromProcore },
            { "editIssuePin", Marker.OP.ChangePin },
            { "changeProjectConnectionToProcore",Marker.OP.ChangeProjectConnectionToProcore },
            { "attachProjectToBox", Marker.OP.AttachProjectToBox },
            { "detachProjectFromBox", Marker.OP.DetachProjectFromBox },
            { "changeConnectedShortcutsToExternalService", Marker.OP.ChangeConnectedShortcutsToExternalService },
            { "attachCDELink", Marker.OP.AppendCDELink },
            { "detachCDELink", Marker.OP.DeleteCDELink },
            { "attachProjectToForge", Marker.OP.AttachProjectToForge },
            { "detachProjectFromForge", Marker.OP.DetachProjectFromForge },
            { "manageSearchSet", Marker.OP.ManageSearchSets},
            { "manageFavoritePropertySet", Marker.OP.ManageFavoriteAttribs},
            { "manageObjectProperties", Marker.OP.ManageObjectProperties },
            { "assignObjectProperties", Marker.OP.AssignObjectProperties },
            { "manageAppearanceTemplates", Marker.OP.ManageAppearanceTemplates },
            { "allowClashSync", Marker.OP.AllowClashSync},
            { "clashTestAdmin", Marker.OP.ClashTestAdmin},
            { "createClashTest", Marker.OP.CreateClashTest},
            { "viewPublicClashTest", Marker.OP.ViewPublicClashTest},
            { "editIssuePositionProperties", Marker.OP.EditIssuePositionProperties},
            { "attachProjectToSharepoint", Marker.OP.AttachProjectToSharePoint },
            { "detachProjectFromSharepoint", Marker.OP.DetachProjectFromSharePoint },
            { "attachProjectToAsite", Marker.OP.AttachProjectToAsite },
            { "detachProjectFromAsite", Marker.OP.DetachProjectFromAsite },
            { "changeDefaultSheet", Marker.OP.ChangeDefaultSheet},
            { "editIssueCustomType", Marker.OP.EditCustomType },
            { "addAlignments", Marker.OP.AddAlignments },
            { "attachProjectToAconex", Marker.OP.AttachProjectToAconex },
            { "detachProjectFromAconex", Marker.OP.DetachProjectFromAconex },
            { "editIssueCustomStatus", Marker.OP.EditIssueCustomStatus },
            { "manageAlignments", Marker.OP.ManageAlignments },
            { "manageSharedEntities", Marker.OP.ManageSharedEntities },
            { "manageIssueWorkflows", Marker.OP.ManageIssueWorkflows },
        };
        /// <summary>
        /// None of these names appear as keys in the mapping above. The comparison is
        /// case-sensitive, so "ChangeStatusOnly" would not match "changeStatusOnly".
        /// </summary>
        private static readonly HashSet<string> _userPermissionsIgnoredList = new HashSet<string>
        {
            "changeIssueCreated",
            "changeStatusOnly",
            "viewPrivateIssues",
            "createEvent",
            "viewEvent",
            "changeBind3d",
            "changeCompareSheet",
            "changeVisualOperations",
            "changeSelectionNames",
            "manageLinksSet",
            "allowRClashSync",
            "editStatusAuto"
        };
        /// <summary>
        /// Properties marked WhenWritingNull are dropped from the output when null. The unmarked
        /// ones, such as name, are written as JSON null when null.
        /// </summary>
        class JStatus
        {
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public string uuid { get; set; }
            public string name { get; set; }
            public string description { get; set; }
            public string category { get; set; }
            public string textColor { get; set; }
            public string backgroundColor { get; set; }
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public bool? isStandard { get; set; }
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public string deletedAt { get; set; }
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public bool? isDeleted { get; set; }
            public JStatus() { }
            public JStatus(CustomStatus s, bool isEnableRenameCustomGuids)
            {
                // For example, when the flag is false and the GUID is non-empty, uuid holds the
                // GUID's text. When the flag is true, uuid is null and the key is omitted. Such an
                // object cannot go back through ToSMarker, because Guid.Parse throws on null.
                uuid = isEnableRenameCustomGuids || s.GUID == Guid.Empty ? null : s.GUID.ToString();
                name = s.name;
                // A null description is replaced by "", so the output holds an empty string rather
                // than null.
                description = s.description ?? string.Empty;
                switch (s.category)
                {
                    // Any category other than 1 or 2 falls into the default branch, so a category
                    // of 5 is written as the to-do name, just as 0 is.
                    case 0: default: category = NameCustomCategoryToDo; break;
                    case 1: category = NameCustomCategoryTracking; break;
                    case 2: category = NameCustomCategoryCompleted; break;
                }
                // Only the top three bytes of the packed colour are written; the low byte holds
                // alpha and is dropped.
                textColor = JCustom.StringColor(s.textColor);
                backgroundColor = JCustom.StringColor(s.backgroundColor);
                // ToSMarker does not read isDeleted back; it derives the flag from deletedAt
                // instead. isStandard is not set here, so it stays null and is omitted.
                isDeleted = s.isDeleted;
            }

            public CustomStatus ToSMarker()
            {
                // uuid and both colour strings must be non-null. Guid.Parse throws on a null or
                // malformed uuid, and ParseColor reads Length first. isDeleted is true only when
                // deletedAt holds a non-empty string.
                return new CustomStatus
                {
                    GUID = Guid.Parse(uuid),
                    name = name,
                    description = description,
                    category = (int)GetJStatusCategoryEnum(category),
                    textColor = JCustom.ParseColor(textColor),
                    backgroundColor = JCustom.ParseColor(backgroundColor),
                    isStandard = isStandard ?? false,
                    isDeleted = !String.IsNullOrEmpty(deletedAt)
                };
            }
        }

        /// <summary>
        /// A workflow lists its statuses either as full objects in statuses or as ids in
        /// statusesUuids. When both are present, ToSMarker lets the objects win.
        /// </summary>
        class JWorkflow
        {
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public string uuid { get; set; }
            public string name { get; set; }
            public string description { get; set; }
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public List<JStatus> statuses { get; set; }
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public List<string> statusesUuids { get; set; }
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public bool? isStandard { get; set; }
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public string deletedAt { get; set; }
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public bool? isDeleted { get; set; }
            public string resolvedClashStatusUuid { get; set; }
            public string reappearedClashStatusUuid { get; set; }

            public JWorkflow() { }

            public JWorkflow(CustomWorkflow s, bool isEnableRenameCustomGuids)
            {
                uuid = isEnableRenameCustomGuids || s.GUID == Guid.Empty ? null : s.GUID.ToString();
                name = s.name;
                description = s.description ?? string.Empty;
                // The model's list reference is stored as is; statuses stays null, so only the ids
                // are written.
                statusesUuids = s.statuses_guids;
                isDeleted = s.isDeleted;
                // An empty GUID is written as all-zero text, which Guid.TryParse accepts on read.
                // The fallback lookup in ToSMarker therefore runs only when the field is missing
                // or holds text that does not parse.
                resolvedClashStatusUuid = s.ResolvedClashStatusUuid.ToString();
                reappearedClashStatusUuid = s.ReappearedClashStatusUuid.ToString();
            }

            /// <summary>
            /// allStatuses is used only by the fallback lookup for clash-status ids; when it is
            /// null, that lookup yields Guid.Empty.
            /// </summary>
            public CustomWorkflow ToSMarker(IEnumerable<JStatus> allStatuses = null)
            {
                var data = new CustomWorkflow
                {
                    GUID = Guid.Parse(uuid),
                    name = name,
                    description = description,
                    statuses_guids = statusesUuids,
                };
                // Statuses with a non-null deletedAt are left out. The uuid of each remaining
                // status is taken as is, so a status without a uuid adds a null entry to
                // statuses_guids.
                if (statuses != null)
                    data.statuses_guids = statuses.Where(item => item.deletedAt == null).Select(item => item.uuid).ToList();
                data.isStandard = isStandard ?? false;
                data.isDeleted = !String.IsNullOrEmpty(deletedAt);
                // The same res variable is reused for the second parse. TryParse overwrites it
                // either way, so the first value does not leak into the second.
                if (Guid.TryParse(resolvedClashStatusUuid, out Guid res))
                    data.ResolvedClashStatusUuid = res;
                else
                    data.ResolvedClashStatusUuid = GetBuiltInStatusId(NameCustomCategoryCompleted, "resolvedClashStatus");
                if (Guid.TryParse(reappearedClashStatusUuid, out res))
                    data.ReappearedClashStatusUuid = res;
                else
                    data.ReappearedClashStatusUuid = GetBuiltInStatusId(NameCustomCategoryToDo, "reappearedClashStatus");
                return data;

                Guid GetBuiltInStatusId(string category, string logStr)
                {
                    Guid statusGuid = Guid.Empty;
                    var guidName = "";
                    if (allStatuses is not null)
                        foreach (var status in allStatuses)
                            if (status.category == category && Guid.TryParse(status.uuid, out statusGuid))
                            {
                                guidName = status.name;
                                break;
                            }
                    Log.Write($"no guid for '{logStr}'. setted to [{statusGuid}]({guidName}) from category '{category}'");
                    return statusGuid;
                }
            }
        }

        /// <summary>
        /// isActive is neither set by the constructor nor read by ToSMarker; when it is null, it is
        /// omitted on write.
        /// </summary>
        class JType
        {
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public string uuid { get; set; }
            public string name { get; set; }
            public string description { get; set; }
            public int icon { get; set; }
            public string iconColor { get; set; }
            public bool isDefault { get; set; }
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public bool? isStandard { get; set; }
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public bool? isActive { get; set; }
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public string workflowUuid { get; set; }
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public string deletedAt { get; set; }
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public bool? isDeleted { get; set; }
            public JType() { }
            public JType(CustomType s, bool isEnableRenameCustomGuids)
            {
                uuid = isEnableRenameCustomGuids || s.GUID == Guid.Empty ? null : s.GUID.ToString();
                name = s.name;
                description = s.description ?? string.Empty;
                icon = s.icon;
                iconColor = JCustom.StringColor(s.iconColor);
                isDefault = s.isDefault;
                // As with the clash ids, an empty workflow GUID is written as all-zero text rather
                // than omitted, so ToSMarker can parse it back.
                workflowUuid = s.workflowGUID.ToString();
                isDeleted = s.isDeleted;
            }

            /// <summary>
            /// workflowUuid must be present and valid; Guid.Parse throws when the key was omitted
            /// or malformed, and no fallback exists here.
            /// </summary>
            public CustomType ToSMarker()
            {
                return new CustomType
                {
                    GUID = Guid.Parse(uuid),
                    name = name,
                    description = description,
                    icon = icon,
                    iconColor = JCustom.ParseColor(iconColor),
                    isDefault = isDefault,
                    isStandard = isStandard ?? false,
                    workflowGUID = Guid.Parse(workflowUuid),
                    isDeleted = !String.IsNullOrEmpty(deletedAt)
                };
            }
        }
        /// <summary>
        /// Root JSON object; all three lists must be present for ToSMarker, because each one's
        /// Count is read without a null check.
        /// </summary>
        class JCustom
        {
            public List<JStatus> statuses { get; set; }
            public List<JWorkflow> workflows { get; set; }
            public List<JType> types { get; set; }

            /// <summary>
            /// Conversion stops at the first item that throws, and no partial SCustom is returned.
            /// Statuses are converted first, but the workflows receive the unconverted JStatus
            /// list, so the fallback compares category names as text.
            /// </summary>
            public SCustom ToSMarker()
            {
                var data = new SCustom();
                data.statuses = new List<CustomStatus>(statuses.Count);
                foreach (var s in statuses)
                    data.statuses.Add(s.ToSMarker());
                data.workflows = new List<CustomWorkflow>(workflows.Count);
                foreach (var w in workflows)
                    data.workflows.Add(w.ToSMarker(statuses));
                data.types = new List<CustomType>(types.Count);
                foreach (var t in types)
                    data.types.Add(t.ToSMarker());
                return data;
            }

            /// <summary>
            /// Expects exactly seven characters, "#RRGGBB"; the first character is not checked. Any
            /// other length returns 0 with no alpha. A channel whose hex does not parse contributes
            /// 0, but alpha is still set. For example, "#FF8000" gives 0xFF8000FF, which as an int
            /// is -8388353, because red fills the sign bit.
            /// </summary>
            public static int ParseColor(string colorString)
            {
                int color = 0;
                if (colorString.Length == 7)
                {
                    if (byte.TryParse(colorString.Substring(1, 2), NumberStyles.HexNumber, null, out byte r))
                        color |= (r << 24);
                    if (byte.TryParse(colorString.Substring(3, 2), NumberStyles.HexNumber, null, out byte g))
                        color |= (g << 16);
                    if (byte.TryParse(colorString.Substring(5, 2), NumberStyles.HexNumber, null, out byte b))
                        color |= (b << 8);
                    // Alpha sits in the low byte and is forced to fully opaque, since the text
                    // form carries no alpha.
                    byte alpha = 0xFF;
                    color |= alpha;
                }
                return color;
            }

            /// <summary>
            /// The inverse of ParseColor without alpha. For example, -8388353 (0xFF8000FF) becomes
            /// "#FF8000", and 0 becomes "#000000".
            /// </summary>
            public static string StringColor(int color)
            {
                StringBuilder colorRGB = new StringBuilder("#");
                // >> on a negative int shifts in sign bits, so the mask keeps only the wanted
                // byte. Without it, a negative colour would format as eight hex digits.
                colorRGB.Append(string.Format("{0:X2}", (color >> 24) & 0xFF));
                colorRGB.Append(string.Format("{0:X2}", (color >> 16) & 0xFF));
                colorRGB.Append(string.Format("{0:X2}", (color >> 8) & 0xFF));
                return colorRGB.ToString();
            }
        }
    }
}
