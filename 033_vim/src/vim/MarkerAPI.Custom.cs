/*
 * Builds read-only lookup tables of marker statuses, workflows and types from one or two
 * serialized SCustom sets, and maps any custom status back to one of the four StatusEnum values.
 * The constructor calls Fill, which passes one FillState through AddStatuses, AddWorkflows and
 * AddTypes in that order, because each workflow is built against the status table filled just
 * before. Entries from customAdded go in first and entries from custom second, so on a shared GUID
 * or name the entry from custom replaces the earlier one. Once Fill has run, the public tables are
 * read-only views, and create serializes their contents back into a new SCustom.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ralveto;

namespace vim
{
    public partial class  MarkerAPI
    {
        public partial class CustomAPI
        {
            /// <summary>
            /// Fixed GUIDs of the four built-in statuses. Both Status overloads check these before
            /// looking at a status's category, so a built-in status keeps its own enum value
            /// whatever category it carries.
            /// </summary>
            public static readonly Guid StatusStandardOpenGUID = new Guid("2ed005c6-43cd-4907-a4d6-807dbd0197d5");
            public static readonly Guid StatusStandardInProgressGUID = new Guid("cd52ac3e-f345-4f99-870f-5be95dc33245");
            public static readonly Guid StatusStandardSolvedGUID = new Guid("b8504242-3489-43a2-9831-54f64053b226");
            public static readonly Guid StatusStandardClosedGUID = new Guid("135b58c6-1e14-4716-a134-bbba2bbc90a7");

            /// <summary>
            /// Looked up by WorkflowStandard; the workflow itself has to come from the loaded data.
            /// </summary>
            public static readonly Guid WorkflowStandardGUID = new Guid("8f9244a1-1203-4b6b-8ff5-597241ab3a66");

            /// <summary>
            /// Besides naming the standard issue type, this GUID is the fallback default type in
            /// Fill when no loaded type is flagged IsDefault.
            /// </summary>
            public static readonly Guid TypeStandardIssueGUID = new Guid("75860236-df58-4f10-af5b-b3f6e4ff5b97");
            public static readonly Guid TypeNavisworksClashGUID = new Guid("b75a728e-ba99-49cd-b1fd-2bb4b74235af"); 

            /// <summary>
            /// Covers only the four built-in status GUIDs; every other status GUID is mapped
            /// through its category instead.
            /// </summary>
            public static readonly ReadOnlyDictionary<Guid, Marker.StatusEnum> StatusStandardGUIDToStatus = new ReadOnlyDictionary<Guid, Marker.StatusEnum>(new Dictionary<Guid, Marker.StatusEnum>() {
                {StatusStandardOpenGUID, Marker.StatusEnum.Open},
                {StatusStandardInProgressGUID, Marker.StatusEnum.InProgress},
                {StatusStandardSolvedGUID, Marker.StatusEnum.Solved},
                {StatusStandardClosedGUID, Marker.StatusEnum.Closed}});

            /// <summary>
            /// Set once in Fill and passed to every CustomType built there.
            /// </summary>
            public bool IsWorkflowEnabled { get; private set; }

            public ReadOnlyDictionary<Guid, Marker.CustomStatus> StatusByGuid { get; private set; }
            /// <summary>
            /// Keyed by display name. GUID and name tables are filled separately, so two statuses
            /// sharing a name leave only the later one here while both stay in StatusByGuid.
            /// </summary>
            public ReadOnlyDictionary<string, Marker.CustomStatus> StatusByName { get; private set; }

            public ReadOnlyDictionary<Guid, Marker.CustomWorkflow> WorkflowByGuid { get; private set; }

            public ReadOnlyDictionary<Guid, Marker.CustomType> TypeByGuid { get; private set; }
            public ReadOnlyDictionary<string, Marker.CustomType> TypeByName { get; private set; }

            /// <summary>
            /// These shortcuts index the tables directly, so they throw KeyNotFoundException when
            /// the loaded data lacks the standard entry.
            /// </summary>
            public Marker.CustomStatus StatusStandardOpen => StatusByGuid[StatusStandardOpenGUID];
            public Marker.CustomStatus StatusStandardInProgress => StatusByGuid[StatusStandardInProgressGUID];
            public Marker.CustomStatus StatusStandardSolved => StatusByGuid[StatusStandardSolvedGUID];
            public Marker.CustomStatus StatusStandardClosed => StatusByGuid[StatusStandardClosedGUID];

            public Marker.CustomWorkflow WorkflowStandard => WorkflowByGuid[WorkflowStandardGUID];


            public Marker.CustomType TypeStandardIssue => TypeByGuid[TypeStandardIssueGUID];
            public Marker.CustomType TypeNavisworksClash => TypeByGuid[TypeNavisworksClashGUID];
            /// <summary>
            /// Set in Fill to the GUID of the last loaded type flagged IsDefault, or to
            /// TypeStandardIssueGUID when none is flagged.
            /// </summary>
            public Guid TypeDefaultGUID { get; private set; }
            public Marker.CustomType TypeDefault => TypeByGuid[TypeDefaultGUID];

            /// <summary>
            /// The marker's CustomStatusName must be a key of StatusByName; an unknown name makes
            /// the indexer throw instead of returning false.
            /// </summary>
            public bool IsCategoryDone(Marker m)
            {
                return StatusByName[m.CustomStatusName].Category == Marker.CustomStatus.CategoryEnum.Completed;
            }

            /// <summary>
            /// Succeeds only for a non-null name that maps to a type with IsActive set; otherwise
            /// customType stays null and the result is false.
            /// </summary>
            public bool TryGetActiveType(string typeName, out Marker.CustomType? customType)
            {
                customType = null;
                if(typeName != null && TypeByName.TryGetValue(typeName, out var type) && type.IsActive)
                {
                    customType = type;
                }
                return customType != null;
            }

            /// <summary>
            /// Returns the name of the workflow's first listed status, or null when the workflow is
            /// unknown or deleted, has no statuses, or its first status GUID is missing from
            /// StatusByGuid; the last two cases are also logged.
            /// </summary>
            public string GetWorkflowFirstCustomStatusName(Guid workflowGUID)
            {
                if(WorkflowByGuid.TryGetValue(workflowGUID, out var workflow) && !workflow.IsDeleted)
                {
                    if(workflow.StatusesGUIDs.Count > 0)
                    {
                        if(StatusByGuid.TryGetValue(workflow.StatusesGUIDs[0], out var status))
                            return status.Name;
                        amazon.lib.Log.Write($"StatusByGuid doesnt contain guid [{workflow.StatusesGUIDs[0]}]");
                    }
                    else
                        amazon.lib.Log.Write("workflow.StatusesGUIDs.Count = 0");
                }
                return null;
            }

            /// <summary>
            /// Both checks compare counts only. IsDefault means four statuses, one workflow and two
            /// types, matching the built-in GUID sets in number without checking which GUIDs are
            /// present.
            /// </summary>
            public bool IsDefault => StatusByGuid.Count == 4 && WorkflowByGuid.Count == 1 && TypeByGuid.Count == 2;
            public bool IsEmpty => StatusByGuid.Count == 0 && WorkflowByGuid.Count == 0 && TypeByGuid.Count == 0;

            /// <summary>
            /// Inverse of StatusStandardGUIDToStatus; any enum value outside the four gives
            /// Guid.Empty.
            /// </summary>
            public static Guid StandardCustomStatusGUID(Marker.StatusEnum status)
            {
                switch(status)
                {
                    case Marker.StatusEnum.Open: return StatusStandardOpenGUID;
                    case Marker.StatusEnum.InProgress: return StatusStandardInProgressGUID;
                    case Marker.StatusEnum.Solved: return StatusStandardSolvedGUID;
                    case Marker.StatusEnum.Closed: return StatusStandardClosedGUID;
                }
                return Guid.Empty;
            }

            /// <summary>
            /// A built-in GUID maps straight through the static table; any other GUID must be in
            /// StatusByGuid, or the indexer throws, and is mapped by its category. Example: a
            /// custom status with category Tracking gives InProgress.
            /// </summary>
            public Marker.StatusEnum Status(Guid customGuid)
            {
                if(StatusStandardGUIDToStatus.TryGetValue(customGuid, out var status))
                    return  status;
                var customStatus = StatusByGuid[customGuid];
                return Status(customStatus.Category);
            }
            /// <summary>
            /// Starts from the name, but the status found is still checked against the built-in
            /// GUIDs first, so a renamed built-in status keeps its exact value.
            /// </summary>
            public Marker.StatusEnum Status(string customName)
            {
                var customStatus = StatusByName[customName];
                if(StatusStandardGUIDToStatus.TryGetValue(customStatus.GUID, out var status))
                    return  status;
                return Status(customStatus.Category);
            }
            
            /// <summary>
            /// Tracking maps to InProgress, Completed to Closed, and every other category to Open.
            /// No category maps to Solved, so Solved comes only from the built-in Solved GUID.
            /// </summary>
            public Marker.StatusEnum Status(Marker.CustomStatus.CategoryEnum category)
            {
                switch(category)
                {
                    case Marker.CustomStatus.CategoryEnum.Tracking: return Marker.StatusEnum.InProgress;
                    case Marker.CustomStatus.CategoryEnum.Completed: return Marker.StatusEnum.Closed;
                }
                return Marker.StatusEnum.Open;
            }

            /// <summary>
            /// Lists are presized to the table counts and filled in dictionary enumeration order.
            /// Because the tables hold the merged data, entries that came from customAdded are
            /// written out together with those from custom.
            /// </summary>
            public SCustom create()
            {
                SCustom obj = new SCustom {statuses = new List<SMarker.CustomStatus>(StatusByGuid.Count), workflows = new List<SMarker.CustomWorkflow>(WorkflowByGuid.Count), types = new List<SMarker.CustomType>(TypeByGuid.Count)};
                foreach(var one in StatusByGuid.Values)
                    obj.statuses.Add(one.create());
                foreach(var one in WorkflowByGuid.Values)
                    obj.workflows.Add(one.create());
                foreach(var one in TypeByGuid.Values)
                    obj.types.Add(one.create());
                return obj;
            }

            /// <summary>
            /// customAdded is optional, but custom must not be null, since Fill reads its lists
            /// directly.
            /// </summary>
            public CustomAPI(bool isWorkflowEnabled, SCustom custom, SCustom customAdded = null)
            {
                Fill(isWorkflowEnabled, custom, customAdded);
            }

            /// <summary>
            /// Carries the tables under construction between the Add steps. It goes by ref so that
            /// AddTypes' write to typedefaultGUID reaches Fill; the dictionaries are shared
            /// references either way.
            /// </summary>
            internal struct FillState
            {
                public Dictionary<Guid, Marker.CustomStatus> statusByGuid;
                public Dictionary<string, Marker.CustomStatus> statusByName;
                public bool isWorkflowEnabled;
                public Dictionary<Guid, Marker.CustomWorkflow> workflowByGuid;
                public Dictionary<Guid, Marker.CustomType> typeByGuid;
                public Dictionary<string, Marker.CustomType> typeByName;
                public Guid? typedefaultGUID;
            }

            /// <summary>
            /// A null list adds nothing. A later status with the same GUID or name replaces the
            /// earlier one in that table.
            /// </summary>
            internal static void AddStatuses(List<SMarker.CustomStatus> lst, ref FillState a)
            {
                if(lst != null)
                {
                    foreach(var one in lst)
                    {
                        var status = new Marker.CustomStatus(one);
                        a.statusByGuid[status.GUID] = status;
                        a.statusByName[status.Name] = status;
                    }
                }
            }

            /// <summary>
            /// Each workflow is built from the status table as it stands, so statuses from both
            /// sources must already be added.
            /// </summary>
            internal static void AddWorkflows(List<SMarker.CustomWorkflow> lst, ref FillState a)
            {
                if(lst != null)
                {
                    foreach(var one in lst)
                    {
                        var workflow = new Marker.CustomWorkflow(one, a.statusByGuid);
                        a.workflowByGuid[workflow.GUID] = workflow;
                    }
                }
            }

            /// <summary>
            /// If several types are flagged IsDefault, the last one processed wins, and custom's
            /// types are processed after customAdded's.
            /// </summary>
            internal static void AddTypes(List<SMarker.CustomType> lst, ref FillState a)
            {
                if(lst != null)
                {
                    foreach(var one in lst)
                    {
			            var type = new Marker.CustomType(a.isWorkflowEnabled, one);
                        a.typeByGuid[type.GUID] = type;
                        a.typeByName[type.Name] = type;
                        if(type.IsDefault) a.typedefaultGUID = type.GUID;
                    }
                }
            }

            /// <summary>
            /// Everything is built in local dictionaries first and published to the properties only
            /// at the end.
            /// </summary>
            void Fill(bool isWorkflowEnabled, SCustom custom, SCustom customAdded = null)
            {
                FillState a = default(FillState);
                {
                    a.isWorkflowEnabled = isWorkflowEnabled;
                    IsWorkflowEnabled = a.isWorkflowEnabled;

                    // create hash table for quick status access
                    a.statusByGuid = new Dictionary<Guid, Marker.CustomStatus>();
                    a.statusByName = new Dictionary<string, Marker.CustomStatus>();
                    AddStatuses(customAdded != null ? customAdded.statuses : null, ref a);
                    AddStatuses(custom.statuses, ref a);

                    // create hash table for quick workflow access
                    a.workflowByGuid = new Dictionary<Guid, Marker.CustomWorkflow>();
                    AddWorkflows(customAdded != null ? customAdded.workflows : null, ref a);
                    AddWorkflows(custom.workflows, ref a);

                    // create hash table for quick type access
                    a.typeByGuid = new Dictionary<Guid, Marker.CustomType>();
                    a.typeByName = new Dictionary<string, Marker.CustomType>();
                    a.typedefaultGUID = null;
                    AddTypes(customAdded != null ? customAdded.types : null, ref a);
                    AddTypes(custom.types, ref a);
                    // The fallback is applied even when no type with that GUID was loaded, in
                    // which case TypeDefault throws on access.
                    if(a.typedefaultGUID == null) a.typedefaultGUID = TypeStandardIssueGUID;
                }

                {
                    // The ReadOnlyDictionary wrappers expose the filled dictionaries without
                    // copying them.
                    StatusByGuid = new ReadOnlyDictionary<Guid, Marker.CustomStatus>(a.statusByGuid);
                    StatusByName = new ReadOnlyDictionary<string, Marker.CustomStatus>(a.statusByName);
                    WorkflowByGuid = new ReadOnlyDictionary<Guid, Marker.CustomWorkflow>(a.workflowByGuid);
                    TypeByGuid = new ReadOnlyDictionary<Guid, Marker.CustomType>(a.typeByGuid);
                    TypeByName = new ReadOnlyDictionary<string, Marker.CustomType>(a.typeByName);
                    TypeDefaultGUID = a.typedefaultGUID.Value;
                }
            }

        }
    }
}
