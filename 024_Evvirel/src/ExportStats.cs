/*
 * Collects timing and throughput figures for a long export run and writes them to the log. init
 * resets the counters and stopwatch and derives a progress step from the expected item count. step
 * is called as items are processed and logs a progress line when enough items or time have built
 * up. UpdateTiming adds elapsed time to a per-subject total, and finish forces a last progress
 * line before printing the totals. All state is static, so only one run can be tracked at a time.
 */
using System;

namespace Evvirel
{
    internal static class ExportStats
    {
        internal enum Subject
        {
            Props = 0,
            Mats = 1,
            Meshes = 2,
            MeshesTriangles = 3,
            MeshesPoints = 4,
            MeshesLines = 5
        }

        static int _num;
        static int _last_n;
        static int _step;
        private static System.Diagnostics.Stopwatch _sw = new System.Diagnostics.Stopwatch();
        static readonly long[] _timings = new long[Enum.GetValues(typeof(Subject)).Length];
        static long _tot_time;
        internal static long num_modelitems;         // число объектов модели
        internal static long num_modelitems_with_mesh; // число объектов с геометрией

        public static long TimeStamp { get { return _sw.ElapsedMilliseconds; } }

        public static void UpdateTiming(Subject subj, long startTimestamp)
        {
            long duration = TimeStamp - startTimestamp;
            _timings[(int)subj] += duration;
        }

        internal static void init(int max_step)
        {
            Array.Clear(_timings, 0, _timings.Length);
            _tot_time = 0;
            _num = _last_n = 0;
            // Example: max_step 1000 gives a step of 50 items. Anything under 20 gives 0, which is
            // raised to 1 so the range division in step never divides by zero.
            _step = max_step/20; // шаг = длина ссылочного массива / 20
            if (_step == 0)
                _step = 1;
            _sw.Restart();
        }

        static string GetTotalElapsedTime(Subject subj)
        {
            return ralveto.Utils.MillisecToString(_timings[(int)subj]);
        }

        static string GetOtherTotalElapsedTime()
        {
            // Other is the logged total minus the Props, Mats and Meshes buckets; the triangle,
            // point and line buckets are not subtracted.
            long used = _timings[(int)Subject.Meshes]
                        + _timings[(int)Subject.Props]
                        + _timings[(int)Subject.Mats];
            long other = _tot_time - used;
            return ralveto.Utils.MillisecToString(other);
        }

        internal static void finish()
        {
            // Passing -1 forces a final progress line, so the last interval is added to _tot_time
            // before Other is computed.
            step(-1);
            amazon.lib.Log.Write("Timings:");
            amazon.lib.Log.Write("  Props : {0}", GetTotalElapsedTime(Subject.Props));
            amazon.lib.Log.Write("  Mats  : {0}", GetTotalElapsedTime(Subject.Mats));

            string s = string.Format("  Mesh  : {0} / {1} (triangles)", GetTotalElapsedTime(Subject.Meshes), GetTotalElapsedTime(Subject.MeshesTriangles));
            if (_timings[(int)Subject.MeshesPoints] > 0)
                s += string.Format(" / {0} (point)", GetTotalElapsedTime(Subject.MeshesPoints));
            if (_timings[(int)Subject.MeshesLines] > 0)
                s += string.Format(" / {0} (lines)", GetTotalElapsedTime(Subject.MeshesLines));
            amazon.lib.Log.Write(s);

            amazon.lib.Log.Write("  Other : {0}", GetOtherTotalElapsedTime());

            amazon.lib.Log.Write("  {0} of {1} items", num_modelitems_with_mesh, num_modelitems);
        }

        internal static void step(int n)
        {
            if (n > 0)
                _num += n;
            long first_step_ms = 30000, second_step_ms = 20000;
            long ms = _sw.ElapsedMilliseconds;

            // Logs in four cases: 30 s have passed since the last log; the run is finishing (n ==
            // -1); this is the first call after init; or more than _step new items arrived within
            // 20 s. _step is 0 before init, so nothing is logged until init runs.
            if (_step > 0 && (ms > first_step_ms || n == -1 || _last_n == 0 || ((_num - _last_n) > _step && ms < second_step_ms)))
            {
                _tot_time += ms;
                // This is the rate since the last log; for example, 600 new items in 12000 ms
                // gives 50/s. avg divides all items by the summed logged time.
                long items_per_sec = ms == 0 ? 0 : (1000L * (_num - _last_n)) / ms;
                long avg = _tot_time == 0 ? 0 : (1000L * _num) / _tot_time;
                _last_n = _num;
                amazon.lib.Log.Write("range : {0}, {1}/s, avg:{2}/s", (_last_n + 1) / _step, ralveto.Utils.ShortNum(items_per_sec), ralveto.Utils.ShortNum(avg));
                // Restarting here makes ms in the next call measure only the interval since this
                // log, which is why _tot_time has to accumulate each interval.
                _sw.Restart();
                GC.Collect();
            }
        }
    }
}
