/*
 * Holds the shared helpers for clash-test issue automation settings: stamp references, emptiness
 * checks, reading each issue field, merging values across the simple settings and the advanced
 * rules, and copy-based setters. A value is read from the automation or create-issue action when
 * its flag is set in Fields (checked through IsExist). Otherwise, if the Stamp flag is set, the
 * stamp is looked up in the Stamps singleton through FindStamp. GetCorrespondingMarkerField then
 * maps the field, and StampsHelperShared reads the value from the stamp's preset data. Each setter
 * builds a new object instead of mutating its input and updates the field's flag through
 * SetFieldsState. The merge methods expect an advanced automation, because they read
 * AdvancedAutomationData without a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Date;
using Evvirel.Clashes;
using services;
using vim;

namespace ClashDetection.IssueAutomation
{
    public static class IssueAutomationHelperShared
    {
        #region BUSINESS

        /// <summary>
        /// Identifies a stamp by GUID, by abbreviation, or by both. Equality and hashing prefer the
        /// GUID and use the abbreviation only when neither side has a GUID, so refs that differ
        /// only in abbreviation text compare equal when their GUIDs match.
        /// </summary>
        public class StampRef
        {
            /// <summary>
            /// Guid.Empty means the ref carries no GUID, and then equality and hashing fall back to
            /// abr.
            /// </summary>
            public Guid guid { get; }
            /// <summary>
            /// Kept as given, even when a GUID is also present; ResolveAbr uses it as the fallback
            /// caption when no stamp is found.
            /// </summary>
            public string abr { get; }

            /// <summary>
            /// Returns null instead of a ref that carries neither identity, so every created
            /// StampRef has a non-empty GUID, a non-empty abr, or both. Callers treat a null result
            /// as "no stamp", for example when reading a Stamp field whose flag is not set.
            /// </summary>
            public static StampRef TryCreate(Guid guid, string abr)
            {
                // Only the case with both parts missing is rejected; an empty GUID with the
                // abbreviation "EL" still yields a ref that is identified by "EL".
                if (guid == Guid.Empty && String.IsNullOrEmpty(abr))
                {
                    return null;
                }
                return new StampRef(guid, abr);
            }
            private StampRef(Guid guid, string abr)
            {
                this.guid = guid;
                this.abr = abr;
            }
            
            /// <summary>
            /// Gives StampRef value equality under the == operator; without this overload, == would
            /// compare references, and List lookups written with == would miss equal refs.
            /// </summary>
            public static bool operator ==(StampRef a, StampRef b)
            {
                if (ReferenceEquals(a, b)) // also covers (null == null)
                    return true;

                if (a is null || b is null)
                    return false;

                // Reached only when both sides are non-null and distinct objects, and it binds to
                // the static StampRef overload below, which holds the GUID-or-abbreviation rule.
                return Equals(a, b);
            }
            public static bool operator !=(StampRef a, StampRef b) => !(a == b);
            
            /// <summary>
            /// A ref with a GUID never equals a ref without one, even when their abbreviations
            /// match: (G, "EL") and (Empty, "EL") are unequal, while (G, "EL") and (G, "OLD") are
            /// equal.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj is StampRef other)
                {
                    // The first clause compares abbreviations only when both GUIDs are empty; the
                    // second compares GUIDs only when both are set.
                    return (this.guid == Guid.Empty && other.guid == Guid.Empty &&
                            this.abr == other.abr) ||
                           (this.guid != Guid.Empty && other.guid != Guid.Empty &&
                            this.guid == other.guid);
                }
                return false;
            }
            /// <summary>
            /// Static form of the same comparison that also accepts nulls: two nulls are equal, and
            /// one null is unequal to any ref. The == operator relies on it.
            /// </summary>
            public static bool Equals(StampRef a, StampRef b)
            {
                if (a is null && b is null) 
                    return true;
                if (a is null || b is null) 
                    return false;

                return (a.guid == Guid.Empty && b.guid == Guid.Empty && a.abr == b.abr) 
                       || 
                       (a.guid != Guid.Empty && b.guid != Guid.Empty && a.guid == b.guid);
            }
            /// <summary>
            /// Matches Equals: refs that are equal through their GUID hash the GUID, and refs
            /// without a GUID hash the abbreviation. TryCreate guarantees a non-empty abbreviation
            /// in the second case.
            /// </summary>
            public override int GetHashCode()
            {
                // Hashing the abbreviation when a GUID exists would break the Equals contract,
                // because (G, "EL") and (G, "OLD") are equal but would hash differently.
                return guid == Guid.Empty ? abr.GetHashCode() : guid.GetHashCode();
            }
        }

        #region Validation
        /// <summary>
        /// A simple automation counts as empty when no field flag is set. An advanced automation
        /// counts as empty only when it has no rules, no default field flags and no location
        /// filter. TryFixStampRefs uses this check to skip work.
        /// </summary>
        public static bool IsEmptyAutomation(this SClashesTestIssueAutomation automation)
        {
            if (IsSimpleAutomation(automation))
            {
                return !automation.HasDefaultIssueFields();
            }
            else
            {
                // All three conditions must hold; a single rule, a single flag, or a single
                // location filter of any kind makes the automation non-empty.
                return (automation.AdvancedAutomationData.AdvancedAutomationRules == null || automation.AdvancedAutomationData.AdvancedAutomationRules.Count == 0) &&
                       !automation.HasDefaultIssueFields() &&
                       !HasLocations(automation.AdvancedAutomationData.LocationFilters);
            }
        }
        /// <summary>
        /// True when the filters object exists and at least one of its five filters is non-null;
        /// the filter's own contents are not inspected.
        /// </summary>
        public static bool HasLocations(SLocationFilters locationFilters)
        {
            return locationFilters != null &&
                   (locationFilters.LevelFilter != null ||
                    locationFilters.RoomFilter != null ||
                    locationFilters.SpaceFilter != null ||
                    locationFilters.ZoneFilter != null ||
                    locationFilters.AreaFilter != null);
        }
        /// <summary>
        /// Fields is the flag set of fields given explicitly, so any set flag gives a positive
        /// value here.
        /// </summary>
        public static bool HasDefaultIssueFields(this SClashesTestIssueAutomation automation)
        {
            return automation.Fields > 0;
        }
        /// <summary>
        /// An automation is simple exactly when it has no AdvancedAutomationData; the merge helpers
        /// further down assume the opposite and dereference it directly.
        /// </summary>
        public static bool IsSimpleAutomation(this SClashesTestIssueAutomation automation)
        {
            return automation.AdvancedAutomationData == null; 
        }
        #endregion Validation

        #region Resolving

        /// <summary>
        /// Looks up the stamp for the ref and returns its current ABR, or the ref's own
        /// abbreviation when no stamp is found, so a caption is still available for a stamp that
        /// was removed.
        /// </summary>
        public static string FindStampAndResolveAbr(StampRef stampRef)
        {
            var stamp = FindStamp(stampRef);
            return ResolveAbr(stampRef, stamp);
        }

        /// <summary>
        /// Same lookup as FindStampAndResolveAbr, but it also returns the stamp description, which
        /// is null when no stamp is found.
        /// </summary>
        public static void FindStampAndResolveCaptions(StampRef stampRef, out string abr, out string desc)
        {
            var stamp = FindStamp(stampRef);
            ResolveCaptions(stampRef, stamp, out abr, out desc);
        }
        /// <summary>
        /// Lets callers that already hold the stamp skip a second singleton lookup.
        /// </summary>
        public static void ResolveCaptions(StampRef stampRef, StampType stamp, out string abr, out string desc)
        {
            abr = ResolveAbr(stampRef, stamp);
            desc = stamp?.desc;
        }
        
        /// <summary>
        /// A null ref and a null stamp together give null.
        /// </summary>
        public static string ResolveAbr(StampRef stampRef, StampType stamp)
        {
            return ResolveAbr(stampRef?.abr, stamp);
        }
        /// <summary>
        /// The catalog's current ABR wins over the stored one, so a renamed stamp shows its new
        /// abbreviation: with the stored "EL" and a catalog ABR of "ELE", the result is "ELE".
        /// </summary>
        public static string ResolveAbr(string refAbr, StampType stamp)
        {
            // The stored abbreviation is used only when the stamp is null or its ABR is null.
            return stamp?.ABR ?? refAbr;
        }
        
        /// <summary>
        /// Null-safe entry point that unpacks the ref into the GUID-then-abbreviation lookup.
        /// </summary>
        public static StampType FindStamp(StampRef stampRef)
        {
            if (stampRef == null) return null;
            return FindStamp(stampRef.guid, stampRef.abr);
        }
        
        /// <summary>
        /// Looks up by GUID first, then falls back to the abbreviation when the GUID is empty or
        /// unknown. A ref whose GUID no longer exists but whose abbreviation still does therefore
        /// resolves, and TryFixStampRef relies on this to repair stale GUIDs.
        /// </summary>
        public static StampType FindStamp(Guid stampGuid, string stampAbbr)
        {
            StampType stamp = null;
            // Guid.Empty skips the GUID lookup, so abbreviation-only refs go straight to the ABR
            // lookup.
            if (stampGuid != Guid.Empty)
            {
                stamp = aux.LSingleton<Stamps>.Instance.GetStampByGuid(stampGuid);
            }

            // Also reached when a GUID was given but matched nothing; the abbreviation may be null
            // here, and what GetStampByABR does with null is up to the Stamps instance.
            if (stamp == null)
            {
                stamp = aux.LSingleton<Stamps>.Instance.GetStampByABR(stampAbbr);
            }
            
            return stamp;
        }
        #endregion Resolving
        #endregion BUSINESS
        

        #region GET SINGLE VALUE EXTENSIONS

        /// <summary>
        /// Reads the simple automation's own stamp GUID and abbreviation; no stamp getter is
        /// passed, so both come only from the automation itself and only when its Stamp flag is
        /// set. Without the flag, both parts are missing and TryCreate returns null.
        /// </summary>
        public static StampRef GetSimpleAutomationStampRef(this SClashesTestIssueAutomation automation)
        {
            // The GUID is a struct, so it comes back wrapped in a RefNullable; null means "not
            // set" and is turned into Guid.Empty below.
            var automationStampGuid = automation.GetTotalStructSingleValue(SClashesTestIssueAutomation.Field.Stamp, a => a.StampGUID, null);
            var automationStampAbr = automation.GetTotalClassSingleValue(SClashesTestIssueAutomation.Field.Stamp, a => a.Stamp, null);
            
            // If the flag is set but both stored values are empty, TryCreate still yields null.
            return StampRef.TryCreate(automationStampGuid == null ? Guid.Empty : automationStampGuid.Value, automationStampAbr);
        }
        /// <summary>
        /// The assignee comes from the automation when its Assignee flag is set; otherwise it comes
        /// from the Assigned value of the referenced stamp's preset.
        /// </summary>
        public static string GetSimpleAutomationAssigneeEmail(this SClashesTestIssueAutomation automation)
        {
            return automation.GetTotalClassSingleValue(
                SClashesTestIssueAutomation.Field.Assignee, 
                a => a.Assignee,
                s => s.Assigned);
        }
        /// <summary>
        /// The automation stores priority as an int, which EnumUtil.FromInt converts with
        /// default(Marker.PriorityEnum) as its fallback argument. The result is wrapped so that
        /// "not set" can be returned as null.
        /// </summary>
        public static RefNullable<Marker.PriorityEnum> GetSimpleAutomationPriority(this SClashesTestIssueAutomation automation)
        {
            return automation.GetTotalStructSingleValue(
                SClashesTestIssueAutomation.Field.Prority,
                a => aux.EnumUtil.FromInt(a.Prority, default(Marker.PriorityEnum)),
                s => s.Priority);
        }
        public static string GetSimpleAutomationCustomType(this SClashesTestIssueAutomation automation)
        {
            return automation.GetTotalClassSingleValue(
                SClashesTestIssueAutomation.Field.CustomType,
                a => a.CustomType,
                s => s.CustomType);
        }
        /// <summary>
        /// Both sources go through GetDateData, so the caller gets one date type whether the
        /// deadline is explicit or inherited from the stamp's DeadlineOffset. A null Deadline
        /// yields null even when the flag is set.
        /// </summary>
        public static DerivativeDateData GetSimpleAutomationDeadline(this SClashesTestIssueAutomation automation)
        {
            return automation.GetTotalClassSingleValue(
                SClashesTestIssueAutomation.Field.Deadline, 
                a => a.Deadline?.GetDateData(), 
                s => s.DeadlineOffset?.GetDateData());
        }
        /// <summary>
        /// Unlike the single-value getters, list fields read both sources: the automation's own
        /// watchers and the stamp's watchers are unioned through the email comparer, so an address
        /// present in both appears once.
        /// </summary>
        public static List<string> GetSimpleAutomationWatchersEmailsMerged(this SClashesTestIssueAutomation automation)
        {
            return automation.GetTotalListMergedValue(
                SClashesTestIssueAutomation.Field.Wathers, 
                a => a.Wathers, 
                s => s.Watchers, 
                AccountController.EmailEqualityComparer);
        }
        /// <summary>
        /// Tags use the same flag as watchers, Field.WathersTags, and compare with the default
        /// case-sensitive string comparer.
        /// </summary>
        public static List<string> GetSimpleAutomationTagsMerged(this SClashesTestIssueAutomation automation)
        {
            return automation.GetTotalListMergedValue(
                SClashesTestIssueAutomation.Field.WathersTags, 
                a => a.Tags, 
                s => s.Tags, 
                EqualityComparer<string>.Default);
        }
        /// <summary>
        /// Returns the automation's own watchers and the stamp's watchers as two separate lists
        /// after they pass through MarkersHelperShared.GetSets, so callers can show explicit and
        /// inherited entries apart.
        /// </summary>
        public static void GetSimpleAutomationWatchersEmailsUniqueSeparate(this SClashesTestIssueAutomation automation, 
            out List<string> automationValues, out List<string> stampValues)
        {
            automation.GetTotalListUniqueSeparateValues(
                SClashesTestIssueAutomation.Field.Wathers, 
                a => a.Wathers, 
                s => s.Watchers, 
                AccountController.EmailEqualityComparer,
                out automationValues, out stampValues);
        }
        public static void GetSimpleAutomationTagsUniqueSeparate(this SClashesTestIssueAutomation automation, 
            out List<string> automationValues, out List<string> stampValues)
        {
            automation.GetTotalListUniqueSeparateValues(
                SClashesTestIssueAutomation.Field.WathersTags,
                a => a.Tags,
                s => s.Tags,
                EqualityComparer<string>.Default,
                out automationValues, out stampValues);
        }
        #endregion
        
        #region GET VALUE EXTENSIONS (SI > Advanced > Default)
        /// <summary>
        /// Copies the simple settings into a create-issue action so that the action-based getters
        /// below can resolve them exactly like an advanced rule. The tag and watcher lists are
        /// copied, so the result can be edited without touching the automation.
        /// </summary>
        public static SAdvancedAutomationActionCreateIssue GetCreateIssueActionBySimpleAutomation(this SClashesTestIssueAutomation automation)
        {
            var newAction = new SAdvancedAutomationActionCreateIssue()
            {
                StampGUID = automation.StampGUID,
                Stamp = automation.Stamp,
                CustomType = automation.CustomType,
                Assignee = automation.Assignee,
                Deadline = automation.Deadline,
                Prority = automation.Prority,
                Tags = automation.Tags != null ? new List<string>(automation.Tags) : null,
                Wathers = automation.Wathers != null ? new List<string>(automation.Wathers) : null,
                Fields = automation.Fields
            };
            return newAction;
        }
        /// <summary>
        /// Copies an action field by field, with fresh Tags and Wathers lists; the other members
        /// are assigned as they stand.
        /// </summary>
        public static SAdvancedAutomationActionCreateIssue GetCreateIssueActionCopy(this SAdvancedAutomationActionCreateIssue createIssueAction)
        {
            var newAction = new SAdvancedAutomationActionCreateIssue()
            {
                StampGUID = createIssueAction.StampGUID,
                Stamp = createIssueAction.Stamp,
                CustomType = createIssueAction.CustomType,
                Assignee = createIssueAction.Assignee,
                Deadline = createIssueAction.Deadline,
                Prority = createIssueAction.Prority,
                Tags = createIssueAction.Tags != null ? new List<string>(createIssueAction.Tags) : null,
                Wathers = createIssueAction.Wathers != null ? new List<string>(createIssueAction.Wathers) : null,
                Fields = createIssueAction.Fields
            };
            return newAction;
        }
        /// <summary>
        /// Builds a ref from the action's own stamp values; a null stamp getter means nothing is
        /// inherited. Without the Stamp flag, the result is null.
        /// </summary>
        public static StampRef GetStampRef(SAdvancedAutomationActionCreateIssue data)
        {
            // Calls the non-extension action overloads directly; a null action gives null for both
            // values and hence a null ref.
            var advAutomationStampGuid = GetTotalStructSingleValue(data, SClashesTestIssueAutomation.Field.Stamp, a => a.StampGUID, null);
            var advAutomationStampAbr = GetTotalClassSingleValue(data, SClashesTestIssueAutomation.Field.Stamp, a => a.Stamp, null);
            
            return StampRef.TryCreate(advAutomationStampGuid == null ? Guid.Empty : advAutomationStampGuid.Value, advAutomationStampAbr);
        }
        /// <summary>
        /// Custom type from the action when its flag is set; otherwise from the stamp named by the
        /// action when the Stamp flag is set; otherwise null.
        /// </summary>
        public static string GetIssueCustomType(this SAdvancedAutomationActionCreateIssue data)
        {
            return GetTotalClassSingleValue(data,
                SClashesTestIssueAutomation.Field.CustomType,
                createIssueAction => createIssueAction.CustomType,
                stampGetter => stampGetter.CustomType);
        }
        public static string GetAssigneeEmail(this SAdvancedAutomationActionCreateIssue data)
        {
            return GetTotalClassSingleValue(data,
                SClashesTestIssueAutomation.Field.Assignee,
                ci => ci.Assignee,
                s => s.Assigned);
        }
        /// <summary>
        /// Same action-then-stamp order as the other getters, with the int priority converted and
        /// wrapped in a RefNullable.
        /// </summary>
        public static RefNullable<Marker.PriorityEnum> GetPriority(SAdvancedAutomationActionCreateIssue data)
        {
            return GetTotalStructSingleValue(data,
                SClashesTestIssueAutomation.Field.Prority,
                ci => aux.EnumUtil.FromInt(ci.Prority, default(Marker.PriorityEnum)),
                s => s.Priority);
        }
        /// <summary>
        /// Converts both the explicit deadline and the stamp's DeadlineOffset with GetDateData, so
        /// callers compare DerivativeDateData values, as GetAdvancedAutomationDeadlinesMerged does.
        /// </summary>
        public static DerivativeDateData GetDeadline(SAdvancedAutomationActionCreateIssue data)
        {
            return GetTotalClassSingleValue(data,
                SClashesTestIssueAutomation.Field.Deadline,
                ci => ci.Deadline?.GetDateData(),
                s => s.DeadlineOffset?.GetDateData());
        }
        /// <summary>
        /// Unions the action's watchers with the stamp's watchers through the email comparer; the
        /// result is null only when neither source yields a list.
        /// </summary>
        public static List<string> GetWatchersEmailsMerged(SAdvancedAutomationActionCreateIssue data)
        {
            return GetTotalListMergedValue(data,
                SClashesTestIssueAutomation.Field.Wathers,
                ci => ci.Wathers,
                s => s.Watchers,
                AccountController.EmailEqualityComparer);
        }
        public static List<string> GetTagsMerged(SAdvancedAutomationActionCreateIssue data)
        {
            return GetTotalListMergedValue(data,
                SClashesTestIssueAutomation.Field.WathersTags,
                ci => ci.Tags,
                s => s.Tags,
                EqualityComparer<string>.Default);
        }
        /// <summary>
        /// mainValues holds the action's own watchers and inheritedValues the stamp's, both after
        /// MarkersHelperShared.GetSets.
        /// </summary>
        public static void GetWatchersEmailsUniqueSeparate(SAdvancedAutomationActionCreateIssue data,
            out List<string> mainValues, out List<string> inheritedValues)
        {
            GetTotalListUniqueSeparateValues(data,
                SClashesTestIssueAutomation.Field.Wathers,
                ci => ci.Wathers,
                s => s.Watchers,
                AccountController.EmailEqualityComparer,
                out mainValues, out inheritedValues);
        }
        public static void GetTagsUniqueSeparate(SAdvancedAutomationActionCreateIssue data, 
            out List<string> mainValues, out List<string> inheritedValues)
        {
            GetTotalListUniqueSeparateValues(data,
                SClashesTestIssueAutomation.Field.WathersTags,
                ci => ci.Tags,
                s => s.Tags,
                EqualityComparer<string>.Default,
                out mainValues, out inheritedValues);
        }
        
        #endregion

        #region GET TOTAL VALUE EXTENSIONS (Advanced > Default)

        #region ADVANCED UNIQUE VALUES

        /// <summary>
        /// Flattens rules into conditions and conditions into search sets lazily; a null rules
        /// list, condition list or search-set list is skipped rather than failing. Duplicates are
        /// not removed, and nothing is read until the result is enumerated.
        /// </summary>
        public static IEnumerable<SSearchSetRef> GetAdvancedAutomationSearchSets(SClashesTestIssueAutomation automation)
        {
            var rules = automation.AdvancedAutomationData?.AdvancedAutomationRules;
            // A simple automation (no AdvancedAutomationData) or one without rules yields an empty
            // sequence.
            if (rules == null) yield break;
            
            foreach (var rule in rules)
            {
                if (rule.Conditions == null) continue;
                
                foreach (var condition in rule.Conditions)
                {
                    if (condition.SearchSets == null) continue;
                    
                    foreach (var searchSet in condition.SearchSets)
                    {
                        yield return searchSet;
                    }
                }
            }
        }
        /// <summary>
        /// Counts how many of the five location filters are set, giving a value from 0 to 5.
        /// AdvancedAutomationData must be non-null, since it is read without a check; a null
        /// LocationFilters gives 0.
        /// </summary>
        public static int GetAdvancedAutomationLocationFiltersCount(SClashesTestIssueAutomation automation)
        {
            int count = 0;
            var locationFilters = automation.AdvancedAutomationData.LocationFilters;
            if (locationFilters?.AreaFilter != null)
            {
                count++;
            }
            if (locationFilters?.RoomFilter != null)
            {
                count++;
            }
            if (locationFilters?.LevelFilter != null)
            {
                count++;
            }
            if (locationFilters?.SpaceFilter != null)
            {
                count++;
            }
            if (locationFilters?.ZoneFilter != null)
            {
                count++;
            }
            return count;
        }
        
        #endregion ADVANCED UNIQUE VALUES

        #region ADVANCED GET MERGED VALUES
        
        /// <summary>
        /// Collects the distinct stamps used by an automation: the simple default first, then each
        /// advanced rule's stamp in rule order. Distinctness follows StampRef.Equals, so two rules
        /// naming the same GUID under different abbreviations add one entry.
        /// </summary>
        public static List<StampRef> GetAdvancedAutomationStampRefsMerged(SClashesTestIssueAutomation automation)
        {
            var stampRefs = new List<StampRef>();
            
            // Add Simple StampRef
            var simpleStampRef = GetStampRef(automation.GetCreateIssueActionBySimpleAutomation());
            // The simple stamp goes in unchecked because the list is empty at this point.
            if (simpleStampRef != null) stampRefs.Add(simpleStampRef);
            
            // Add Advanced StampRefs
            var rules = automation.AdvancedAutomationData.AdvancedAutomationRules;
            if (rules != null)
            {
                foreach (var rule in rules)
                {
                    // Rules whose action does not create an issue have no stamp to report;
                    // rule.Action itself must be non-null.
                    if (rule.Action.CreateIssue == null) continue;

                    var advStampRef = GetStampRef(rule.Action.CreateIssue);
                    // A linear scan that is quadratic in the number of rules, which keeps the
                    // order of first appearance.
                    if (advStampRef != null && !stampRefs.Any(x => x.Equals(advStampRef)))
                    {
                        stampRefs.Add(advStampRef);
                    }
                }
            }
            
            return stampRefs;
        }
        
        /// <summary>
        /// Gathers the distinct assignees across the simple settings and all advanced rules, using
        /// the email comparer. Each assignee may be explicit or inherited from a stamp. Null or
        /// empty emails are skipped, and null is returned rather than an empty list when none are
        /// found.
        /// </summary>
        public static List<string> GetAdvancedAutomationAssigneeEmailsMerged(SClashesTestIssueAutomation automation)
        {
            HashSet<string> emails = null;
            
            // Add Simple Email
            var simpleEmail = GetAssigneeEmail(automation.GetCreateIssueActionBySimpleAutomation());
            if (!string.IsNullOrEmpty(simpleEmail))
            {
                // The set is created lazily, so a null result means "no assignee anywhere" and is
                // not the same as an empty list.
                emails = new HashSet<string>(AccountController.EmailEqualityComparer) { simpleEmail };
            }
            
            // Add Advanced Emails
            var rules = automation.AdvancedAutomationData.AdvancedAutomationRules;
            if (rules != null)
            {
                foreach (var rule in rules)
                {
                    if (rule.Action.CreateIssue == null) continue;
                    
                    var values = GetAssigneeEmail(rule.Action.CreateIssue);
                    if (!string.IsNullOrEmpty(values))
                    {
                        if (emails == null)
                            emails = new HashSet<string>(AccountController.EmailEqualityComparer);
                        
                        emails.Add(values);
                    }
                }
            }
            
            // A HashSet does not promise any order, so callers should not depend on the order of
            // the returned emails.
            return emails?.ToList();
        }
        
        /// <summary>
        /// Like the assignee merge, but each source is already a merged list of explicit and
        /// stamp-inherited watchers. These lists are then unioned again across rules, with the same
        /// comparer and null for no results.
        /// </summary>
        public static List<string> GetAdvancedAutomationWatcherEmailsMerged(SClashesTestIssueAutomation automation)
        {
            HashSet<string> emails = null;
            
            // Add Simple Emails
            var simpleEmails = GetWatchersEmailsMerged(automation.GetCreateIssueActionBySimpleAutomation());
            if (simpleEmails != null && simpleEmails.Count > 0)
            {
                // Seeding the set from the first list dedupes the simple watchers themselves
                // through the comparer.
                emails = new HashSet<string>(simpleEmails, AccountController.EmailEqualityComparer);
            }
            
            // Add Advanced Emails
            var rules = automation.AdvancedAutomationData.AdvancedAutomationRules;
            if (rules != null)
            {
                foreach (var rule in rules)
                {
                    if (rule.Action.CreateIssue == null) continue;
                    
                    var values = GetWatchersEmailsMerged(rule.Action.CreateIssue);
                    if (values != null && values.Count > 0)
                    {
                        if (emails == null)
                            emails = new HashSet<string>(AccountController.EmailEqualityComparer);
                        
                        foreach (var email in values)
                        {
                            emails.Add(email);
                        }
                    }
                }
            }
            
            return emails?.ToList();
        }
        
        /// <summary>
        /// Collects distinct deadlines, where two deadlines count as equal when both TimeOffset and
        /// TimeOffsetUnits match. A simple "7 days" and a rule with "7 days" give one entry, while
        /// "7 days" and "1 week" stay separate. Null is returned when no source has a deadline.
        /// </summary>
        public static List<DerivativeDateData> GetAdvancedAutomationDeadlinesMerged(SClashesTestIssueAutomation automation)
        {
            List<DerivativeDateData> result = null;
            
            // Add Simple Date
            var simpleDate = GetDeadline(automation.GetCreateIssueActionBySimpleAutomation());
            if (simpleDate != null)
            {
                result = new List<DerivativeDateData> { simpleDate };
            }
            
            // Add Advanced Dates
            var rules = automation.AdvancedAutomationData.AdvancedAutomationRules;
            if (rules != null)
            {
                foreach (var rule in rules)
                {
                    if (rule.Action.CreateIssue == null) continue;
                    
                    var date = GetDeadline(rule.Action.CreateIssue);
                    if (date != null)
                    {
                        if (result == null)
                        {
                            // The first deadline found starts the list, whether it comes from the
                            // simple settings or from a rule.
                            result = new List<DerivativeDateData> { date };
                        }
                        else if (!result.Any(x => x.TimeOffset == date.TimeOffset && 
                                                  x.TimeOffsetUnits == date.TimeOffsetUnits))
                        {
                            // Added only after the TimeOffset and units scan above finds no match,
                            // so the first occurrence of each offset is the one kept.
                            result.Add(date);
                        }
                    }
                }
            }
            
            return result;
        }
        
        /// <summary>
        /// Collects distinct priorities in order of first appearance, comparing the unwrapped enum
        /// values, not the RefNullable wrappers. Two rules with the same priority add one entry,
        /// and null is returned when no source sets a priority.
        /// </summary>
        public static List<RefNullable<Marker.PriorityEnum>> GetAdvancedAutomationPrioritiesMerged(SClashesTestIssueAutomation automation)
        {
            List<RefNullable<Marker.PriorityEnum>> result = null;
            
            // Add Simple Priority
            var simplePriority = GetPriority(automation.GetCreateIssueActionBySimpleAutomation());
            if (simplePriority != null)
            {
                result = new List<RefNullable<Marker.PriorityEnum>> { simplePriority };
            }
            
            // Add Advanced Priorities
            var rules = automation.AdvancedAutomationData.AdvancedAutomationRules;
            if (rules != null)
            {
                foreach (var rule in rules)
                {
                    if (rule.Action.CreateIssue == null) continue;
                    
                    var priority = GetPriority(rule.Action.CreateIssue);
                    if (priority != null)
                    {
                        if (result == null)
                        {
                            result = new List<RefNullable<Marker.PriorityEnum>> { priority };
                        }
                        else if (!result.Any(x => x.Value == priority.Value))
                        {
                            result.Add(priority);
                        }
                    }
                }
            }
            
            return result;
        }
        
        /// <summary>
        /// Collects distinct, non-empty custom types across the simple settings and the rules with
        /// the default ordinal string comparer, so "Bug" and "bug" are different entries.
        /// </summary>
        public static List<string> GetAdvancedAutomationCustomTypesMerged(SClashesTestIssueAutomation automation)
        {
            HashSet<string> uniqueTypes = null;
            // The local function keeps the null or empty filter and the lazy creation of the set
            // in one place, for both the simple type and each rule's type.
            void AddType(string type)
            {
                if (string.IsNullOrEmpty(type)) return;
                
                if (uniqueTypes == null)
                {
                    uniqueTypes = new HashSet<string> { type };
                }
                else
                {
                    uniqueTypes.Add(type);
                }
            }
            
            var simpleType = GetIssueCustomType(automation.GetCreateIssueActionBySimpleAutomation());
            AddType(simpleType);
            
            var rules = automation.AdvancedAutomationData.AdvancedAutomationRules;
            // The return inside the lambda only skips the current rule, acting as continue in
            // List.ForEach.
            rules?.ForEach(rule =>
            {
                if (rule.Action.CreateIssue == null) return;
                
                var advancedType = GetIssueCustomType(rule.Action.CreateIssue);
                AddType(advancedType);
            });
            
            return uniqueTypes?.ToList();
        }
        
        /// <summary>
        /// Unions tags from the simple settings and every create-issue rule, each already merged
        /// with its stamp's tags. The default comparer is used, and null is returned when no tag is
        /// found.
        /// </summary>
        public static List<string> GetAdvancedAutomationTagsMerged(SClashesTestIssueAutomation automation)
        {
            HashSet<string> tags = null;
            
            // Add SI tags
            var simpleTags = GetTagsMerged(automation.GetCreateIssueActionBySimpleAutomation());
            if (simpleTags != null && simpleTags.Count > 0)
            {
                // The set uses the default comparer here, matching GetTagsMerged, so the tags are
                // deduped case-sensitively.
                tags = new HashSet<string>(simpleTags);
            }
            
            // Add advanced tags
            var advAutomationRules = automation.AdvancedAutomationData.AdvancedAutomationRules;
            if (advAutomationRules != null)
            {
                foreach (var rule in advAutomationRules)
                {
                    if (rule.Action.CreateIssue == null) continue;
                    
                    var advValues = GetTagsMerged(rule.Action.CreateIssue);
                    if (advValues != null && advValues.Count > 0)
                    {
                        if (tags == null)
                            tags = new HashSet<string>();
                        
                        foreach (var advValue in advValues)
                        {
                            tags.Add(advValue);
                        }
                    }
                }
            }
            
            return tags?.ToList();
        }

        #endregion ADVANCED GET MERGED VALUES
        
        #region SINGLE GET TOTAL VALUES EXTENSIONS

        /// <summary>
        /// Adapts a struct getter to the class-based resolver by wrapping each value in a
        /// RefNullable. Null can then stand for "neither the automation nor the stamp provides it",
        /// which a bare struct could not express. A null getter stays null, which disables that
        /// source.
        /// </summary>
        public static RefNullable<T> GetTotalStructSingleValue<T>(this SClashesTestIssueAutomation automation,
            SClashesTestIssueAutomation.Field field, 
            Func<SClashesTestIssueAutomation, T> automationValueGetter,
            Func<MarkerPreset, T> stampValueGetter) where T: struct
        {
            // Left null when no automation getter is given, so the resolver skips the automation's
            // own value and only the stamp can supply one.
            Func<SClashesTestIssueAutomation, RefNullable<T>> automationCreateIssueActionGetter = null;
            if (automationValueGetter != null)
            {
                automationCreateIssueActionGetter = a =>
                {
                    T value = automationValueGetter.Invoke(a);
                    return new RefNullable<T>(value);
                };
            }

            Func<MarkerPreset, RefNullable<T>> targetStampGetter = null;

            if (stampValueGetter != null)
            {
                targetStampGetter = s =>
                {
                    T value = stampValueGetter.Invoke(s);
                    return new RefNullable<T>(value);
                };
            }
            
            // RefNullable<T> satisfies the class constraint of the resolver, so the same
            // precedence rules hold for struct and class fields.
            return GetTotalClassSingleValue<RefNullable<T>>(automation, field, 
                automationCreateIssueActionGetter, targetStampGetter);
        }
        /// <summary>
        /// Action-based twin of the struct adapter above, used for the stamp GUID and for priority
        /// of advanced rules and of simple settings turned into actions.
        /// </summary>
        public static RefNullable<T> GetTotalStructSingleValue<T>(SAdvancedAutomationActionCreateIssue data, 
            SClashesTestIssueAutomation.Field field, 
            Func<SAdvancedAutomationActionCreateIssue, T> createIssueActionValueGetter,
            Func<MarkerPreset, T> stampValueGetter) where T: struct
        {
            Func<SAdvancedAutomationActionCreateIssue, RefNullable<T>> automationCreateIssueActionGetter = null;
            if (createIssueActionValueGetter != null)
            {
                automationCreateIssueActionGetter = a =>
                {
                    T value = createIssueActionValueGetter.Invoke(a);
                    return new RefNullable<T>(value);
                };
            }

            Func<MarkerPreset, RefNullable<T>> targetStampGetter = null;

            if (stampValueGetter != null)
            {
                targetStampGetter = s =>
                {
                    T value = stampValueGetter.Invoke(s);
                    return new RefNullable<T>(value);
                };
            }
            
            return GetTotalClassSingleValue<RefNullable<T>>(data, field, 
                automationCreateIssueActionGetter, targetStampGetter);
        }
        
        /// <summary>
        /// Resolves one field by precedence: the automation's own value when its flag is set, else
        /// the value from the referenced stamp when the Stamp flag is set, else null. If the flag
        /// is set but the stored value is null, the stamp is not consulted.
        /// </summary>
        public static T GetTotalClassSingleValue<T>(this SClashesTestIssueAutomation automation, 
            SClashesTestIssueAutomation.Field field, 
            Func<SClashesTestIssueAutomation, T> automationValueGetter,
            Func<MarkerPreset, T> stampValueGetter) where T: class
        {
            T result = null;
            // When the field flag is set but no automation getter was passed, control falls
            // through to the stamp branch; the action overload below behaves differently in this
            // case.
            if (automation.IsExist(field) && automationValueGetter != null)
            {
                result = automationValueGetter.Invoke(automation);
            }
            else if (automation.IsExist(SClashesTestIssueAutomation.Field.Stamp) && stampValueGetter != null)
            {
                // The stamp is found from the automation's stored GUID and abbreviation directly,
                // with the same GUID-then-abbreviation fallback.
                StampType stamp = FindStamp(automation.StampGUID, automation.Stamp);

                if (stamp != null)
                {
                    // Fields without a marker counterpart map to null, and for them no stamp value
                    // is read.
                    var markerField = GetCorrespondingMarkerField(field);
                    if (markerField != null)
                    {
                        // The marker field flags, the getter and the stamp's vimStampData and
                        // vimCategoryData are handed to StampsHelperShared, which produces the
                        // value.
                        result = StampsHelperShared.GetTotalClassSingleValue(markerField.Value, stampValueGetter, stamp.vimStampData, stamp.vimCategoryData);
                    }
                }
            }
            return result;
        }
        
        /// <summary>
        /// Action-based resolver with the same precedence. Here a set field flag always ends the
        /// lookup, so a null getter yields null without checking the stamp. A null action yields
        /// null.
        /// </summary>
        public static T GetTotalClassSingleValue<T>(SAdvancedAutomationActionCreateIssue data, 
            SClashesTestIssueAutomation.Field field, 
            Func<SAdvancedAutomationActionCreateIssue, T> createIssueActionValueGetter,
            Func<MarkerPreset, T> stampValueGetter) where T: class
        {
            T result = null;
            // The null check lets callers pass actions that may be absent, such as a missing
            // CreateIssue.
            if (data != null && data.IsExist(field))
            {
                result = createIssueActionValueGetter?.Invoke(data);
            }
            else if (data != null && data.IsExist(SClashesTestIssueAutomation.Field.Stamp))
            {
                // The stamp is looked up before the marker field and the stamp getter are checked,
                // so the singleton is queried even when the later checks drop the result.
                StampType stamp = FindStamp(data.StampGUID, data.Stamp);
                var markerField = GetCorrespondingMarkerField(field);
                if (stamp != null && markerField != null && stampValueGetter != null)
                {
                    result = StampsHelperShared.GetTotalClassSingleValue(markerField.Value, stampValueGetter, stamp.vimStampData, stamp.vimCategoryData);
                }
            }
            return result;
        }
        #endregion SINGLE GET TOTAL VALUES EXTENSIONS
        
        #region LIST GET TOTAL VALUES EXTENSIONS

        /// <summary>
        /// Reads explicit and stamp-inherited list values separately, then unions them through
        /// GetMergedValuesList with the same comparer.
        /// </summary>
        public static List<string> GetTotalListMergedValue(this SClashesTestIssueAutomation automation,
            SClashesTestIssueAutomation.Field field,
            Func<SClashesTestIssueAutomation, List<string>> automationValueGetter,
            Func<MarkerPreset, List<string>> stampValueGetter,
            IEqualityComparer<string> equalityComparer)
        {
            List<string> activeMarkerValuesTmp = null;
            List<string> stampMarkerValuesTmp = null;
            GetTotalListSeparateValues(automation, field, automationValueGetter, stampValueGetter, equalityComparer, out activeMarkerValuesTmp, out stampMarkerValuesTmp);
            // Null is returned only when both sources are null, so an empty explicit list alone
            // still yields an empty list.
            return GetMergedValuesList(activeMarkerValuesTmp, stampMarkerValuesTmp, equalityComparer);
        }
        public static List<string> GetTotalListMergedValue(SAdvancedAutomationActionCreateIssue data,
            SClashesTestIssueAutomation.Field field,
            Func<SAdvancedAutomationActionCreateIssue, List<string>> createIssueActionValueGetter,
            Func<MarkerPreset, List<string>> stampValueGetter,
            IEqualityComparer<string> equalityComparer)
        {
            List<string> activeMarkerValuesTmp = null;
            List<string> stampMarkerValuesTmp = null;
            GetTotalListSeparateValues(data, field, createIssueActionValueGetter, stampValueGetter, equalityComparer, out activeMarkerValuesTmp, out stampMarkerValuesTmp);
            return GetMergedValuesList(activeMarkerValuesTmp, stampMarkerValuesTmp, equalityComparer);
        }

        /// <summary>
        /// Unlike the single-value resolver, the two sources are read independently: an automation
        /// with both its field flag and its Stamp flag set fills both lists. Either list is null
        /// when its source is absent.
        /// </summary>
        public static void GetTotalListSeparateValues(this SClashesTestIssueAutomation automation,
            SClashesTestIssueAutomation.Field field,
            Func<SClashesTestIssueAutomation, List<string>> automationValueGetter,
            Func<MarkerPreset, List<string>> stampValueGetter,
            IEqualityComparer<string> equalityComparer,
            out List<string> automationValues,
            out List<string> stampValues)
        {
            automationValues = null;
            stampValues = null;
            // The automation's value is taken as returned; its list is neither copied nor deduped
            // here.
            if (automation.IsExist(field) && automationValueGetter != null)
            {
                automationValues = automationValueGetter.Invoke(automation);
            }
            // This is a separate if, not an else if, so inherited values are gathered even when an
            // explicit value exists.
            if (automation.IsExist(SClashesTestIssueAutomation.Field.Stamp) && stampValueGetter != null)
            {
                var stampData = FindStamp(automation.StampGUID, automation.Stamp);

                if (stampData != null)
                {
                    var markerField = GetCorrespondingMarkerField(field);
                    if (markerField != null)
                    {
                        stampValues = StampsHelperShared.GetTotalListMergeValue(markerField.Value, stampValueGetter, stampData.vimStampData, stampData.vimCategoryData, equalityComparer);
                    }
                }
            }
        }
        /// <summary>
        /// Action-based twin; a null action leaves both outputs null, and a null getter for a set
        /// flag leaves mainValues null.
        /// </summary>
        public static void GetTotalListSeparateValues(SAdvancedAutomationActionCreateIssue data, 
            SClashesTestIssueAutomation.Field field, 
            Func<SAdvancedAutomationActionCreateIssue, List<string>> createIssueActionValueGetter,
            Func<MarkerPreset, List<string>> stampValueGetter, IEqualityComparer<string> equalityComparer, 
            out List<string> mainValues,
            out List<string> inheritedValues)
        {
            mainValues = null;
            inheritedValues = null;
            // mainValues is the list instance held by the action, so editing it changes the
            // action.
            if (data != null && data.IsExist(field))
            {
                mainValues = createIssueActionValueGetter?.Invoke(data);
            }
            if (data != null && data.IsExist(SClashesTestIssueAutomation.Field.Stamp))
            {
                var stampData = FindStamp(data.StampGUID, data.Stamp);
                
                if (stampData != null)
                {
                    var markerField = GetCorrespondingMarkerField(field);
                    if (markerField != null && stampValueGetter != null)
                    {
                        inheritedValues = StampsHelperShared.GetTotalListMergeValue(markerField.Value, stampValueGetter,
                            stampData.vimStampData, stampData.vimCategoryData, equalityComparer);
                    }
                }
            }
        }
        /// <summary>
        /// Takes the two raw lists and passes them through MarkersHelperShared.GetSets. Its two
        /// output sets are turned into lists, and a null set gives a null list.
        /// </summary>
        public static void GetTotalListUniqueSeparateValues(this SClashesTestIssueAutomation automation,
            SClashesTestIssueAutomation.Field field,
            Func<SClashesTestIssueAutomation, List<string>> automationValueGetter,
            Func<MarkerPreset, List<string>> stampValueGetter,
            IEqualityComparer<string> equalityComparer,
            out List<string> automationValues,
            out List<string> stampValues)
        {
            List<string> activeMarkerValuesTmp = null;
            List<string> stampMarkerValuesTmp = null;
            GetTotalListSeparateValues(automation, field, automationValueGetter, stampValueGetter, equalityComparer, out activeMarkerValuesTmp, out stampMarkerValuesTmp);
            // Both temporary lists may be null here, and the null-conditional ToList calls below
            // carry that through as null outputs.
            MarkersHelperShared.GetSets(activeMarkerValuesTmp, stampMarkerValuesTmp, out var totalActiveMarkerValuesHS, out var totalStampMarkerValuesHS);

            automationValues = totalActiveMarkerValuesHS?.ToList();
            stampValues = totalStampMarkerValuesHS?.ToList();
        }
        public static void GetTotalListUniqueSeparateValues(SAdvancedAutomationActionCreateIssue data, 
            SClashesTestIssueAutomation.Field field, 
            Func<SAdvancedAutomationActionCreateIssue, List<string>> createIssueActionValueGetter,
            Func<MarkerPreset, List<string>> stampValueGetter, IEqualityComparer<string> equalityComparer, 
            out List<string> mainValues,
            out List<string> inheritedValues)
        {
            List<string> activeMarkerValuesTmp = null;
            List<string> stampMarkerValuesTmp = null;
            GetTotalListSeparateValues(data, field, createIssueActionValueGetter, stampValueGetter, equalityComparer, out activeMarkerValuesTmp, out stampMarkerValuesTmp);
            MarkersHelperShared.GetSets(activeMarkerValuesTmp, stampMarkerValuesTmp, out var totalActiveMarkerValuesHS, out var totalStampMarkerValuesHS);

            mainValues = totalActiveMarkerValuesHS?.ToList();
            inheritedValues = totalStampMarkerValuesHS?.ToList();
        }
        
        /// <summary>
        /// Unions two lists under a comparer. With the default comparer, a = ["t1", "t2"] and b =
        /// ["t2", "t3"] give three entries. Null inputs are treated as empty unless both are null.
        /// </summary>
        public static List<string> GetMergedValuesList(List<string> a, List<string> b, IEqualityComparer<string> equalityComparer)
        {
            // Both null gives null rather than an empty list, so callers can tell "no source" from
            // "sources with no entries".
            if (a == null && b == null) return null;
            
            // Duplicates inside either list collapse as well, because every value goes through the
            // same set.
            var uniqueSet = new HashSet<string>(equalityComparer);

            if (a != null)
            {
                foreach (var emailA in a)
                {
                    uniqueSet.Add(emailA);
                }
            }
            if (b != null)
            {
                foreach (var emailB in b)
                {
                    uniqueSet.Add(emailB);
                }
            }
            
            return uniqueSet.ToList();
        }
        #endregion

        #endregion GET TOTAL VALUE EXTENSIONS (Advanced > Default)
        
        #region SET VALUE EXTENSIONS (Simple)
        /// <summary>
        /// Returns a copy with only IsAddClashNumberToIssueName changed. Fields is kept, the tag
        /// and watcher lists are copied, and AdvancedAutomationData is the same object as in the
        /// base automation.
        /// </summary>
        public static SClashesTestIssueAutomation SetAutomationIsAddClashNumberToIssueName(this SClashesTestIssueAutomation baseAutomation, bool value)
        {
            return new SClashesTestIssueAutomation()
            {
                Fields = baseAutomation.Fields,
                
                IsAddClashNumberToIssueName = value,
                IsSyncAllClashes = baseAutomation.IsSyncAllClashes,
                Assignee = baseAutomation.Assignee,
                Stamp = baseAutomation.Stamp,
                StampGUID = baseAutomation.StampGUID,
                CustomType = baseAutomation.CustomType,
                Tags = baseAutomation.Tags != null ? new List<string>(baseAutomation.Tags) : null,
                Wathers = baseAutomation.Wathers != null ? new List<string>(baseAutomation.Wathers) : null,
                Prority = baseAutomation.Prority,
                Deadline = baseAutomation.Deadline,
                AdvancedAutomationData = baseAutomation.AdvancedAutomationData,
            };
        }
        
        /// <summary>
        /// Copy with only IsSyncAllClashes replaced, built the same way as the setter above.
        /// </summary>
        public static SClashesTestIssueAutomation SetAutomationIsSyncAllClashes(this SClashesTestIssueAutomation baseAutomation, bool value)
        {
            return new SClashesTestIssueAutomation()
            {
                Fields = baseAutomation.Fields,
                IsAddClashNumberToIssueName = baseAutomation.IsAddClashNumberToIssueName,
                IsSyncAllClashes = value,
                Assignee = baseAutomation.Assignee,
                Stamp = baseAutomation.Stamp,
                StampGUID = baseAutomation.StampGUID,
                CustomType = baseAutomation.CustomType,
                Tags = baseAutomation.Tags != null ? new List<string>(baseAutomation.Tags) : null,
                Wathers = baseAutomation.Wathers != null ? new List<string>(baseAutomation.Wathers) : null,
                Prority = baseAutomation.Prority,
                Deadline = baseAutomation.Deadline,
                AdvancedAutomationData = baseAutomation.AdvancedAutomationData
            };
        }
        
        #region Set Simple Automation values
        
        /// <summary>
        /// Sets or clears the simple stamp. A non-null ref sets the Stamp flag and stores the ref's
        /// GUID with the abbreviation resolved against the catalog. A null ref clears the flag and
        /// stores a null abbreviation and Guid.Empty.
        /// </summary>
        public static SClashesTestIssueAutomation SetSimpleAutomationStamp(this SClashesTestIssueAutomation baseAutomation, StampRef stampRef)
        {
            bool isNewValueSet = stampRef != null;
            var newFields = (SClashesTestIssueAutomation.Field)baseAutomation.Fields;
            // Fields is stored as an int, so it is cast to the flag enum to change one bit and
            // cast back when the copy is built.
            newFields = SetFieldsState(newFields, SClashesTestIssueAutomation.Field.Stamp, isNewValueSet);
            string stampAbr = null;
            // The stored abbreviation prefers the catalog's current ABR: a ref (G, "EL") whose
            // stamp is now "ELE" is stored as "ELE".
            if (isNewValueSet)
            {
                var stamp = FindStamp(stampRef);
                stampAbr = ResolveAbr(stampRef, stamp);
            }
            return new SClashesTestIssueAutomation()
            {
                Fields = (int)newFields,
                
                IsAddClashNumberToIssueName = baseAutomation.IsAddClashNumberToIssueName,
                IsSyncAllClashes = baseAutomation.IsSyncAllClashes,
                Assignee = baseAutomation.Assignee,
                Stamp = stampAbr,
                StampGUID = stampRef?.guid ?? Guid.Empty,
                CustomType = baseAutomation.CustomType,
                Tags = baseAutomation.Tags != null ? new List<string>(baseAutomation.Tags) : null,
                Wathers = baseAutomation.Wathers != null ? new List<string>(baseAutomation.Wathers) : null,
                Prority = baseAutomation.Prority,
                Deadline = baseAutomation.Deadline,
                AdvancedAutomationData = baseAutomation.AdvancedAutomationData
            };
        }
        
        /// <summary>
        /// An empty or null name clears the CustomType flag, but the given value, "" for example,
        /// is still written into CustomType.
        /// </summary>
        public static SClashesTestIssueAutomation SetSimpleAutomationCustomType(this SClashesTestIssueAutomation baseAutomation, string customTypeName)
        {
            // The flag follows the same emptiness rule as the assignee setter, so "" and null both
            // mark the field as not set.
            bool isNewValueSet = !string.IsNullOrEmpty(customTypeName);
            var newFields = (SClashesTestIssueAutomation.Field)baseAutomation.Fields;
            newFields = SetFieldsState(newFields, SClashesTestIssueAutomation.Field.CustomType, isNewValueSet);

            return new SClashesTestIssueAutomation()
            {
                Fields = (int)newFields,
                IsAddClashNumberToIssueName = baseAutomation.IsAddClashNumberToIssueName,
                IsSyncAllClashes = baseAutomation.IsSyncAllClashes,
                Assignee = baseAutomation.Assignee,
                Stamp = baseAutomation.Stamp,
                StampGUID = baseAutomation.StampGUID,
                CustomType = customTypeName,
                Tags = baseAutomation.Tags != null ? new List<string>(baseAutomation.Tags) : null,
                Wathers = baseAutomation.Wathers != null ? new List<string>(baseAutomation.Wathers) : null,
                Prority = baseAutomation.Prority,
                Deadline = baseAutomation.Deadline,
                AdvancedAutomationData = baseAutomation.AdvancedAutomationData
            };
        }
        
        /// <summary>
        /// Stores the email as given and sets the Assignee flag only for a non-empty address; other
        /// fields and lists are copied as in the other setters.
        /// </summary>
        public static SClashesTestIssueAutomation SetSimpleAutomationAssignee(this SClashesTestIssueAutomation baseAutomation, string email)
        {
            bool isNewValueSet = !string.IsNullOrEmpty(email);
            var newFields = (SClashesTestIssueAutomation.Field)baseAutomation.Fields;
            newFields = SetFieldsState(newFields, SClashesTestIssueAutomation.Field.Assignee, isNewValueSet);

            return new SClashesTestIssueAutomation()
            {
                Fields = (int)newFields,
                IsAddClashNumberToIssueName = baseAutomation.IsAddClashNumberToIssueName,
                IsSyncAllClashes = baseAutomation.IsSyncAllClashes,
                Assignee = email,
                Stamp = baseAutomation.Stamp,
                StampGUID = baseAutomation.StampGUID,
                CustomType = baseAutomation.CustomType,
                Tags = baseAutomation.Tags != null ? new List<string>(baseAutomation.Tags) : null,
                Wathers = baseAutomation.Wathers != null ? new List<string>(baseAutomation.Wathers) : null,
                Prority = baseAutomation.Prority,
                Deadline = baseAutomation.Deadline,
                AdvancedAutomationData = baseAutomation.AdvancedAutomationData
            };
        }
        
        /// <summary>
        /// Sets or clears the priority; clearing writes 0 into Prority along with removing the
        /// flag, so a cleared value can only be told apart through the flag.
        /// </summary>
        public static SClashesTestIssueAutomation SetSimpleAutomationPriority(this SClashesTestIssueAutomation baseAutomation, RefNullable<Marker.PriorityEnum> priority)
        {
            // The check is on the wrapper, so a RefNullable holding the default enum value still
            // counts as set.
            bool isNewValueSet = priority != null;
            var newFields = (SClashesTestIssueAutomation.Field)baseAutomation.Fields;
            newFields = SetFieldsState(newFields, SClashesTestIssueAutomation.Field.Prority, isNewValueSet);
            
            return new SClashesTestIssueAutomation()
            {
                Fields = (int)newFields,
                IsAddClashNumberToIssueName = baseAutomation.IsAddClashNumberToIssueName,
                IsSyncAllClashes = baseAutomation.IsSyncAllClashes,
                Assignee = baseAutomation.Assignee,
                Stamp = baseAutomation.Stamp,
                StampGUID = baseAutomation.StampGUID,
                CustomType = baseAutomation.CustomType,
                Tags = baseAutomation.Tags != null ? new List<string>(baseAutomation.Tags) : null,
                Wathers = baseAutomation.Wathers != null ? new List<string>(baseAutomation.Wathers) : null,
                Prority = isNewValueSet ? (int)priority.Value : 0,
                Deadline = baseAutomation.Deadline,
                AdvancedAutomationData = baseAutomation.AdvancedAutomationData,
            };
        }
        
        /// <summary>
        /// Converts the date through GetCDDateOffset for storage, and the getters convert it back
        /// with GetDateData. A null date clears both the flag and the stored deadline.
        /// </summary>
        public static SClashesTestIssueAutomation SetSimpleAutomationDeadline(this SClashesTestIssueAutomation baseAutomation, DerivativeDateData dateData)
        {
            bool isNewValueSet = dateData != null;
            var newFields = (SClashesTestIssueAutomation.Field)baseAutomation.Fields;
            newFields = SetFieldsState(newFields, SClashesTestIssueAutomation.Field.Deadline, isNewValueSet);
            
            return new SClashesTestIssueAutomation()
            {
                Fields = (int)newFields,
                IsAddClashNumberToIssueName = baseAutomation.IsAddClashNumberToIssueName,
                IsSyncAllClashes = baseAutomation.IsSyncAllClashes,
                Assignee = baseAutomation.Assignee,
                Stamp = baseAutomation.Stamp,
                StampGUID = baseAutomation.StampGUID,
                CustomType = baseAutomation.CustomType,
                Tags = baseAutomation.Tags != null ? new List<string>(baseAutomation.Tags) : null,
                Wathers = baseAutomation.Wathers != null ? new List<string>(baseAutomation.Wathers) : null,
                Prority = baseAutomation.Prority,
                Deadline = dateData != null ? dateData.GetCDDateOffset() : null,
                AdvancedAutomationData = baseAutomation.AdvancedAutomationData,
            };
        }
        
        /// <summary>
        /// The given list becomes the stored list itself, while the tag list is copied. A null or
        /// empty list clears the Wathers flag but is still stored as given.
        /// </summary>
        public static SClashesTestIssueAutomation SetSimpleAutomationWatchers(this SClashesTestIssueAutomation baseAutomation, List<string> userEmails)
        {
            bool isNewValueSet = userEmails != null && userEmails.Count > 0;
            var newFields = (SClashesTestIssueAutomation.Field)baseAutomation.Fields;
            newFields = SetFieldsState(newFields, SClashesTestIssueAutomation.Field.Wathers, isNewValueSet);
            
            return new SClashesTestIssueAutomation()
            {
                Fields = (int)newFields,
                IsAddClashNumberToIssueName = baseAutomation.IsAddClashNumberToIssueName,
                IsSyncAllClashes = baseAutomation.IsSyncAllClashes,
                Assignee = baseAutomation.Assignee,
                Stamp = baseAutomation.Stamp,
                StampGUID = baseAutomation.StampGUID,
                CustomType = baseAutomation.CustomType,
                Tags = baseAutomation.Tags != null ? new List<string>(baseAutomation.Tags) : null,
                Wathers = userEmails,
                Prority = baseAutomation.Prority,
                Deadline = baseAutomation.Deadline,
                AdvancedAutomationData = baseAutomation.AdvancedAutomationData,
            };
        }
        
        /// <summary>
        /// Mirror of the watcher setter: the given tag list is stored itself, the watcher list is
        /// copied, and an empty list clears the WathersTags flag.
        /// </summary>
        public static SClashesTestIssueAutomation SetSimpleAutomationTags(this SClashesTestIssueAutomation baseAutomation, List<string> tags)
        {
            bool isNewValueSet = tags != null && tags.Count > 0;
            var newFields = (SClashesTestIssueAutomation.Field)baseAutomation.Fields;
            newFields = SetFieldsState(newFields, SClashesTestIssueAutomation.Field.WathersTags, isNewValueSet);
            
            return new SClashesTestIssueAutomation()
            {
                Fields = (int)newFields,
                IsAddClashNumberToIssueName = baseAutomation.IsAddClashNumberToIssueName,
                IsSyncAllClashes = baseAutomation.IsSyncAllClashes,
                Assignee = baseAutomation.Assignee,
                Stamp = baseAutomation.Stamp,
                StampGUID = baseAutomation.StampGUID,
                CustomType = baseAutomation.CustomType,
                Tags = tags,
                Wathers = baseAutomation.Wathers != null ? new List<string>(baseAutomation.Wathers) : null,
                Prority = baseAutomation.Prority,
                Deadline = baseAutomation.Deadline,
                AdvancedAutomationData = baseAutomation.AdvancedAutomationData,
            };
        }
        #endregion Set Simple Automation values
        
        #region Set Advanced Rules Values
        
        /// <summary>
        /// Action counterpart of SetSimpleAutomationStamp: a new action with the resolved
        /// abbreviation, the ref's GUID and an updated Stamp flag. TryFixStampRefs uses it to
        /// rewrite advanced rules.
        /// </summary>
        public static SAdvancedAutomationActionCreateIssue SetCreateIssueActionStamp(this SAdvancedAutomationActionCreateIssue baseCreateIssueAction, StampRef stampRef)
        {
            bool isNewValueSet = stampRef != null;
            // A null Fields on the base action is read as no flags, as if the base had no flag
            // set.
            var newFields = (SClashesTestIssueAutomation.Field)(baseCreateIssueAction?.Fields ?? 0);
            newFields = SetFieldsState(newFields, SClashesTestIssueAutomation.Field.Stamp, isNewValueSet);
            string stampAbr = null;
            if (isNewValueSet)
            {
                var stamp = FindStamp(stampRef);
                stampAbr = ResolveAbr(stampRef, stamp);
            }
            
            var createIssueAction = new SAdvancedAutomationActionCreateIssue()
            {
                Stamp = stampAbr,
                StampGUID = stampRef?.guid ?? Guid.Empty,
                CustomType = baseCreateIssueAction.CustomType,
                Assignee = baseCreateIssueAction.Assignee,
                Deadline = baseCreateIssueAction.Deadline,
                Prority = baseCreateIssueAction.Prority,
                Tags = baseCreateIssueAction.Tags != null ? new List<string>(baseCreateIssueAction.Tags) : null,
                Wathers = baseCreateIssueAction.Wathers != null ? new List<string>(baseCreateIssueAction.Wathers) : null,
                Fields = (int)newFields
            };
            return createIssueAction;
        }
        /// <summary>
        /// The address is stored as given, and the Assignee flag is set only for a non-empty value.
        /// </summary>
        public static SAdvancedAutomationActionCreateIssue SetCreateIssueActionAssignee(this SAdvancedAutomationActionCreateIssue baseCreateIssueAction, string email)
        {
            bool isNewValueSet = !string.IsNullOrEmpty(email);
            var newFields = (SClashesTestIssueAutomation.Field)baseCreateIssueAction.Fields;
            newFields = SetFieldsState(newFields, SClashesTestIssueAutomation.Field.Assignee, isNewValueSet);

            return new SAdvancedAutomationActionCreateIssue()
            {
                Stamp = baseCreateIssueAction.Stamp,
                CustomType = baseCreateIssueAction.CustomType,
                StampGUID = baseCreateIssueAction.StampGUID,
                Assignee = email,
                Deadline = baseCreateIssueAction.Deadline,
                Prority = baseCreateIssueAction.Prority,
                Tags = baseCreateIssueAction.Tags != null ? new List<string>(baseCreateIssueAction.Tags) : null,
                Wathers = baseCreateIssueAction.Wathers != null ? new List<string>(baseCreateIssueAction.Wathers) : null,
                Fields = (int)newFields
            };
        }
        /// <summary>
        /// Clearing writes 0 and removes the Prority flag, matching the simple priority setter.
        /// </summary>
        public static SAdvancedAutomationActionCreateIssue SetCreateIssueActionPriority(this SAdvancedAutomationActionCreateIssue baseCreateIssueAction, RefNullable<Marker.PriorityEnum> priority)
        {
            bool isNewValueSet = priority != null;
            var newFields = (SClashesTestIssueAutomation.Field)baseCreateIssueAction.Fields;
            newFields = SetFieldsState(newFields, SClashesTestIssueAutomation.Field.Prority, isNewValueSet);
            
            return new SAdvancedAutomationActionCreateIssue()
            {
                Stamp = baseCreateIssueAction.Stamp,
                CustomType = baseCreateIssueAction.CustomType,
                StampGUID = baseCreateIssueAction.StampGUID,
                Assignee = baseCreateIssueAction.Assignee,
                Deadline = baseCreateIssueAction.Deadline,
                Prority = isNewValueSet ? (int)priority.Value : 0,
                Tags = baseCreateIssueAction.Tags != null ? new List<string>(baseCreateIssueAction.Tags) : null,
                Wathers = baseCreateIssueAction.Wathers != null ? new List<string>(baseCreateIssueAction.Wathers) : null,
                Fields = (int)newFields
            };
        }
        /// <summary>
        /// An empty name clears the CustomType flag while the given value is still stored.
        /// </summary>
        public static SAdvancedAutomationActionCreateIssue SetCreateIssueActionCustomType(this SAdvancedAutomationActionCreateIssue baseCreateIssueAction, string customTypeName)
        {
            bool isNewValueSet = !string.IsNullOrEmpty(customTypeName);
            var newFields = (SClashesTestIssueAutomation.Field)baseCreateIssueAction.Fields;
            newFields = SetFieldsState(newFields, SClashesTestIssueAutomation.Field.CustomType, isNewValueSet);

            return new SAdvancedAutomationActionCreateIssue()
            {
                Stamp = baseCreateIssueAction.Stamp,
                CustomType = customTypeName,
                StampGUID = baseCreateIssueAction.StampGUID,
                Assignee = baseCreateIssueAction.Assignee,
                Deadline = baseCreateIssueAction.Deadline,
                Prority = baseCreateIssueAction.Prority,
                Tags = baseCreateIssueAction.Tags != null ? new List<string>(baseCreateIssueAction.Tags) : null,
                Wathers = baseCreateIssueAction.Wathers != null ? new List<string>(baseCreateIssueAction.Wathers) : null,
                Fields = (int)newFields
            };
        }
        /// <summary>
        /// The date is stored through GetCDDateOffset, and a null date clears both the flag and the
        /// stored deadline.
        /// </summary>
        public static SAdvancedAutomationActionCreateIssue SetCreateIssueActionDeadline(this SAdvancedAutomationActionCreateIssue baseCreateIssueAction, DerivativeDateData dateData)
        {
            bool isNewValueSet = dateData != null;
            var newFields = (SClashesTestIssueAutomation.Field)baseCreateIssueAction.Fields;
            newFields = SetFieldsState(newFields, SClashesTestIssueAutomation.Field.Deadline, isNewValueSet);
            
            return new SAdvancedAutomationActionCreateIssue()
            {
                Stamp = baseCreateIssueAction.Stamp,
                CustomType = baseCreateIssueAction.CustomType,
                StampGUID = baseCreateIssueAction.StampGUID,
                Assignee = baseCreateIssueAction.Assignee,
                Deadline = dateData != null ? dateData.GetCDDateOffset() : null,
                Prority = baseCreateIssueAction.Prority,
                Tags = baseCreateIssueAction.Tags != null ? new List<string>(baseCreateIssueAction.Tags) : null,
                Wathers = baseCreateIssueAction.Wathers != null ? new List<string>(baseCreateIssueAction.Wathers) : null,
                Fields = (int)newFields
            };
        }
        /// <summary>
        /// The given list is stored itself, while the tag list is copied; an empty list clears the
        /// Wathers flag.
        /// </summary>
        public static SAdvancedAutomationActionCreateIssue SetCreateIssueActionWatchers(this SAdvancedAutomationActionCreateIssue baseCreateIssueAction, List<string> userEmails)
        {
            bool isNewValueSet = userEmails != null && userEmails.Count > 0;
            var newFields = (SClashesTestIssueAutomation.Field)baseCreateIssueAction.Fields;
            newFields = SetFieldsState(newFields, SClashesTestIssueAutomation.Field.Wathers, isNewValueSet);
            
            return new SAdvancedAutomationActionCreateIssue()
            {
                Stamp = baseCreateIssueAction.Stamp,
                CustomType = baseCreateIssueAction.CustomType,
                StampGUID = baseCreateIssueAction.StampGUID,
                Assignee = baseCreateIssueAction.Assignee,
                Deadline = baseCreateIssueAction.Deadline,
                Prority = baseCreateIssueAction.Prority,
                Tags = baseCreateIssueAction.Tags != null ? new List<string>(baseCreateIssueAction.Tags) : null,
                Wathers = userEmails,
                Fields = (int)newFields
            };
        }
        /// <summary>
        /// The given list is stored itself, while the watcher list is copied; an empty list clears
        /// the WathersTags flag.
        /// </summary>
        public static SAdvancedAutomationActionCreateIssue SetCreateIssueActionTags(this SAdvancedAutomationActionCreateIssue baseCreateIssueAction, List<string> tags)
        {
            bool isNewValueSet = tags != null && tags.Count > 0;
            var newFields = (SClashesTestIssueAutomation.Field)baseCreateIssueAction.Fields;
            newFields = SetFieldsState(newFields, SClashesTestIssueAutomation.Field.WathersTags, isNewValueSet);
            
            return new SAdvancedAutomationActionCreateIssue()
            {
                Stamp = baseCreateIssueAction.Stamp,
                CustomType = baseCreateIssueAction.CustomType,
                StampGUID = baseCreateIssueAction.StampGUID,
                Assignee = baseCreateIssueAction.Assignee,
                Deadline = baseCreateIssueAction.Deadline,
                Prority = baseCreateIssueAction.Prority,
                Tags = tags,
                Wathers = baseCreateIssueAction.Wathers != null ? new List<string>(baseCreateIssueAction.Wathers) : null,
                Fields = (int)newFields
            };
        }
        #endregion Set Advanced Rules Values

        #region Fix Stamp Refs
        /// <summary>
        /// Re-resolves every stamp reference against the current catalog and rewrites those whose
        /// GUID or abbreviation is out of date. anyChanges reports whether anything was rewritten.
        /// The simple stamp is replaced by a new automation, but the advanced rules list is edited
        /// in place, so anyone sharing that AdvancedAutomationData sees the new rules.
        /// </summary>
        public static SClashesTestIssueAutomation TryFixStampRefs(this SClashesTestIssueAutomation automation, out bool anyChanges)
        {
            anyChanges = false;
            // An empty automation has no stamp to repair and is returned as the same instance.
            if (IsEmptyAutomation(automation)) return automation;
            
            // Try Simple Change
            var simpleStampRef = GetSimpleAutomationStampRef(automation);
            // A null ref passes through unchanged, so an automation without a simple stamp is left
            // alone here.
            simpleStampRef = TryFixStampRef(simpleStampRef, out var simpleWasChanged);
            
            if (simpleWasChanged)
            {
                automation = automation.SetSimpleAutomationStamp(simpleStampRef);
                anyChanges = true;
            }
            
            // Try Advanced Change
            if (!IsSimpleAutomation(automation) && automation.AdvancedAutomationData.AdvancedAutomationRules != null)
            {
                // Indexing by position lets each repaired rule be written back into the list in
                // the same slot.
                for (int i = 0, count = automation.AdvancedAutomationData.AdvancedAutomationRules.Count; i < count; i++)
                {
                    var rule = automation.AdvancedAutomationData.AdvancedAutomationRules[i];
                    var createIssue = rule.Action.CreateIssue;

                    if (createIssue != null)
                    {
                        var advancedStampRef = GetStampRef(createIssue);
                        advancedStampRef = TryFixStampRef(advancedStampRef, out var advancedWasChanged);
                        
                        if (advancedWasChanged)
                        {
                            // The setter re-resolves the abbreviation, so the stored ABR matches
                            // the catalog even when only the GUID differed.
                            createIssue = SetCreateIssueActionStamp(createIssue, advancedStampRef);
                            
                            // The replacement rule is built from the repaired CreateIssue and from
                            // the old rule's Conditions and Title.
                            rule = new SAdvancedAutomationRule()
                            {
                                Action =  new SAdvancedAutomationAction()
                                {
                                    CreateIssue = createIssue
                                },
                                Conditions =  rule.Conditions,
                                Title = rule.Title
                            };
                            // The write goes into the existing rules list, which the automation
                            // returned by SetSimpleAutomationStamp also references.
                            automation.AdvancedAutomationData.AdvancedAutomationRules[i] = rule;
                            anyChanges = true;
                        }
                    }
                }
            }
            
            return automation;
        }
        /// <summary>
        /// Returns a new ref when the stamp found differs in GUID or abbreviation. For example,
        /// (Empty, "EL") resolving by abbreviation to a stamp with GUID G becomes (G, "EL"). A null
        /// ref or a missing stamp leaves the ref and hasChanged as they were.
        /// </summary>
        private static StampRef TryFixStampRef(StampRef stampRef, out bool hasChanged)
        {
            hasChanged = false;
            
            if (stampRef != null)
            {
                var foundStamp = FindStamp(stampRef);

                if (foundStamp != null)
                {
                    // Either mismatch triggers the rewrite: a matched GUID with a renamed ABR
                    // fixes the abbreviation, and an ABR match with a missing or stale GUID fixes
                    // the GUID.
                    if (stampRef.guid != foundStamp.GUID || stampRef.abr != foundStamp.ABR)
                    {
                        stampRef = StampRef.TryCreate(foundStamp.GUID, foundStamp.ABR);  // Create With Fixed Values
                        hasChanged = true;
                    }
                }
            }

            return stampRef;
        }
        #endregion Fix Stamp Refs
        
        #region Unite Advanced Values To Default
        
        /// <summary>
        /// Replaces the simple fields and their flags with those of the given default action and
        /// attaches the advanced data as given. The two switches are kept from the base. The lists
        /// are copied, but advancedAutomation is stored as the same object.
        /// </summary>
        public static SClashesTestIssueAutomation SetAdvancedAutomationData(this SClashesTestIssueAutomation baseAutomation,
            SAdvancedAutomationData advancedAutomation, SAdvancedAutomationActionCreateIssue defaultIssueData)
        {
            return new SClashesTestIssueAutomation()
            {
                Fields = defaultIssueData.Fields,
                
                IsAddClashNumberToIssueName = baseAutomation.IsAddClashNumberToIssueName,
                IsSyncAllClashes = baseAutomation.IsSyncAllClashes,
                Assignee = defaultIssueData.Assignee,
                Stamp = defaultIssueData.Stamp,
                CustomType = defaultIssueData.CustomType,
                StampGUID = defaultIssueData.StampGUID,
                Tags = defaultIssueData.Tags != null ? new List<string>(defaultIssueData.Tags) : null,
                Wathers = defaultIssueData.Wathers != null ? new List<string>(defaultIssueData.Wathers) : null,
                Prority = defaultIssueData.Prority,
                Deadline = defaultIssueData.Deadline,
                AdvancedAutomationData = advancedAutomation,
            };
        }
        /// <summary>
        /// Turns the automation into a simple one: the default action's values become the simple
        /// fields, and AdvancedAutomationData is set to null, so IsSimpleAutomation is true
        /// afterwards.
        /// </summary>
        public static SClashesTestIssueAutomation SetSimpleAutomationByAdvancedDefaults(this SClashesTestIssueAutomation baseAutomation, SAdvancedAutomationActionCreateIssue defaultIssueData)
        {
            return new SClashesTestIssueAutomation()
            {
                Fields = defaultIssueData.Fields,
                
                IsAddClashNumberToIssueName = baseAutomation.IsAddClashNumberToIssueName,
                IsSyncAllClashes = baseAutomation.IsSyncAllClashes,
                Assignee = defaultIssueData.Assignee,
                Stamp = defaultIssueData.Stamp,
                CustomType = defaultIssueData.CustomType,
                StampGUID = defaultIssueData.StampGUID,
                Tags = defaultIssueData.Tags != null ? new List<string>(defaultIssueData.Tags) : null,
                Wathers = defaultIssueData.Wathers != null ? new List<string>(defaultIssueData.Wathers) : null,
                Prority = defaultIssueData.Prority,
                Deadline = defaultIssueData.Deadline,
                AdvancedAutomationData = null,
            };
        }
        
        #endregion Unite Advanced Values To Default
        #endregion
        
        #region HELPERS

        /// <summary>
        /// Sets state of flags in originalFields, depending on the state of changedFields and changedFieldState.<br/>
        /// changedFieldState true => add changedFields flags to originalFields. <br/>
        /// changedFieldState false => remove changedFields flags from originalFields.
        /// </summary>
        private static SClashesTestIssueAutomation.Field SetFieldsState(SClashesTestIssueAutomation.Field originalFields,
            SClashesTestIssueAutomation.Field changedFields, bool changedFieldState)
        {
            // For example, with originalFields = Stamp | Assignee, clearing Assignee leaves Stamp,
            // while setting CustomType gives Stamp | Assignee | CustomType.
            if (!changedFieldState) // Remove Flags
            {
                var newFieldState = originalFields & ~changedFields;
                originalFields = newFieldState;
                return newFieldState;
            }
            
            // Set Flags
            return originalFields |= changedFields;
        }
        
        /// <summary>
        /// Maps an automation field to the marker field flags that the stamp helpers read. Any
        /// other field returns null, and the resolvers then skip the stamp for it.
        /// </summary>
        private static Marker.Field? GetCorrespondingMarkerField(this SClashesTestIssueAutomation.Field automationField)
        {
            switch (automationField)
            {
                case SClashesTestIssueAutomation.Field.Stamp:
                    // A stamp is represented on a marker by two flags, abbreviation and color, so
                    // both are combined in the result.
                    return Marker.Field.StampAbbr | Marker.Field.StampColor;
                case SClashesTestIssueAutomation.Field.CustomType:
                    return Marker.Field.CustomType;
                case SClashesTestIssueAutomation.Field.Assignee:
                    return Marker.Field.Assigned;
                case SClashesTestIssueAutomation.Field.Prority:
                    return Marker.Field.Priority;
                case SClashesTestIssueAutomation.Field.Deadline:
                    return Marker.Field.Deadline;
                case SClashesTestIssueAutomation.Field.Wathers:
                    return Marker.Field.Watchers;
                case SClashesTestIssueAutomation.Field.WathersTags:
                    return Marker.Field.Tags;
            }

            // Also reached for combined flag values, because the switch matches only single named
            // fields.
            return null;
        }

        #region Captions

        /// <summary>
        /// Maps each condition type to its user-facing text from UserText.
        /// </summary>
        public static string GetCaption(this SAdvancedAutomationConditionEnum value)
        {
            string caption = null;
            switch (value)
            {
                case SAdvancedAutomationConditionEnum.AnyObject:
                    caption = aux.UserText.IssueAutomation_Advanced_ConditionType_AnyObject;
                    break;
                case SAdvancedAutomationConditionEnum.AnyObjectA:
                    caption = aux.UserText.IssueAutomation_Advanced_ConditionType_AnyObjectA;
                    break;
                case SAdvancedAutomationConditionEnum.AnyObjectB:
                    caption = aux.UserText.IssueAutomation_Advanced_ConditionType_AnyObjectB;
                    break;
                case SAdvancedAutomationConditionEnum.NoObjects:
                    caption = aux.UserText.IssueAutomation_Advanced_ConditionType_NoObjects;
                    break;
                case SAdvancedAutomationConditionEnum.NoObjectsA:
                    caption = aux.UserText.IssueAutomation_Advanced_ConditionType_NoObjectsA;
                    break;
                case SAdvancedAutomationConditionEnum.NoObjectsB:
                    caption = aux.UserText.IssueAutomation_Advanced_ConditionType_NoObjectsB;
                    break;
                case SAdvancedAutomationConditionEnum.AllObjects:
                    caption = aux.UserText.IssueAutomation_Advanced_ConditionType_AllObjects;
                    break;
                case SAdvancedAutomationConditionEnum.AllObjectsA:
                    caption = aux.UserText.IssueAutomation_Advanced_ConditionType_AllObjectsA;
                    break;
                case SAdvancedAutomationConditionEnum.AllObjectsB:
                    caption = aux.UserText.IssueAutomation_Advanced_ConditionType_AllObjectsB;
                    break;
            }

            // Values not listed above return null, so a new condition type shows no caption until
            // a case is added.
            return caption;
        }
        /// <summary>
        /// Gives the caption for "no issue" and "create issue" actions; any other value returns
        /// null.
        /// </summary>
        public static string GetCaption(this AdvancedAutomationActionType value)
        {
            string caption = null;
            switch (value)
            {
                case AdvancedAutomationActionType.None:
                    caption = aux.UserText.IssueAutomation_DontCreateIssue;
                    break;
                case AdvancedAutomationActionType.CreateIssue:
                    caption = aux.UserText.IssueAutomation_CreateIssue;
                    break;
            }

            return caption;
        }
        #endregion CAPTIONS
        #endregion HELPERS
    }
}
