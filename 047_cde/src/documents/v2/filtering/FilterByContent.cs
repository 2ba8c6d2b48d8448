/*
 * Filters sheets by a text request. A sheet passes if the request, used as a case-insensitive
 * wildcard, matches its name or description. When content search is enabled, it can also pass if
 * its id is among the ids returned by full-text search. Ids come from the local stored index, and
 * from Box and SharePoint when connected with the integration active. Setting StringRequest
 * rebuilds the regex and starts a delayed async lookup. The lookup stores its id sets only if no
 * newer request has started, then raises OnFilterEventChanged so listeners re-filter.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using UnityEngine;

using amazon.lib;
using ralveto;
using static ralveto.Project;
using System.Threading.Tasks;
using aux;
using fts;
using Web = amazon.lib.Web;


namespace documents.v2.filtering
{
    /// <summary>
    /// Filter by combining all text features
    /// </summary>
    public sealed class FilterByContent
    {
        /// <summary>
        /// Wait before querying so fast typing only sends the last value to the search backends.
        /// </summary>
        private const float UserInputDelayThresholdMilliseconds = 300;

        /// <summary>
        /// Rebuilt on every request change and null until the first one.
        /// </summary>
        private Regex wildcardRegex { get; set; }

        /// <summary>
        /// Raised after each update finishes, including cleared requests and updates made while
        /// content search is disabled.
        /// </summary>
        public event Action OnFilterEventChanged;

        /// <summary>
        /// A whitespace-only request counts as active here, though the update and content match
        /// treat it as blank.
        /// </summary>
        public bool IsActive => !string.IsNullOrEmpty(_stringRequest);

        private string _stringRequest;
        public string StringRequest
        {
            get => _stringRequest;
            set
            {
                // An unchanged value skips the regex rebuild and the lookup.
                if (_stringRequest == value)
                    return;

                _stringRequest = value;
                wildcardRegex = TypeHelperShared.WildcardToRegex(_stringRequest, RegexOptions.IgnoreCase);
                RequestStringUpdated(value);
            }
        }
        public bool FilterByContentEnabled { get; private set; }

        /// <summary>
        /// A null set means no results, and any content check against it fails.
        /// </summary>
        private HashSet<string> DocIdsInStoredFts { get; set; } = new();

        private HashSet<string> BoxIdsSet { get; set; }
        private HashSet<string> SharepointIdsSet { get; set; }

        /// <summary>
        /// Incremented on every update; a lookup finishing after a newer one started sees a
        /// different value and discards its results.
        /// </summary>
        private int _requestId;
        private string processedRequestString { get; set; }

        /// <summary>
        /// Re-runs the current request so the toggle takes effect immediately.
        /// </summary>
        public void SetFilterByContentEnabled(bool value)
        {
            FilterByContentEnabled = value;
            RequestStringUpdated(StringRequest);
        }

        /// <summary>
        /// Box results are used only while the web connection is up and the Box integration flag is
        /// set.
        /// </summary>
        private bool IsBoxCdeAvailable => Web.IsConnected == true && RuntimePropertiesShared.Instance.IsBoxIntegrationActive.Value;
        private bool IsSharepointCdeAvailable => Web.IsConnected == true && RuntimePropertiesShared.Instance.IsSharepointIntegrationActive.Value;

        private async void RequestStringUpdated(string requestString)
        {
            // Captured before any await, so this call can later tell whether it is still the
            // latest.
            _requestId++;
            int thisRequestId = _requestId;

            // A blank request clears cached results and notifies at once, with no delay or lookup.
            if (string.IsNullOrWhiteSpace(requestString))
            {
                processedRequestString = string.Empty;
                DocIdsInStoredFts = null;
                BoxIdsSet = null;
                OnFilterEventChanged?.Invoke();
                return;
            }
            // With content search off, listeners are notified but no lookup runs, and earlier id
            // sets stay as they are.
            if (!FilterByContentEnabled)
            {
                OnFilterEventChanged?.Invoke();
                return;
            }

            // After the delay, give up if another update arrived meanwhile.
            await Task.Delay(System.TimeSpan.FromMilliseconds(UserInputDelayThresholdMilliseconds));
            if (thisRequestId != _requestId)
                return;

            processedRequestString = FtsHelpers.ProcessRequestString(requestString);

            // A task stays null when its provider is unavailable, and its set then ends up null.
            Task<IEnumerable<string>> getBoxFileIdsTask = null;
            Task<IEnumerable<string>> getSharepointFileIdsTask = null;
            if (IsBoxCdeAvailable)
            {
                getBoxFileIdsTask = BoxHelper.GetFilesByContentTextAsync(processedRequestString);
            }
            if (IsSharepointCdeAvailable)
            {
                getSharepointFileIdsTask = SharepointHelper.GetFilesByContentTextAsync(processedRequestString);
            }

            // The local full-text index is always queried, whatever the provider state.
            var getDocIdsWithinStoredFtsDb = FtsManager.Instance.FtsWrapper.GetDocIdsByTextAsync(processedRequestString);

            List<Task<IEnumerable<string>>> tasks = new() { getDocIdsWithinStoredFtsDb };
            if (getBoxFileIdsTask != null)
            {
                tasks.Add(getBoxFileIdsTask);
            }
            if (getSharepointFileIdsTask != null)
            {
                tasks.Add(getSharepointFileIdsTask);
            }

            await Task.WhenAll(tasks.ToArray());

            // Checked again because the lookups can be slow; stale results never overwrite a newer
            // request.
            if (thisRequestId != _requestId)
                return;

            // Reading Result does not block here, since WhenAll has already completed every task.
            DocIdsInStoredFts = new HashSet<string>(getDocIdsWithinStoredFtsDb.Result);
            BoxIdsSet = getBoxFileIdsTask != null ? new HashSet<string>(getBoxFileIdsTask.Result) : null;
            SharepointIdsSet = getSharepointFileIdsTask != null ? new HashSet<string>(getSharepointFileIdsTask.Result) : null;

            OnFilterEventChanged?.Invoke();
        }

        /// <summary>
        /// Picks the id set by the sheet's provider. Box and SharePoint sheets match by CdeFileId
        /// in that provider's set, or in the local index when the provider is unavailable. All
        /// other sheets match by UUID in the local index.
        /// </summary>
        private bool MatchByContentFilter(Sheet sheet)
        {
            // A blank request passes every sheet.
            if (string.IsNullOrWhiteSpace(StringRequest))
            {
                return true;
            }

            if (sheet == null)
            {
                return false;
            }
            switch (sheet.CdeProvider)
            {
                case CDELink.ProviderBox:
                    var fileId = sheet.CdeFileId;
                    // When offline or the integration is off, the Box file id is looked up in the
                    // local index instead.
                    if (!IsBoxCdeAvailable) // check if stored fts has this entry
                    {
                        if (DocIdsInStoredFts is null)
                        {
                            return false;
                        }

                        return DocIdsInStoredFts.Contains(fileId);
                    }

                    if (BoxIdsSet is null)
                    {
                        return false;
                    }
                    return BoxIdsSet.Contains(fileId);

                case CDELink.ProviderSharePoint:
                    fileId = sheet.CdeFileId;

                    // Same fallback to the local index for SharePoint files.
                    if (!IsSharepointCdeAvailable) // check if stored fts has this entry
                    {
                        if (DocIdsInStoredFts is null)
                        {
                            return false;
                        }

                        return DocIdsInStoredFts.Contains(fileId);
                    }

                    if(SharepointIdsSet is null)
                    {
                        return false;
                    }
                    return SharepointIdsSet.Contains(fileId);

                default:
                    var uuid = sheet.UUID;

                    if (DocIdsInStoredFts is null)
                    {
                        return false;
                    }
                    return DocIdsInStoredFts.Contains(uuid);
            }
        }

        /// <summary>
        /// A name or description match passes on its own; content matching is tried only when it is
        /// enabled.
        /// </summary>
        public bool PassFilter(Sheet sheet, string sheetDescription)
        {
            if (PassFilterByName(sheet.Name(), sheetDescription))
                return true;

            if (!FilterByContentEnabled)
                return false;

            return MatchByContentFilter(sheet);
        }

        public bool PassFilterByName(string name, string sheetDescription)
        {
            // An empty or unset request passes every name without reaching the regex.
            if (string.IsNullOrEmpty(StringRequest))
            {
                return true;
            }

            // The name is checked first; a null description is skipped rather than matched.
            if (wildcardRegex.IsMatch(name))
            {
                return true;
            }

            if (sheetDescription != null && wildcardRegex.IsMatch(sheetDescription))
            {
                return true;
            }

            return false;
        }
    }
}
