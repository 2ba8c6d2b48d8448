/*
 * Abstract component contract for importing a list of marker presets asynchronously with
 * cancellation.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using vim;

public abstract class StampsImporterBase : MonoBehaviour
{
    public abstract Task ImportPresets(List<MarkerPreset> presets, CancellationToken cancellationToken);
}
