/*
 * Collects serializable UI blocks for the Forge integration screen, each switching its own
 * GameObjects between visibility states. The base block only hides or shows its container, and
 * loadable blocks add loading and error states. Each subclass calls the base state first and then
 * toggles its own extra element. Hub and project blocks add a combo box that is shown only when
 * idle, the connect block does the same with its connect button, and the success block only
 * exposes a continue button.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using amazon.lib;
using ui5;

namespace integration.forge.subviews
{
  public class ForgeIntegrationScreenSubviews
  {
    [Serializable]
    public class ViewBlock
    {
      [Header("Base::Holders")]
      [SerializeField]
      GameObject container;

      public virtual void SetHidden() { container.SetActive(false); }
      public virtual void SetIdle() { container.SetActive(true); }
    }

    [Serializable]
    public class LoadableViewBlock : ViewBlock
    {
      [Header("Loadable::Holders")]
      [SerializeField] GameObject loadingBlockContainer;
      [SerializeField] GameObject errorContainer;

      [Header("Loadable::Elements")] 
      [SerializeField] RawImageAnimation loadingAnim;
      [SerializeField] public ZText errorLabel;
      
      /// <summary>
      /// The loading animation is stopped in every state except loading, so it runs only while the
      /// loading block is visible.
      /// </summary>
      public override void SetHidden()
      {
        base.SetHidden();
        loadingBlockContainer.SetActive(false);
        errorContainer.SetActive(false);
        loadingAnim.Stop();
      }

      public virtual void SetLoading()
      {
        // Here base.SetIdle is ViewBlock's version, so it only shows the container. It does not
        // run the overridden idle steps that would show a combo box or connect button.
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
        base.SetIdle();
        loadingBlockContainer.SetActive(false);
        errorContainer.SetActive(true);
        loadingAnim.Stop();
      }
    }

    [Serializable]
    public class SelectableLoadableViewBlock : LoadableViewBlock
    {
      [Header("Selectable::Holders")]
      [SerializeField]
      GameObject comboBoxContainer;

      public override void SetHidden()
      {
        base.SetHidden();
        comboBoxContainer.SetActive(false);
      }

      public override void SetLoading()
      {
        base.SetLoading();
        comboBoxContainer.SetActive(false);
      }

      /// <summary>
      /// The combo box is shown only in the idle state and is turned off in the hidden, loading and
      /// error states.
      /// </summary>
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

    [Serializable]
    public class ConnectBlock : LoadableViewBlock
    {
      [Header("Connect::Elements")]
      [SerializeField] public Button connectBtn;
      /// <summary>
      /// None of the state methods here switch retryBtn.
      /// </summary>
      [SerializeField] public Button retryBtn;
      [SerializeField] public ZText connectBtnText;

      public override void SetHidden()
      {
        base.SetHidden();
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
        // Only the idle state shows the connect button; the loading, error and hidden states hide
        // it.
        connectBtn.gameObject.SetActive(true);
      }

      public override void SetError()
      {
        base.SetError();
        connectBtn.gameObject.SetActive(false);
      }
    }

    [Serializable]
    public class HubBlock : SelectableLoadableViewBlock
    {
      [Header("Hub::Elements")]
      [SerializeField] public HubComboBox comboBox;
    }

    [Serializable]
    public class ProjectsBlock : SelectableLoadableViewBlock
    {
      [Header("Project::Elements")]
      [SerializeField] public ProjectComboBox comboBox;
    }

    [Serializable]
    public class SuccessBlock : ViewBlock
    {
      [Header("Success::Elements")]
      [SerializeField] public Button continueBtn;
    }
  }
}
