/*
 * Starts Rhino logging with an SLogTraceListener for trace output and log files named by pattern
 * {0}_{1}.log.
 */
using static ralveto.Utils;

namespace DorviLin
{
    internal class Logging
    {
        public static void InitializeTraceListener()
        {
            SLogTraceListener near_tarce_log = new SLogTraceListener();
            LogHelper.InitializeLog("Rhino", null, near_tarce_log, null, null, "{0}_{1}.log");

        }
    }
}
