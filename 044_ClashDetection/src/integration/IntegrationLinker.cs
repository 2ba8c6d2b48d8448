/*
 * Links a set of integrations one after another. LinkIntegrations stores the flag set and an
 * optional finish callback, then TryLinkNextIntegration takes the first remaining flag in the
 * fixed order Procore, Box, Forge, Sharepoint, Asite and clears it from the set. It then creates
 * that flag's task and hooks TryLinkNextIntegration to the task's OnComplete, so each finished
 * task starts the next. When no flags remain, none of the five known bits is set, or no task
 * exists for a flag, the finish step runs the custom action or else shows the integration list
 * screen.
 */
using application.logic;
using aux;
using System;
using integration.procore;
using integration.box;
using integration.forge;
using integration.sharepoint;
using integration.asite;

namespace integration
{
    public class IntegrationLinker
    {
        private IIntegrationLinkTask currentTask;
        private IntegrationFlags integrationsLeftToLink;

        private Action customOnFinishAction;

        public void LinkIntegrations(IntegrationFlags integrations, Action customOnFinishAction = null)
        {
            integrationsLeftToLink = integrations;
            this.customOnFinishAction = customOnFinishAction;

            TryLinkNextIntegration();
        }

        private void TryLinkNextIntegration()
        {
            if (integrationsLeftToLink == IntegrationFlags.None)
            {
                HandleAllIntegrationsLinked();
                return;
            }

            // Short-circuit evaluation starts only the first set flag on each call, and the others
            // wait for the next OnComplete. Example: for Box|Asite, Box starts now and Asite
            // starts when Box completes.
            bool success = TryLinkIntegration(IntegrationFlags.Procore)
                           || TryLinkIntegration(IntegrationFlags.Box)
                           || TryLinkIntegration(IntegrationFlags.Forge)
                           || TryLinkIntegration(IntegrationFlags.Sharepoint)
                           || TryLinkIntegration(IntegrationFlags.Asite);

            // Reached when the set still has bits but none of the five known flags. Finishing here
            // ends the chain instead of leaving it waiting forever.
            if (!success)
            {
                HandleAllIntegrationsLinked();
            }
        }

        private void HandleAllIntegrationsLinked()
        {
            if (customOnFinishAction != null)
            {
                customOnFinishAction();
                // The action is cleared after it runs, so it fires at most once per
                // LinkIntegrations call. A later finish falls back to showing the list screen.
                customOnFinishAction = null;
            }
            else
            {
                Singleton<IntegrationListScreen>.Instance.Show();
            }
        }

        private bool TryLinkIntegration(IntegrationFlags singleFlag)
        {
            // All bits of singleFlag must be set. The XOR then clears exactly those bits, so the
            // same flag is never started twice.
            if ((integrationsLeftToLink & singleFlag) == singleFlag)
            {
                integrationsLeftToLink ^= singleFlag;
                StartLinkingIntegration(singleFlag);
                return true;
            }

            return false;
        }

        private void StartLinkingIntegration(IntegrationFlags singleFlag)
        {
            // The previous task's handler is removed so a late OnComplete from it cannot start
            // another step.
            if (currentTask != null)
            {
                currentTask.OnComplete -= TryLinkNextIntegration;
            }

            currentTask = GetIntegrationLinkTask(singleFlag);

            if (currentTask == null)
            {
                HandleAllIntegrationsLinked();
                return;
            }

            // The handler is attached before Run so that a task which completes inside Run still
            // advances the chain.
            currentTask.OnComplete += TryLinkNextIntegration;
            currentTask.Run();
        }

        private IIntegrationLinkTask GetIntegrationLinkTask(IntegrationFlags singleFlag)
        {
            switch (singleFlag)
            {
                case IntegrationFlags.Procore:
                    return new ProcoreIntegrationLinkTask();

                case IntegrationFlags.Box:
                    return new BoxIntegrationLinkTask();

                case IntegrationFlags.Forge:
                    return new ForgeIntegrationLinkTask();

                case IntegrationFlags.Sharepoint:
                    return new SharepointIntegrationLinkTask();

                case IntegrationFlags.Asite:
                    return new AsiteIntegrationLinkTask();

                default:
                    return null;
            }
        }
    }
}
