/*
 * Sets up logging by registering an SLogTraceListener with LogHelper under the file prefix
 * "navisworks".
 */
using amazon.lib;
using DorviLin;
using static ralveto.Utils;

namespace Evvirel
{
    internal class Logging
    {
        public static void InitializeTraceListener()
        {
            var logTraceListener = new SLogTraceListener();

            var filePrefix = "navisworks";
            LogHelper.InitializeLog(filePrefix, null, logTraceListener);
        }


    }
}
