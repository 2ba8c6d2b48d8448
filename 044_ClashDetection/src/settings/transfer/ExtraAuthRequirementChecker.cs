/*
 * Asks the app to refresh the user's licenses as soon as an instance is constructed, then reports
 * through the callback whether extra authentication is needed. The request runs asynchronously and
 * its outcome is only logged. Cancel drops the callback, so a result that arrives later is
 * discarded.
 */
using System;
using System.Threading.Tasks;
using amazon.lib;
using licenses;
using loader;
using UnityEngine;
using vim.AppOp;

namespace settings.transfer
{
    public class ExtraAuthRequirementChecker : ICancelable
    {
        private Action<bool> callback;

        public ExtraAuthRequirementChecker(Action<bool> callback)
        {
            this.callback = callback;
            RequestLicensesAsync().HandleExceptions();
        }

        private async Task RequestLicensesAsync()
        {
            var resultInfo = await Exec.App<ResultInfo>("Request licenses", RevisionControl.UpdateUserLicensesAsync, RevisionControl.ProcessAsyncExceptionInfo);
            // The code waits for the UI synchronization context here, so the Unity logging and the
            // callback below run there.
            await AsyncUtil.SynchronizationContextUI;
            var name = nameof(RevisionControl.UpdateUserLicensesAsync);
            if (resultInfo.IsOk)
            {
                Debug.Log($"{name} SUCCESSFULLY ended");
            }
            else
            {
                Debug.Log($"{name} FAILED, result: {resultInfo}");
            }

            // The flag is read whether or not the license refresh succeeded. A failed refresh
            // still reports the current state.
            var result = LicensesHelper.DoesAuthenticationNeed;
            callback?.Invoke(result);
        }

        public void Cancel()
        {
            callback = null;
        }
    }
}
