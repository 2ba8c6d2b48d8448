/*
 * Translates imported marker type and status names into names used by the open project.
 * InitializeAsync and PrepareConvert both call Clear first and then set up a mode. InitializeAsync
 * fills a shared two-level mapping table, either from a UI callback or from a fixed mapping onto
 * the standard workflow. It also gathers imported types and statuses that appear only in diff
 * comments and are unknown here, and turns them into deleted entries. PrepareConvert instead
 * switches on pass-through mode and may pick a replacement type. The Translate overloads read that
 * shared state, so one of the setup methods must run before them.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using System.Linq;
using AppOp = vim.AppOp;
using System.Threading.Tasks;

namespace vim
{
    public partial class MarkerAPI
    {
        /// <summary>
        /// A target pair of type name and status name, used as the value in the mapping table.
        /// </summary>
        public struct TypeStatus
        {
            public string Type;
            public string Status;

            public TypeStatus(string type, string status)
            {
                Type = type;
                Status = status;
            }
        }

        public class ImportCustom
        {
            /// <summary>
            /// The outer key is the imported type name and the inner key is the imported status
            /// name. InitializeAsync replaces the whole table and Clear empties it.
            /// </summary>
            private Dictionary<string, Dictionary<string, TypeStatus>> translate = new Dictionary<string, Dictionary<string, TypeStatus>>();

            /// <summary>
            /// Holds the result of FindUnusedDataInDiffComments, which is null when nothing is new,
            /// or in convert mode the result of inCustom.RemoveStandard.
            /// </summary>
            public SCustom diffCommentSCustom { get; private set; }

            private bool IsConvert { get; set; }
            internal string replacement_type_uuid = null;
            /// <summary>
            /// In navis or convert mode the input comes back unchanged. Otherwise both indexers
            /// must hit, so an unmapped type or status throws KeyNotFoundException instead of
            /// falling back.
            /// </summary>
            public TypeStatus Translate(bool navis, string InType, string InStatus)
            {
                if (navis || IsConvert)
                {
                    return new TypeStatus(InType, InStatus);
                }
                return translate[InType][InStatus];
            }

            /// <summary>
            /// Returns the Type of the first inner entry in dictionary enumeration order. It
            /// returns the input when the type is unmapped or its inner table is empty.
            /// </summary>
            public string Translate(string inTypeId)
            {
                Dictionary<string, TypeStatus> manyResult;
                if (!translate.TryGetValue(inTypeId, out manyResult))
                    return inTypeId;
                if (manyResult.Count == 0)
                    return inTypeId;

                return manyResult.First().Value.Type;
            }

            /// <summary>
            /// Falls back to the input status when either the type or the status has no mapping.
            /// </summary>
            public string Translate(string inTypeId, string inStatusId)
            {
                Dictionary<string, TypeStatus> manyResult;
                if (!translate.TryGetValue(inTypeId, out manyResult))
                    return inStatusId;

                TypeStatus res;
                return manyResult.TryGetValue(inStatusId, out res) ? res.Status : inStatusId;
            }

            /// <summary>
            /// Resets every piece of mapping state, so nothing from an earlier import or conversion
            /// carries over into the next setup.
            /// </summary>
            private void Clear()
            {
                diffCommentSCustom = null;
                translate.Clear();
                IsConvert = false;
                replacement_type_uuid = null;
            }

            /// <summary>
            /// Sets up pass-through conversion. The standard issue type must be present in
            /// inCustom.types, since its isDeleted flag is read straight from the Find result.
            /// </summary>
            internal void PrepareConvert(SCustom inCustom)
            {
                Clear();
                IsConvert = true;

                // Map deleted standard issue to default type
                if(inCustom.types.Find(s => s.GUID == CustomAPI.TypeStandardIssueGUID).isDeleted)
                {
                    // The type flagged isDefault is the replacement target, and its GUID is kept
                    // as a string.
                    var defaultt = inCustom.types.Find(s => s.isDefault);
                    replacement_type_uuid = defaultt.GUID.ToString();
                }

                diffCommentSCustom = inCustom.RemoveStandard();
            }

            /// <summary>
            /// Returns the ResultInfo while leaving the outcome in translate and
            /// diffCommentSCustom. On the early WrongParameters return the table stays empty,
            /// because Clear has already run.
            /// </summary>
            internal async Task<ResultInfo> InitializeAsync(AppOp.Context ctx, ITypeAndStatusMappingUI importCustomGui, CustomAPI inCustom, Dictionary<string, HashSet<string>> typeStatuses, HashSet<string> diffTypes, HashSet<string> diffStatuses, bool isWorkflowEnabled)
            {
                Clear();

                if (!Marker.api.IsOpen())
                    return new ResultInfo(Result.WrongParameters, "Marker.api.IsOpen() != true", null);

                // Diff-comment leftovers are collected before mapping, so they are set even when
                // the UI mapping later reports a failure.
                diffCommentSCustom = FindUnusedDataInDiffComments(inCustom, diffTypes, diffStatuses);

                ResultInfo res;
                Dictionary<string, Dictionary<string, TypeStatus>> mappedCollection;
                // With a workflow, the UI callback's result and mapping are used exactly as
                // returned, including a non-Ok result. Without one, the result is always Ok.
                if (isWorkflowEnabled)
                {
                    (res, mappedCollection) = await importCustomGui.MatchToCurrentWorkflowAsync(ctx, inCustom, typeStatuses);
                }
                else
                {
                    res = ResultInfo.Ok;
                    mappedCollection = MatchToStandardWorkflow(inCustom, typeStatuses);
                }
                translate = mappedCollection;

                return res;
            }

            /// <summary>
            /// Builds an identity mapping for the standard issue type and the Navisworks clash
            /// type, each with the four standard statuses. Names are resolved by GUID in the open
            /// project, so the keys follow any renaming. If both types share a name, the clash
            /// entry overwrites the issue entry.
            /// </summary>
            private static Dictionary<string, Dictionary<string, TypeStatus>> PrepareStandardDefault()
            {
                var _statuses = Marker.api.Custom.StatusByGuid;
                string status_open = _statuses[CustomAPI.StatusStandardOpenGUID].Name;
                string status_inprogress = _statuses[CustomAPI.StatusStandardInProgressGUID].Name;
                string status_solved = _statuses[CustomAPI.StatusStandardSolvedGUID].Name;
                string status_closed = _statuses[CustomAPI.StatusStandardClosedGUID].Name;

                string type_issue = Marker.api.Custom.TypeByGuid[CustomAPI.TypeStandardIssueGUID].Name;
                var ret = new Dictionary<string, Dictionary<string, TypeStatus>>
                {
                    [type_issue] = new Dictionary<string, TypeStatus>
                    {
                        [status_open] = new TypeStatus(type_issue, status_open),
                        [status_inprogress] = new TypeStatus(type_issue, status_inprogress),
                        [status_solved] = new TypeStatus(type_issue, status_solved),
                        [status_closed] = new TypeStatus(type_issue, status_closed)
                    }
                };

                string type_clash = Marker.api.Custom.TypeByGuid[CustomAPI.TypeNavisworksClashGUID].Name;
                ret[type_clash] = new Dictionary<string, TypeStatus>
                {
                    [status_open] = new TypeStatus(type_clash, status_open),
                    [status_inprogress] = new TypeStatus(type_clash, status_inprogress),
                    [status_solved] = new TypeStatus(type_clash, status_solved),
                    [status_closed] = new TypeStatus(type_clash, status_closed)
                };

                return ret;
            }

            private static Dictionary<string, Dictionary<string, TypeStatus>> MatchToStandardWorkflow(
                CustomAPI inCustom,
                Dictionary<string, HashSet<string>> typeWithStatusesCollection)
            {
                var ret = PrepareStandardDefault();

                foreach (var pair in typeWithStatusesCollection)
                {
                    string inTypeName = pair.Key;
                    if (ret.ContainsKey(inTypeName)) continue;

                    // The issue type name does not depend on the loop, so every mapped type lands
                    // on the same target type.
                    string type_issue = Marker.api.Custom.TypeByGuid[CustomAPI.TypeStandardIssueGUID].Name;
                    var inStatusNames = pair.Value;
                    var manyResult = new Dictionary<string, TypeStatus>();
                    foreach (var inStatusName in inStatusNames)
                    {
                        try
                        {
                            var inStatus = inCustom.StatusByName[inStatusName];
                            manyResult[inStatusName] = inStatus.Category switch
                            {
                                Marker.CustomStatus.CategoryEnum.ToDo => new TypeStatus(type_issue, Marker.api.Custom.StatusByGuid[CustomAPI.StatusStandardOpenGUID].Name),
                                Marker.CustomStatus.CategoryEnum.Tracking => new TypeStatus(type_issue, Marker.api.Custom.StatusByGuid[CustomAPI.StatusStandardInProgressGUID].Name),
                                Marker.CustomStatus.CategoryEnum.Completed => new TypeStatus(type_issue, Marker.api.Custom.StatusByGuid[CustomAPI.StatusStandardClosedGUID].Name),
                                _ when inStatus.IsStandard => new TypeStatus(type_issue, inStatusName),
                                _ => throw new InvalidOperationException($"Invalid status category: {inStatus.Category}"),
                            };
                        }
                        catch (InvalidOperationException ex)
                        {
                            // Only the throw from the switch's last arm is caught, so one bad
                            // status drops just that status and not the whole type.
                            Log.Write(ex.Message);
                        }
                    }

                    // A type with no mappable status gets no entry. Translate(bool, ...) then
                    // throws for it, while the string overloads return their input.
                    if (manyResult.Count > 0)
                    {
                        ret[inTypeName] = manyResult;
                    }
                    else
                    {
                        Log.Write("Can't add mapping data for type: " + inTypeName);
                    }
                }

                return ret;
            }

            /// <summary>
            /// Returns null when no type or status is new. Otherwise it returns an SCustom of
            /// clones marked deleted, with an empty workflow list.
            /// </summary>
            private SCustom FindUnusedDataInDiffComments(CustomAPI inCustom, 
                HashSet<string> diffTypes, HashSet<string> diffStatuses)
            {
                var diffTypesNew = new Dictionary<string, Marker.CustomType>();

                foreach (var typeName in diffTypes)
                {
                    // Names the open project already knows, and empty type names, are skipped. A
                    // name that is neither must exist in inCustom.TypeByName.
                    if (Marker.api.Custom.TypeByName.ContainsKey(typeName) || string.IsNullOrEmpty(typeName))
                        continue;

                    var type = inCustom.TypeByName[typeName];
                    var newType = type.create();
                    newType.isDefault = false;
                    newType.isDeleted = true;
                    // A GUID that clashes with an existing type gets a fresh one, so the deleted
                    // clone cannot shadow a live type.
                    if (Marker.api.Custom.TypeByGuid.ContainsKey(newType.GUID))
                        newType.GUID = Guid.NewGuid();
                    // An unknown workflow is redirected to the standard workflow, so the clone
                    // always points at a workflow that exists here.
                    if (!Marker.api.Custom.WorkflowByGuid.ContainsKey(newType.workflowGUID))
                        newType.workflowGUID = Marker.api.Custom.WorkflowStandard.GUID;
                    diffTypesNew[typeName] = new Marker.CustomType(false, newType);
                }


                var diffStatusesNew = new Dictionary<string, Marker.CustomStatus>();

                foreach(var statusName in diffStatuses)
                {
                    if (Marker.api.Custom.StatusByName.ContainsKey(statusName))
                        continue;

                    var status = inCustom.StatusByName[statusName];
                    var newStatus = status.create();
                    newStatus.isDeleted = true;
                    // Same GUID collision rule as for types. Statuses carry no default flag or
                    // workflow to adjust.
                    if (Marker.api.Custom.StatusByGuid.ContainsKey(newStatus.GUID))
                        newStatus.GUID = Guid.NewGuid();
                    diffStatusesNew[statusName] = new Marker.CustomStatus(newStatus);
                }

                return (diffTypesNew.Count <= 0 && diffStatusesNew.Count <= 0) ? null : new SCustom
                {
                    statuses = diffStatusesNew.Values.Select(status => status.create()).ToList(),
                    workflows = new List<SMarker.CustomWorkflow>(),
                    types = diffTypesNew.Values.Select(type => type.create()).ToList()
                };
            }
        };
    }
}
