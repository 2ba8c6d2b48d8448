/*
 * Creates a DorviLin.SLogTraceListener and passes it to LogHelper.InitializeLog with a fixed log
 * name and a null second argument.
 */
using amazon;
using DorviLin;
using System.Windows;
using static ralveto.Utils;

namespace Evvirel
{
    class Logging
    {
        public static void InitializeTraceListener()
        {
            DorviLin.SLogTraceListener trLog = new DorviLin.SLogTraceListener();
            LogHelper.InitializeLog("Vectorworks", null, trLog);
        }
    }
}
