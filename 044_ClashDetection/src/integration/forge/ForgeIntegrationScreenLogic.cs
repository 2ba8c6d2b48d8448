/*
 * Keeps the Forge integration screen in step with the features state, and wraps Forge hub and
 * project requests as loaders. The logic object subscribes once, when it is constructed, and calls
 * Enter or Exit only when the state calls for a visibility the view does not already have. The
 * loaders turn each Forge callback into a LoadResult that the screen's handlers read.
 */
using System;
using System.Collections.Generic;
using static amazon.lib.Forge;
using application.logic;
using aux;
using loader;
using ralveto;
using Project = amazon.lib.Forge.Project;

namespace integration.forge
{
    public class ForgeIntegrationScreenLogic
    {
        //members
        private ForgeIntegrationScreen view => Singleton<ForgeIntegrationScreen>.Instance;
        private bool isViewExist => Singleton<ForgeIntegrationScreen>.IsInstantiated();

        // public
        // constructor
        public ForgeIntegrationScreenLogic()
        {
            Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
        }

        // internal
        private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            // Message boxes and modal boxes open over the screen without hiding or reopening it.
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
                return;

            bool isViewVisible = isViewExist && !view.IsMinimized;
            bool show = to == ScreensEnum.FORGE_INTEGRATION_SCREEN;

            // Example: the state becomes FORGE_INTEGRATION_SCREEN while the view is already shown,
            // as it is when Enter sets that state. Both flags are true and nothing happens. A view
            // that has not been instantiated counts as hidden.
            if (show == isViewVisible)
                return;

            if (show)
                view.Enter();
            else
                view.Exit();
        }
    }

    public class ForgeHubsLoader : ILoader<LoadResult<List<Hub>>>
    {
        public void Load(Action<LoadResult<List<Hub>>> loadHandler)
        {
            ForgeHelper.RequestHubs((result, hubAnswer) =>
            {
                // A null answer yields null data. The result still carries the status, and the
                // screen checks that status first.
                loadHandler?.Invoke(new LoadResult<List<Hub>>(hubAnswer?.hubs, result));
            });
        }
    }

    public class ForgeProjectsLoader : ILoader<LoadResult<List<Project>>>
    {
        private string hubId;
        public ForgeProjectsLoader(string hubId)
        {
            this.hubId = hubId;
        }

        public void Load(Action<LoadResult<List<Project>>> loadHandler)
        {
            ForgeHelper.RequestProjects(hubId, (result, projectAnswer) =>
            {
                loadHandler?.Invoke(new LoadResult<List<Project>>(projectAnswer?.projects, result));
            });
        }
    }
}
