// Written for the build: CrashInfo.ErrorReport, which RevisionControl's bug-report path calls and no file of
// the tree declares. It sends the report through the error service ralveto.ExceptionSubmit uses (Sentry);
// the caller only moves its log and journal markers on when the report went out.
using System;
using ralveto;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        partial class CrashInfo
        {
            /// <summary>Sends the report now; NotSupported where this runtime has no error service, Err when sending threw.</summary>
            public static ResultInfo ErrorReport(string title, string text, Exception e)
            {
                if (!ExceptionSubmit.IsSentrySupported())
                    return new ResultInfo(Result.NotSupported, "error reports are not sent from this runtime");
                try
                {
                    ExceptionSubmit.Send(title, text, "Clouder");
                    return ResultInfo.Ok;
                }
                catch (Exception ex)
                {
                    Log.Write("ErrorReport failed ({0}): {1}", e?.GetType().Name, ex.Message);
                    return new ResultInfo(Result.Err, ex.Message, ex);
                }
            }
        }
    }
}
