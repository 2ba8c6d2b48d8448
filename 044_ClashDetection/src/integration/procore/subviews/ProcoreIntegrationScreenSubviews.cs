/*
 * Serializable panel blocks for the Procore integration screen, arranged as a small state
 * hierarchy. ViewBlock only shows or hides its container. LoadableViewBlock adds loading and error
 * holders and switches between hidden, loading, idle and error. SelectableLoadableViewBlock shows
 * its combo box only when idle, and ConnectBlock shows its connect button only when idle. Each
 * override calls its base first and then adjusts its own elements, so the deeper classes build on
 * the holder states set above them.
 */
using UnityEngine;
using UnityEngine.UI;

namespace integration.procore.subviews
{
    [System.Serializable]
    public class ModesBlock : ViewBlock
    {
        [Header("Modes::Elements")]
        [SerializeField] public ui5.ButtonToggle5 coordinationIssueCheck;
        [SerializeField] public ui5.ButtonToggle5 documentsCheck;
        [SerializeField] private CanvasGroup group;

        public override void SetIdle()
        {
            base.SetIdle();
            group.interactable = true;
        }

        public void SetPassive()
        {
            // The block is shown the same way as idle, but its group is made non-interactive, so
            // the toggles are visible yet cannot be changed.
            base.SetIdle();
            group.interactable = false;
        }
    }

    [System.Serializable]
    public class SuccessBlock : ViewBlock
    {
        [Header("Success::Elements")]
        [SerializeField] public Button continueBtn;
    }

    [System.Serializable]
    public class ConnectBlock : LoadableViewBlock
    {
        [Header("Connect::Elements")]
        [SerializeField] public Button connectBtn;
        [SerializeField] public Button retryBtn;
        [SerializeField] public ZText connectBtnText;

        public override void SetHidden()
        {
            base.SetHidden();
            // The connect button is visible only in the idle state. Hidden, loading and error all
            // turn it off.
            connectBtn.gameObject.SetActive(false);
        }

        public override void SetLoading()
        {
            base.SetLoading();
            connectBtn.gameObject.SetActive(false);
        }

        public override void SetIdle()
        {
            base.SetIdle();
            connectBtn.gameObject.SetActive(true);
        }

        public override void SetError()
        {
            base.SetError();
            connectBtn.gameObject.SetActive(false);
        }
    }

    [System.Serializable]
    public class OrganizationsBlock : SelectableLoadableViewBlock
    {
        [Header("Organization::Elements")]
        [SerializeField] public OrganizationComboBox comboBox;
    }

    [System.Serializable]
    public class ProjectsBlock : SelectableLoadableViewBlock
    {
        [Header("Project::Elements")]
        [SerializeField] public ProjectComboBox comboBox;
    }

    [System.Serializable]
    public class SelectableLoadableViewBlock : LoadableViewBlock
    {
        [Header("Selectable::Holders")]
        [SerializeField] private GameObject comboBoxContainer;

        public override void SetHidden()
        {
            base.SetHidden();
            // The combo box appears only in the idle state, so the user cannot choose while a list
            // is loading or after a load has failed.
            comboBoxContainer.SetActive(false);
        }

        public override void SetLoading()
        {
            base.SetLoading();
            comboBoxContainer.SetActive(false);
        }

        public override void SetIdle()
        {
            base.SetIdle();
            comboBoxContainer.SetActive(true);
        }

        public override void SetError()
        {
            base.SetError();
            comboBoxContainer.SetActive(false);
        }
    }

    [System.Serializable]
    public class LoadableViewBlock : ViewBlock
    {
        [Header("Loadable::Holders")]
        [SerializeField] private GameObject loadingBlockContainer;
        [SerializeField] private GameObject errorContainer;
        
        [Header("Loadable::Elements")]
        [SerializeField] private ui5.RawImageAnimation loadingAnim;
        [SerializeField] public ZText errorLabel;
        
        public override void SetHidden()
        {
            base.SetHidden();
            loadingBlockContainer.SetActive(false);
            errorContainer.SetActive(false);
            loadingAnim.Stop();
        }

        public virtual void SetLoading()
        {
            // This calls ViewBlock.SetIdle, which only shows the outer container. Calling an
            // overridden SetIdle instead would switch off the loading holder that the next lines
            // turn on.
            base.SetIdle();
            loadingBlockContainer.SetActive(true);
            errorContainer.SetActive(false);
            loadingAnim.Play();
        }

        public override void SetIdle()
        {
            base.SetIdle();
            loadingBlockContainer.SetActive(false);
            errorContainer.SetActive(false);
            loadingAnim.Stop();
        }

        public virtual void SetError()
        {
            // As in SetLoading, only the outer container is shown. The error holder then replaces
            // the loading holder, and the animation stops.
            base.SetIdle();
            loadingBlockContainer.SetActive(false);
            errorContainer.SetActive(true);
            loadingAnim.Stop();
        }
    }

    [System.Serializable]
    public class ViewBlock
    {
        [Header("Base::Holders")]
        [SerializeField] private GameObject container;

        public virtual void SetHidden()
        {
            // Hiding the container hides the whole block. Subclasses also reset their own holders
            // so that the next state starts from a known layout.
            container.SetActive(false);
        }

        public virtual void SetIdle()
        {
            container.SetActive(true);
        }
    }
}
