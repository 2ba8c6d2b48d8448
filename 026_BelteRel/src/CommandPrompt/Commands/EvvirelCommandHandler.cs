using System;
using System.CommandLine.Invocation;
using System.Threading.Tasks;

namespace BelteRel.CommandPrompt.Commands;

/// <summary>
/// Adapts a sync or async delegate to ICommandHandler. Exactly one of the two handles is set,
/// depending on which constructor was used.
/// </summary>
public class EvvirelCommandHandler : ICommandHandler
    {
        private readonly Func<InvocationContext, Task> _asyncHandle;
        private readonly Action<InvocationContext> _syncHandle;

        public EvvirelCommandHandler(
            Func<InvocationContext, Task> handle)
        {
            _asyncHandle = handle ?? throw new ArgumentNullException(nameof(handle));
        }

        public EvvirelCommandHandler(
            Action<InvocationContext> handle)
        {
            _syncHandle = handle ?? throw new ArgumentNullException(nameof(handle));
        }

        public int Invoke(InvocationContext context)
        {
            if(_syncHandle != null)
            {
                _syncHandle(context);
                return context.ExitCode;
            }

            return SyncUsingAsync(context);
        }

        /// <summary>
        /// Blocks on the async path so synchronous callers still get an exit code.
        /// </summary>
        private int SyncUsingAsync(InvocationContext context)
        {
            var task = InvokeAsync(context);
            return task.GetAwaiter().GetResult();
        }

        public async Task<int> InvokeAsync(InvocationContext context)
        {
            // If the constructor which takes a synchronous delegate (Action) has been used, not the async delegate (Func)
            // then jump directly back to the synchronous Invoke.
            if (_syncHandle != null)
            {
                return Invoke(context);
            }

            // Typed as object so the runtime checks below can tell a Task<int> apart from a plain
            // Task. Task<int> must be tested first, because it is also a Task.
            object result = _asyncHandle(context);
            if (result is Task<int> hasReturnCodeTask) // the delegate's return type may be Task<int> .. then return the task result here
            {
                return await hasReturnCodeTask;
            }
            else if (result is Task task) // Or it may be Task ..
            {
                await task;

                // in that case, we assume the InvocationContext's ExitCode has the latest status code
                return context.ExitCode;
            }
            else if (result is int unwrappedResultCode) // Or it may be an int being returned from the async method.
            {
                return unwrappedResultCode;
            }
            else // Or any other object being returned...
            {
                // in that case, we assume the InvocationContext's ExitCode has the latest status code
                return context.ExitCode;
            }
        }
    }
