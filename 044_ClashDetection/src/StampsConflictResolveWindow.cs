/*
 * Base for MonoBehaviour windows that asynchronously return a stamp preset conflict choice, given
 * a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

public abstract class StampsConflictResolveWindow : MonoBehaviour
{
    public abstract Task<ui6.ConflictResolve.ResolveWindowResult> ResolveConflict(StampsPresetConflictData conflictData, CancellationToken cancellationToken);
}
