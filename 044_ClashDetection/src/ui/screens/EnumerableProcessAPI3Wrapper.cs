/*
 * Wraps an IEnumerable<float> as an EnumerableProcess for the progress screen. The constructor
 * sets the process, whether it can be aborted and its texts. GetRoutine turns each yielded value
 * into Progress, one frame at a time, and Dispose reports completion to the finish callback. User
 * decisions go to the supplied handler when there is one, and the process then continues;
 * otherwise the base handling applies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using @async;
using UnityEngine;

namespace ui.screens
{
	internal sealed class EnumerableProcessAPI3Wrapper : EnumerableProcess
	{
		/// <summary>
		/// Optional; when it is null, ApplyUserDecision falls back to the base handling.
		/// </summary>
		private readonly Action<UserDecisionEnum> OnUserMadeDecisionHandler;

		public EnumerableProcessAPI3Wrapper(
            IEnumerable<float> process,
			Action<UserDecisionEnum> errorHandler,
            Action<IEnumerableProcess> finishAction,
            bool isCloseButtonEnabled = true,
			string information = "",
			string operation = ""
        ) {
            OnProcessHasFinished = finishAction;
			OnUserMadeDecisionHandler = errorHandler;

            IsAbortable = isCloseButtonEnabled;
            Operation = operation;
            Details = information;
            Process = process;
        }
    
        private event Action<IEnumerableProcess> OnProcessHasFinished;
        protected override IEnumerator GetRoutine()
        {
            var routine = base.GetRoutine();
            while (routine.MoveNext()) {
                // Each value of the base routine is unboxed as a float, so the underlying
                // enumerable has to yield floats.
                Progress = (float)routine.Current;
                yield return new WaitForEndOfFrame();
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            
            // The finish callback runs only after base.Dispose has completed.
            OnProcessHasFinished?.Invoke(this);
        }

        protected override void ApplyUserDecision(UserDecisionEnum decision)
        {
            if (OnUserMadeDecisionHandler != null)
            {
	            OnUserMadeDecisionHandler.Invoke(decision);
				// After the handler has dealt with the decision, the process is resumed instead of
				// being passed to the base handling.
				Continue();
			}
            else
            {
                base.ApplyUserDecision(decision);
            }
        }
    }
}
