/*
 * Project sharing screen whose Controller opens the project's members page in a browser when
 * navigation targets the screen while it is hidden. From Start the screen is registered with
 * Input2 as main logic, and while it is visible it matches incoming input against its triggers.
 */
using System.Collections.Generic;
using vim;
using ralveto;
using application;
using application.logic;
using aux;
using input2;
using static UIHelperShared;
using UnityEngine;

namespace ui5
{
    public sealed class ShareProjectScreen2 : EditProjectScreen, IToggleConsumer
    {
        private IEnumerable<TriggerData> hotkeys;
        
        protected override void Start()
        {
            base.Start();
            ScreenState = ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN;
            
            LSingleton<Input2>.Instance.RegisterMainLogic(this);
            hotkeys = GetTriggers();
        }
        
        #region Input2 Consumer
        void IConsumer.Consume(IReusableData inputData)
        {
            // After the hotkeys are tried, ConsumeAllData is called whether or not one of them
            // matched.
            Strategy.Consume(inputData, hotkeys);
            inputData.ConsumeAllData();
        }

        void IConsumer.Fill(Input2Log log)
        {
            log.Add(UnityHelpersShared.FullName(this));
            global::UIHelperShared.Fill(log, hotkeys, true);
        }
        
        bool IToggleConsumer.IsActive => IsVisible;
        #endregion

        public sealed class Controller : BaseController
        {
            protected override EditProjectScreen View => Singleton<ShareProjectScreen2>.Instance;

            protected override bool IsViewInstantiated => Singleton<ShareProjectScreen2>.IsInstantiated();

            public Controller() : base(ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN)
            { }

            protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
            {
                // Only a transition into this screen while it is hidden opens the URL, so repeated
                // state changes while it is visible do not reopen the page.
                if (to == ScreenState && !View.IsVisible) //show screen
                {
                    OpenShareUrl();
                }

                base.ProcessStateChanging(from, to);
            }

            protected override bool NeedUpdateStateHistory(ScreensEnum from, ScreensEnum to)
            {
                // Any transition that does not start from this screen updates the history; for
                // transitions leaving this screen the base decides.
                return from != ScreenState || base.NeedUpdateStateHistory(from, to);
            }

            private static void OpenShareUrl()
            {
                var snapshotElement = vim.UserInfo.CurrentUser;
                var projectUrl = WebHelper.GetProjectBaseUrl(snapshotElement.ServerRegion, LoadedProject.Instance);
                // The members path is appended to the region-specific project URL, and the result
                // is wrapped in a workspace redirect for the current user.
                UnityHelpersShared.OpenURL(WebHelper.GenerateWorkspaceRedirectUrl(snapshotElement, projectUrl + "/members"));
            }
        }
    }
}
