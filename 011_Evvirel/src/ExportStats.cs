/*
 * Holds export progress state: init sets a reporting step of max_step/20, at least 1 (init(50)
 * gives 2), and starts a stopwatch.
 */
using System.Diagnostics;

namespace Evvirel
{
    static class ExportStats
    {
        static int _step = 0;

        internal static Stopwatch _sw;

        internal static void init(int max_step)
        {
            _step = max_step / 20;
            if (_step == 0)
            {
                _step = 1;
            }

            _sw = Stopwatch.StartNew();
        }
    }
}
