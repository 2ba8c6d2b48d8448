/*
 * Holds one export call's arguments with a callback that receives the serialized reply. Exit
 * merges any user info found in the log-directory state file into the result, logs the outcome,
 * sends the reply through answer and then shuts down the WPF application.
 */
using System;
using ralveto;
using amazon.lib;
using Utils = ralveto.Utils;

namespace DorviLin
{
    struct ExportRequest
    {
        public vim.ExportHandlerArgs args;
        public Action<byte[]> answer;
        public ProgressAsyncInterface progress;
        public AppCadMirrorClient appCad;

        public void ExitOk()
        {
            Exit(Result.ok, "", null);
        }

        public void Exit(Result result, string error_message, string user_message)
        {
            var state = new vimexp.ExportStateFile(Utils.MakeLogDirPath());
            if (!String.IsNullOrEmpty(state.user_info))
            {
                // A non-empty user info in the state file turns an ok result into user_error; any
                // other result is kept as given.
                if (result == Result.ok)
                    result = Result.user_error;
                Log.Write($"state.userInfo = '{state.user_info}'");
                vimexp.ExportStateFile.Delete(Utils.MakeLogDirPath());
            }
            var text = $"Exit: res={result}";
            if (! String.IsNullOrEmpty(error_message))
                text += " error=" + error_message;
            if (!String.IsNullOrEmpty(user_message))
                text += " user_info=" + user_message;

            Log.Write(text);

            // The reply's user_message is the state-file info, then the caller's message on a new
            // line, trimmed: "A" and "B" give "A\nB".
            answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs
            {
                res = (int)result,
                error_message = error_message,
                user_message = ((state.user_info ?? "") + (String.IsNullOrEmpty(user_message) ? "" : "\n" + user_message)).Trim()
            }));

            System.Windows.Application.Current.Shutdown();
        }
    }
}
