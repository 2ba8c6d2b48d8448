/*
 * Runnable integration link step that raises OnComplete when it finishes.
 */
using System;

namespace integration
{
    public interface IIntegrationLinkTask
    {
        event Action OnComplete;

        void Run();
    }
}
