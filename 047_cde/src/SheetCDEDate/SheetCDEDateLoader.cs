/*
 * Keeps, for each project sheet linked to a CDE file, that file's modification date as the CDE
 * reports it, and fetches missing dates one request at a time on a Unity coroutine. RefreshAll and
 * RefreshSome rebuild entries through ResetSheetData and then start RunRoutine. RunRoutine picks a
 * sheet that has not been requested, passes its link's FileId to the CDE's folder date request,
 * and waits for the callback. HandleFolderLoaded stores the result and fills dates for every
 * tracked sheet whose file id appears in the reply, so one request can serve many sheets. A
 * request token discards replies that arrive after a refresh or clear, and dirty flags fold data
 * and status changes into OnChanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using aux;
using loader;
using UnityEngine;
using UnityEngine.Pool;
using ralveto;

namespace SheetCDEDate
{
    public class Loader
    {
        public static Loader Instance => LSingleton<Loader>.Instance;

        private enum LoaderStatus
        {
            IS_LOADING,
            ERROR,
            OFFLINE,
            DONE
        }

        public event Action OnChanged;

        /// <summary>
        /// True from the start of RunRoutine until it ends by itself; when a routine is stopped,
        /// StartRequestCoroutine replaces the reference at once.
        /// </summary>
        public bool IsUpdateRunning => requestCoroutine != null;

        /// <summary>
        /// Holds only sheets for which ResetSheetData found both a CDE link and a CDE type; for any
        /// other sheet GetCdeDate_UTC returns null.
        /// </summary>
        private Dictionary<Project.Sheet, Data> sheet2data;

        /// <summary>
        /// Identifies the request in flight. RunRoutine sets a new object per request, and
        /// HandleFolderLoaded drops any reply whose object differs by reference, so nulling this
        /// field turns a pending reply stale.
        /// </summary>
        private object currentRequestToken;

        /// <summary>
        /// Dirty flags, set wherever data or status changes and consumed together by
        /// CallChangeEventIFHaveChanges.
        /// </summary>
        private bool changedStatus;
        private bool changedData;
        private LoaderStatus currentStatus;
        /// <summary>
        /// Reset to default by ClearOnProjectClose_Silent, so GetTimeSinceLastRefreshedAll then
        /// measures from DateTime.MinValue and returns a very large span.
        /// </summary>
        private DateTime lastRequestedAllDates;


        private GameObject coroutineGameObject;
        private DummyCoroutineHolder dummycoroutineMonobeh;
        private Coroutine requestCoroutine;


        /// <summary>
        /// Returns null for a null sheet or an untracked one. Otherwise the order of checks is: a
        /// stored date, then the stored request result mapped to a status and user text, then,
        /// while the sheet has no result yet, the overall loader status.
        /// </summary>
        public Date? GetCdeDate_UTC(Project.Sheet document)
        {
            if (document == null)
            {
                return null;
            }

            DateTime? resDtime = null;
            OtherDateStatus otherDateStatus;
            string errorString = null;

            if (sheet2data.TryGetValue(document, out var data))
            {
                if (data.resultDate_UTC != null)
                {
                    resDtime = data.resultDate_UTC.Value;
                    otherDateStatus = OtherDateStatus.ERROR;
                }
                else if (data.requestResult != null)
                {
                    switch (data.requestResult.Value)
                    {
                        case CdeResult.UNKNOWN_ERROR:
                            otherDateStatus = OtherDateStatus.ERROR;
                            errorString = string.Format(UserText.UnexpectedErrorFormat, "x02u6nk9");
                            break;
                        // SUCCESS without a date means the reply held no date for this sheet's own
                        // file id; otherwise FillSheetDatesFromRequest would have set a date or
                        // replaced the result.
                        case CdeResult.SUCCESS:
                            otherDateStatus = OtherDateStatus.ERROR;
                            errorString = UserText.UnexpectedErrorSimple;
                            break;
                        case CdeResult.OFFLINE:
                            otherDateStatus = OtherDateStatus.OFFLINE;
                            break;
                        case CdeResult.NO_ACCESS:
                            otherDateStatus = OtherDateStatus.ERROR;
                            errorString = UserText.CDEFileNotFound;
                            break;
                        case CdeResult.SERVER_ERROR:
                            otherDateStatus = OtherDateStatus.ERROR;
                            errorString = UserText.NetworkErrorSimple;
                            break;
                        case CdeResult.SHEET_BODY_NULL:
                            otherDateStatus = OtherDateStatus.ERROR;
                            errorString = string.Format(UserText.UnexpectedErrorFormat, "x0nll22");
                            break;
                        case CdeResult.NO_LOGIN:
                            otherDateStatus = OtherDateStatus.ERROR;
                            errorString = CdeHelper.GetNotLoggedInText(data.cde);
                            break;
                        default:
                            otherDateStatus = OtherDateStatus.ERROR;
                            errorString = string.Format(UserText.UnexpectedErrorFormat, "x07df54");
                            Debug.LogError(string.Format("Exception unknown status: {0}", data.requestResult.Value));
                            break;
                    }
                }
                else
                {
                    // No date and no result means the sheet is still waiting, so its status
                    // follows the loader. Anything other than loading or offline, such as ERROR
                    // after a server error stopped the loop, shows as an unexpected error.
                    switch (currentStatus)
                    {
                        case LoaderStatus.IS_LOADING:
                            otherDateStatus = OtherDateStatus.IS_LOADING;
                            break;
                        case LoaderStatus.OFFLINE:
                            otherDateStatus = OtherDateStatus.OFFLINE;
                            break;
                        default:
                            otherDateStatus = OtherDateStatus.ERROR;
                            errorString = string.Format(UserText.UnexpectedErrorFormat, "x033354");
                            break;
                    }
                }

                return new Date
                {
                    cde = data.cde,
                    dateCdeModified = resDtime,
                    otherCdeStatus = otherDateStatus,
                    errorString = errorString,
                };
            }
            else
            {
                return null;
            }
        }


        public Loader()
        {
            sheet2data = new Dictionary<Project.Sheet, Data>();
            currentStatus = LoaderStatus.DONE;
        }

        /// <summary>
        /// Forgets every entry and the pending request without raising OnChanged itself or stopping
        /// the coroutine; the nulled token makes a pending reply stale, which ends RunRoutine.
        /// </summary>
        public void ClearOnProjectClose_Silent()
        {
            lastRequestedAllDates = default;
            currentRequestToken = null;
            sheet2data.Clear();
        }


        public TimeSpan GetTimeSinceLastRefreshedAll()
        {
            return DateTime.Now - lastRequestedAllDates;
        }

        public void RefreshAll()
        {
            this.lastRequestedAllDates = DateTime.Now;
            // Reports a change when entries existed before clearing, so listeners learn of
            // removals even if no sheet is added back.
            changedData = sheet2data.Any();
            // Drops the in-flight request, because its reply will no longer match the token.
            currentRequestToken = null;
            sheet2data.Clear();
            using (SheetsHelper.GetSheetsPooled(out var mainSheets))
            {
                foreach (var sheet in mainSheets)
                {
                    ResetSheetData(sheet);
                }
            }

            // Always restarts, stopping any running routine so the fresh entries are requested
            // from the beginning.
            StartRequestCoroutine();
        }

        /// <summary>
        /// Resets only the given sheets and keeps the others' results. A routine still waiting on a
        /// request is left running; if that request is handled, its loop picks up the reset sheets
        /// through GetNextSheetToRequest, because fresh entries are unrequested.
        /// </summary>
        public void RefreshSome(IEnumerable<Project.Sheet> someSheets)
        {
            foreach (var sheet in someSheets)
            {
                ResetSheetData(sheet);
            }

            if (currentRequestToken == null)
            {
                StartRequestCoroutine();
            }
        }


        /// <summary>
        /// A sheet with both a link and a recognised CDE gets a fresh Data, which discards any
        /// earlier date or result so the sheet is fetched again. Otherwise the sheet's entry is
        /// removed, and a change is noted only if an entry existed.
        /// </summary>
        private void ResetSheetData(Project.Sheet sheet)
        {
            var cdeLink = SheetsHelper.GetCdeLink(sheet);

            ICde cde = null;
            if (cdeLink != null)
            {
                cde = CdeHelper.GetCdeType(cdeLink);
            }

            if (cde != null && cdeLink != null)
            {
                changedData = true;
                sheet2data[sheet] = new Data(GeneralHelper.CreateNN(cdeLink).Value, GeneralHelper.CreateNN(cde).Value);
            }
            else
            {
                changedData |= sheet2data.Remove(sheet);
            }
        }

        /// <summary>
        /// Stops any running routine first, so at most one RunRoutine drives requests.
        /// </summary>
        private void StartRequestCoroutine()
        {
            if (coroutineGameObject == null)
            {
                coroutineGameObject = new GameObject("LoaderAllSheetDates coroutineHolder");
                dummycoroutineMonobeh = coroutineGameObject.AddComponent<DummyCoroutineHolder>();
            }

            if (requestCoroutine != null)
            {
                dummycoroutineMonobeh.StopCoroutine(requestCoroutine);
            }

            requestCoroutine = dummycoroutineMonobeh.StartCoroutine(RunRoutine());
        }


        /// <summary>
        /// Loops until no sheet is left to request or HandleFolderLoaded returns false, raising
        /// OnChanged after each step when something changed. After a stop on an error the loader
        /// keeps its ERROR or OFFLINE status, and sheets not yet requested wait for the next
        /// refresh.
        /// </summary>
        private IEnumerator RunRoutine()
        {
            var continueRequests = true;

            while (continueRequests)
            {
                Project.Sheet nextSheetToRequest = GetNextSheetToRequest();

                if (nextSheetToRequest != null)
                {
                    SetCurrentStatus(LoaderStatus.IS_LOADING);

                    var data = sheet2data[nextSheetToRequest];
                    changedData = true;
                    // Marked before the request, so GetNextSheetToRequest cannot pick this sheet
                    // again even if the reply fails.
                    data.SetIsRequested();
                    var localRequestToken = new object();
                    currentRequestToken = localRequestToken;

                    // Cleared by the callback; if the CDE calls back synchronously, the per-frame
                    // wait below is skipped.
                    var activeRequest = true;
                    data.cde.nn.RequestLoadModifiedDateForFilesInFolder(
                        data.cdeLink.nn.FileId,
                        (res, fileid2Date) =>
                        {
                            activeRequest = false;
                            continueRequests = HandleFolderLoaded(localRequestToken, data, res, fileid2Date);
                        });

                    while (activeRequest)
                    {
                        yield return null;
                    }
                }
                else
                {
                    continueRequests = false;
                    SetCurrentStatus(LoaderStatus.DONE);
                }

                CallChangeEventIFHaveChanges();
            }

            // Reached only when the loop ends on its own.
            requestCoroutine = null;
        }


        private void SetCurrentStatus(LoaderStatus status)
        {
            if (this.currentStatus != status)
            {
                this.currentStatus = status;
                changedStatus = true;
            }
        }

        /// <summary>
        /// Returns whether RunRoutine should go on. A reply with a stale token is dropped without
        /// touching any entry.
        /// </summary>
        private bool HandleFolderLoaded(object token, Data sheetData, ResultInfo result, Dictionary<string, DateTime?> fileid2date)
        {
            if (token != currentRequestToken)
            {
                return false;
            }

            currentRequestToken = null;

            // The second argument tells the converter whether a date map came back.
            var crResult = Helper.Convert2CdeResult(result.res, fileid2date != null);
            sheetData.SetCDERequestResult(crResult);

            var requestHandled = false;

            switch (crResult)
            {
                case CdeResult.UNKNOWN_ERROR:
                case CdeResult.SUCCESS:
                case CdeResult.NO_ACCESS:
                case CdeResult.SHEET_BODY_NULL:
                    requestHandled = true;
                    break;

                // Every entry using the same CDE is marked requested with NO_LOGIN, so none of
                // them is queried again until it is refreshed.
                case CdeResult.NO_LOGIN:
                    foreach (var d in sheet2data.Values)
                    {
                        if (d.cde.nn != sheetData.cde.nn)
                        {
                            continue;
                        }

                        changedData = true;
                        d.SetIsRequested();
                        d.SetCDERequestResult(CdeResult.NO_LOGIN);
                    }

                    requestHandled = true;
                    break;


                // Server error and offline change the loader status and leave requestHandled
                // false, which stops RunRoutine.
                case CdeResult.SERVER_ERROR:
                    SetCurrentStatus(LoaderStatus.ERROR);
                    break;

                case CdeResult.OFFLINE:
                    SetCurrentStatus(LoaderStatus.OFFLINE);
                    break;
            }

            // Dates are taken from any handled reply, error results included; a null or empty map
            // fills nothing.
            if (requestHandled)
            {
                var countFilled = FillSheetDatesFromRequest(fileid2date);
                changedData |= countFilled > 0;
            }
            else if (currentStatus is LoaderStatus.IS_LOADING or LoaderStatus.DONE)
            {
                Debug.LogError($"Exception: unexpected status {this.currentStatus}");
                SetCurrentStatus(LoaderStatus.ERROR);
            }

            CallChangeEventIFHaveChanges();

            return requestHandled;
        }

        /// <summary>
        /// The flags are cleared before the invoke, so changes a handler makes are reported at the
        /// next check.
        /// </summary>
        private void CallChangeEventIFHaveChanges()
        {
            if (this.changedData || this.changedStatus)
            {
                changedData = false;
                changedStatus = false;
                this.OnChanged?.Invoke();
            }
        }

        /// <summary>
        /// Fills every tracked sheet that has no date and whose link's FileId is a key of the map,
        /// and counts each one. Example: for a map with "a" dated and "b" null, sheets linking to
        /// "a" and "b" get a date and UNKNOWN_ERROR respectively, and the method returns 2.
        /// </summary>
        private int FillSheetDatesFromRequest(Dictionary<string, DateTime?> fileid2date)
        {
            var filledCount = 0;
            if (fileid2date != null && fileid2date.Any())
            {
                foreach (var sheet in sheet2data.Keys)
                {
                    var data = sheet2data[sheet];
                    if (data.resultDate_UTC == null &&
                        fileid2date.TryGetValue(data.cdeLink.nn.FileId, out var date))
                    {
                        // Marked requested, so a sheet filled from another sheet's folder reply
                        // never needs its own request.
                        data.SetIsRequested();
                        if (date != null)
                        {
                            data.SetResultCdeDate(TypeHelperShared.ConvertUnspecifiedUtc_To_Utc(date.Value));
                        }
                        else
                        {
                            data.SetCDERequestResult(CdeResult.UNKNOWN_ERROR);
                        }

                        filledCount++;
                    }
                }
            }

            return filledCount;
        }

        /// <summary>
        /// Returns the first entry, in dictionary enumeration order, that is neither requested nor
        /// dated, or null when none is left, which ends RunRoutine.
        /// </summary>
        private Project.Sheet GetNextSheetToRequest()
        {
            Project.Sheet nextSheetToRequest = null;
            foreach (var sheet in sheet2data.Keys)
            {
                var data = sheet2data[sheet];
                if (!data.isRequested && data.resultDate_UTC == null)
                {
                    nextSheetToRequest = sheet;
                    break;
                }
            }

            return nextSheetToRequest;
        }
    }


    /// <summary>
    /// Per-sheet state. The link and CDE are fixed at creation, while the flag, result and date are
    /// set as requests progress; a refresh replaces the whole object rather than resetting it.
    /// </summary>
    class Data
    {
        public readonly NN<Project.CDELink> cdeLink;
        public readonly NN<ICde> cde;

        public bool isRequested { get; private set; }
        public loader.CdeResult? requestResult { get; private set; }

        public DateTime? resultDate_UTC { get; private set; }

        public Data(NN<Project.CDELink> cdeLinkNN, NN<ICde> cdeNN)
        {
            cdeLink = cdeLinkNN;
            cde = cdeNN;
        }


        public void SetIsRequested()
        {
            isRequested = true;
        }

        public void SetCDERequestResult(loader.CdeResult result)
        {
            requestResult = result;
        }

        public void SetResultCdeDate(DateTime? resultDate_UTC)
        {
            this.resultDate_UTC = resultDate_UTC;
        }
    }
}
