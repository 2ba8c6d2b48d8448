/*
 * Procore screen mode with a title format, activation pair and a programmatic action-button click.
 */
using UnityEngine;
namespace integration.procore
{
    public interface IProcoreIntegrationScreenMode
    {
        string GetTitleFormat();

        void ImitateActionBtnClick();
        
        void Activate();
        void Deactivate();
    }
}
