/*
 * Converts clash test revisions and their statistics between structs and LitJson data. FromJson
 * reads a revision object key by key: some keys are read unconditionally through the indexer, and
 * others through TryGetValue. The nested clashTestStats object is handed to the stat extension.
 * ToJson writes nearly the same keys back and can embed customization and result bodies as Base64
 * content. Dates are written in a fixed invariant format and read back with invariant parsing. A
 * small helper tests flag bits on an issue automation action.
 */
using LitJson;
using Newtonsoft.Json;
using System;
using UnityEngine;
using vim;
using JsonWriter = LitJson.JsonWriter;
using static Evvirel.Clashes.ClashesAPI;

namespace Evvirel.Clashes
{
    public static class SClashesTestRevisionExtensions
    {
        /// <summary>
        /// Returns DateTime.MinValue when the key is absent, when the text fails to parse, or when
        /// it parses to SMarker.dateZero, so callers see one value for every unusable date. Parse
        /// exceptions are caught and dropped, leaving MinValue.
        /// </summary>
        static DateTime DateTimeFromJson(JsonData json, string key)
        {
            DateTime result = DateTime.MinValue;
            if (json.TryGetValue(key, out string v))
            {
                try
                {
                    result = DateTime.Parse(v, System.Globalization.DateTimeFormatInfo.InvariantInfo);
                    if (result == SMarker.dateZero)
                        result = DateTime.MinValue;
                }
                catch
                {

                }
            }
            return result;
        }

        /// <summary>
        /// Yields null for a missing key instead of throwing, so the author and by-fields can be
        /// absent.
        /// </summary>
        static string StringFromJson(JsonData json, string key)
        {
            if (json.TryGetValue(key, out string v))
                return v;
            return null;
        }

        /// <summary>
        /// Takes the struct by ref, so every field is written into the caller's own variable. uuid,
        /// isRemoved, number, the seven state UUIDs and clashTestStats are read without a presence
        /// check. customization, result, version and the string and date fields are optional.
        /// </summary>
        public static void FromJson(this ref SClashesTestRevision testRevision, JsonData json)
        {
            testRevision.GUID = Utils.fromJson(((JsonData)json["uuid"]));
            JsonData _isRemoved = (JsonData)json["isRemoved"];
            // Accepts a JSON boolean or an integer, where any nonzero integer means true. ToJson
            // always writes 1 or 0.
            testRevision.IsRemoved = _isRemoved.IsBoolean ? _isRemoved.GetBoolean() : _isRemoved.GetInt() != 0;
            testRevision.Number = ((JsonData)json["number"]).GetInt();
            testRevision.Autor =  StringFromJson(json, "reporter");
            testRevision.Created = DateTimeFromJson(json, "createdAt");
            // The whole customization object is passed to Utils.fromJson to obtain
            // Customization_GUID. No other part of it, including any content ToJson wrote, is
            // stored in this struct.
            if (json.TryGetValue("customization", out JsonData _customization))
                testRevision.Customization_GUID = Utils.fromJson((JsonData)_customization);
            if (json.TryGetValue("result", out JsonData _result))
                testRevision.Result_GUID = Utils.fromJson((JsonData)_result);

            testRevision.CustomizationState_GUID = Utils.fromJson(((JsonData)json["customizationStateUUID"]));
            testRevision.CustomizationSelectionState_GUID = Utils.fromJson(((JsonData)json["customizationSelectionStateUUID"]));
            testRevision.CustomizationRuleState_GUID = Utils.fromJson(((JsonData)json["customizationRuleStateUUID"]));

            testRevision.ResultState_GUID = Utils.fromJson(((JsonData)json["resultStateUUID"]));
            testRevision.Result3dState_GUID = Utils.fromJson(((JsonData)json["result3dStateUUID"]));
            testRevision.ResultSelectionState_GUID = Utils.fromJson(((JsonData)json["resultSelectionStateUUID"]));
            testRevision.ResultRuleState_GUID = Utils.fromJson(((JsonData)json["resultRuleStateUUID"]));

            testRevision.LocalCreatedAt = DateTimeFromJson(json, "localCreatedAt");
            testRevision.LocalCreatedBy = StringFromJson(json, "localCreatedBy");
            testRevision.ClashDetectionAt = DateTimeFromJson(json, "clashDetectionAt");
            testRevision.ClashDetectionBy = StringFromJson(json, "clashDetectionBy");
            testRevision.SyncITAt = DateTimeFromJson(json, "syncITAt");
            testRevision.SyncITBy = StringFromJson(json, "syncITBy");

            // Stat must be a field for this ref extension call to compile, so the nested struct is
            // filled in place.
            testRevision.Stat.FromJson(((JsonData)json["clashTestStats"]));
            // A missing version leaves Version at 0.
            if (json.TryGetValue("version", out int version))
            {
                testRevision.Version = version;
            }
            else
            {
                testRevision.Version = 0;
            }

            // CacheVersion is set to 2 on every read, and ToJson never writes it.
            testRevision.CacheVersion = 2;
        }
        /// <summary>
        /// Takes the struct by in to avoid a copy. The customization and result blocks are written
        /// only when their GUID is non-empty. Inside a block, content is added only when the
        /// matching object is non-null, so a null object leaves just the uuid.
        /// </summary>
        public static void ToJson(this in SClashesTestRevision testRevision, JsonWriter w
            , ClashesTestCustomization Customization
            , ClashesTestResult Result)
        {
            w.WriteObjectStart();
            w.WritePropertyName("uuid"); w.Write(testRevision.GUID.ToString());
            w.WritePropertyName("isRemoved"); w.Write(testRevision.IsRemoved ? 1 : 0);
            if (testRevision.Customization_GUID != Guid.Empty) {
                w.WritePropertyName("customization"); w.WriteObjectStart();
                w.WritePropertyName("uuid"); w.Write(testRevision.Customization_GUID.ToString());
                if (Customization != null)
                {
                    // The body is serialized to bytes and Base64-encoded so that binary data fits
                    // in a JSON string.
                    w.WritePropertyName("content"); w.Write(Convert.ToBase64String(SClashesTestCustomization.SerializeToBytes(Customization.body)));
                }
                w.WriteObjectEnd();
            }
            if (testRevision.Result_GUID != Guid.Empty) {
                w.WritePropertyName("result"); w.WriteObjectStart();
                w.WritePropertyName("uuid"); w.Write(testRevision.Result_GUID.ToString());
                if (Result != null)
                {
                    w.WritePropertyName("content"); w.Write(Convert.ToBase64String(SClashesTestResult.SerializeToBytes(Result.body)));
                }
                w.WriteObjectEnd();
            }

            // The state GUIDs are always written, even when empty, unlike the customization and
            // result blocks above.
            w.WritePropertyName("customizationStateUUID"); w.Write(testRevision.CustomizationState_GUID.ToString());
            w.WritePropertyName("customizationSelectionStateUUID"); w.Write(testRevision.CustomizationSelectionState_GUID.ToString());
            w.WritePropertyName("customizationRuleStateUUID"); w.Write(testRevision.CustomizationRuleState_GUID.ToString());

            w.WritePropertyName("resultStateUUID"); w.Write(testRevision.ResultState_GUID.ToString());
            w.WritePropertyName("result3dStateUUID"); w.Write(testRevision.Result3dState_GUID.ToString());
            w.WritePropertyName("resultSelectionStateUUID"); w.Write(testRevision.ResultSelectionState_GUID.ToString());
            w.WritePropertyName("resultRuleStateUUID"); w.Write(testRevision.ResultRuleState_GUID.ToString());

            w.WritePropertyName("clashTestStats"); testRevision.Stat.ToJson(w);

            // Uses the fixed format yyyy-MM-dd HH:mm:ss, which drops fractional seconds.
            // DateTime.MinValue is written as 0001-01-01 00:00:00, and reading that text back
            // yields MinValue again.
            w.WritePropertyName("localCreatedAt"); w.Write(testRevision.LocalCreatedAt.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.DateTimeFormatInfo.InvariantInfo));
            w.WritePropertyName("localCreatedBy"); w.Write(testRevision.LocalCreatedBy);
            w.WritePropertyName("clashDetectionAt"); w.Write(testRevision.ClashDetectionAt.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.DateTimeFormatInfo.InvariantInfo));
            w.WritePropertyName("clashDetectionBy"); w.Write(testRevision.ClashDetectionBy);
            w.WritePropertyName("syncITAt"); w.Write(testRevision.SyncITAt.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.DateTimeFormatInfo.InvariantInfo));
            w.WritePropertyName("syncITBy"); w.Write(testRevision.SyncITBy);

            w.WritePropertyName("version"); w.Write(testRevision.Version);

            w.WriteObjectEnd();
            
        }
    }
    /// <summary>
    /// Reads and writes the counter block nested under clashTestStats. Every key is read without a
    /// presence check and written back under the same name.
    /// </summary>
    public static class SClashesTestStatExtensions
    {
        public static void FromJson(this ref SClashesTestStat stat, JsonData json)
        {
            stat.ClashesNew = json["clashesNew"].GetInt();
            stat.ClashesClashing = json["clashesClashing"].GetInt();
            stat.ClashesResolved = json["clashesResolved"].GetInt();

            stat.GroupsNew = json["groupsNew"].GetInt();
            stat.GroupsClashing = json["groupsClashing"].GetInt();
            stat.GroupsResolved = json["groupsResolved"].GetInt();
            stat.GroupsReviewed = json["groupsReviewed"].GetInt();

            stat.Issue = ((JsonData)json["issue"]).GetInt();
            stat.NotIssue = json["notIssue"].GetInt();

            stat.IssueOpen = json["issueOpen"].GetInt();
            stat.IssueInprogress = json["issueInprogress"].GetInt();
            stat.IssueSolved = json["issueSolved"].GetInt();
            stat.IssueClosed = json["issueClosed"].GetInt();
            stat.IssueDeleted = json["issueDeleted"].GetInt();

            // This resultStateUUID sits inside the stats object and is distinct from the
            // revision's own top-level key with the same name.
            stat.ResultState = Utils.fromJson(((JsonData)json["resultStateUUID"]));
        }

        public static void ToJson(this in SClashesTestStat stat, JsonWriter w)
        {
            w.WriteObjectStart();

            w.WritePropertyName("clashesNew"); w.Write(stat.ClashesNew);
            w.WritePropertyName("clashesClashing"); w.Write(stat.ClashesClashing);
            w.WritePropertyName("clashesResolved"); w.Write(stat.ClashesResolved);

            w.WritePropertyName("groupsNew"); w.Write(stat.GroupsNew);
            w.WritePropertyName("groupsClashing"); w.Write(stat.GroupsClashing);
            w.WritePropertyName("groupsResolved"); w.Write(stat.GroupsResolved);
            w.WritePropertyName("groupsReviewed"); w.Write(stat.GroupsReviewed);

            w.WritePropertyName("issue"); w.Write(stat.Issue);
            w.WritePropertyName("notIssue"); w.Write(stat.NotIssue);

            w.WritePropertyName("issueOpen"); w.Write(stat.IssueOpen);
            w.WritePropertyName("issueInprogress"); w.Write(stat.IssueInprogress);
            w.WritePropertyName("issueSolved"); w.Write(stat.IssueSolved);
            w.WritePropertyName("issueClosed"); w.Write(stat.IssueClosed);
            w.WritePropertyName("issueDeleted"); w.Write(stat.IssueDeleted);

            w.WritePropertyName("resultStateUUID"); w.Write(stat.ResultState.ToString());

            w.WriteObjectEnd();
        }
    }

    public static class SAdvancedAutomationActionCreateIssueExtensions
    {
        /// <summary>
        /// Treats Fields as a bit mask and returns true when any bit of the given flag value is
        /// set. For example, Fields 5 with flag 4 gives 5 &amp; 4 = 4, so true; with flag 2 it
        /// gives 5 &amp; 2 = 0, so false.
        /// </summary>
        public static bool IsExist(this SAdvancedAutomationActionCreateIssue obj, SClashesTestIssueAutomation.Field fields)
        {
            return (obj.Fields & (int)fields) != 0;
        }
    }
}
