/*
 * Sends trace output through an SLogTraceListener into log files named by a two-part pattern.
 */
using Evvirel;
using DorviLin;

namespace Beldelin
{
    class Logging
    {
        public static void InitializeTraceListener()
        {
            SLogTraceListener traceListner = new SLogTraceListener();
            ralveto.Utils.LogHelper.InitializeLog("sketchup", null, traceListner, null, null, "{0}_{1}.log");
        }
    }
}
