/*
 * Reports progress while 3D views are exported. Init counts the View3D elements in the document
 * and in every document TraverseLinkDocs visits, then starts a timer. Each Tick advances the count
 * and pushes the fraction done to the progress helper. Before Init, Tick only counts, because the
 * helper is still null.
 */
using Autodesk.Revit.DB;
using System;
using System.Diagnostics;
using System.Linq;

namespace GarveNia.Sheets.PlansExport {

    /// <summary>
    /// Shows progress of exporting 3D views
    /// </summary>
    class ProgressViewsInfo {
        const long ProgressTime = 15000;
        Stopwatch _stopwatch;
        ralveto.Utils.ProgressHelper _progressHelper;
        int _current, _viewsCount;
        long _startTm;

        /// <summary>
        /// Integer percent: 3 of 12 views gives 25.
        /// </summary>
        int Percent => 100 * _current / _viewsCount;
        public void Init(Document document, ralveto.Utils.ProgressHelper ph) {
            _progressHelper = ph;
            using (var _ = new ralveto.Utils.LogStopwatch("getting views count")) {
                CommonUtils.TraverseLinkDocs(document, Transform.Identity, (d, tr) => {
                    var collector3d = new FilteredElementCollector(d)
                        .OfClass(typeof(View3D));
                    // The count adds up across the main and linked documents.
                    _viewsCount += collector3d.Count();
                    return true;
                });
                _.ExtInfo = $"({_viewsCount} found)";
            }
            _stopwatch = Stopwatch.StartNew();
            _startTm = _stopwatch.ElapsedMilliseconds;
        }

        public void Tick(string message) {
            ++_current;
            if (_progressHelper == null || _viewsCount <= 0)
                return;
            // The percent is added to the message only after more than 15 seconds have passed
            // since Init.
            var t = _stopwatch.ElapsedMilliseconds - _startTm > ProgressTime ?
                message + $" ({Percent}%)" :
                message;
            var progress = new ralveto.Utils.ProgressHelper(t);
            // The fraction is always set, but a null message passes no child progress helper.
            _progressHelper.SetValue(1f *_current / _viewsCount, message != null ? progress : null);
        }

    }


}
