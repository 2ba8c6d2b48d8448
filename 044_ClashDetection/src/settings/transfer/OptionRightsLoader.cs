/*
 * Adapts TransferSettings.RequestShow to the ILoader interface, asking for transfer rights of the
 * given source against the target list.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using loader;
using ralveto;

namespace settings.transfer
{
    public class OptionRightsLoader : ILoader<List<TransferSettings.Responce>>
    {
        private readonly ProjectReference sourceProjectReference;
        private readonly List<string> targetProjectsUuids;

        public OptionRightsLoader(ProjectReference sourceProjectReference, List<string> targetProjectsUuids)
        {
            this.sourceProjectReference = sourceProjectReference;
            this.targetProjectsUuids = targetProjectsUuids;
        }

        public void Load(Action<List<TransferSettings.Responce>> loadHandler)
        {
            // The result flag from the request is dropped; only the response list reaches the
            // handler.
            TransferSettings.RequestShow(sourceProjectReference, targetProjectsUuids, (result, responces) => { loadHandler(responces); });
        }
    }
}
