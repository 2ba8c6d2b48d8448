/*
 * Draws one home folder entry and turns its button input into plain events. A presenter calls the
 * Show overload that matches a concrete model. That overload fills the name and integration labels
 * through the shared interface and sets the icon from the serialized config. Start wires clicks,
 * double clicks and the detach button, and each is re-raised as an event with no arguments.
 * Listeners therefore learn what happened but not which item it happened to, so they must keep
 * that link themselves. SetSelected only switches the highlight background.
 */
using System;
using ui6;
using UnityEngine;
using UnityEngine.UI;


namespace cde.homefolder
{
    public class HomeFolderItem : BaseView5, IClickable, IDoubleClickable
    {
        /// <summary>
        /// Holds one icon sprite per integration, and each Show overload reads exactly one of them,
        /// so every integration needs its own sprite assigned in the inspector.
        /// </summary>
        [Serializable]
        public class IntegrationIconConfig
        {
            [SerializeField] public Sprite procore;
            [SerializeField] public Sprite box;
            [SerializeField] public Sprite forge;
            [SerializeField] public Sprite sharepoint;
            [SerializeField] public Sprite asite;
        }


        /// <summary>
        /// Row height that HomeFolderItemPresenter reads from the prefab and passes to its base as
        /// the item size.
        /// </summary>
        [SerializeField] public float height;
        [SerializeField] private IntegrationIconConfig integrationViewConfig;

        [SerializeField] private DoubleClickButton thisDCButton;
        [SerializeField] private GameObject selectedBG;
        [SerializeField] private ZText folderNameLabel;
        [SerializeField] private Image integrationImage;
        [SerializeField] private ZText integrationNameLabel;
        [SerializeField] private Button detachBtn;


        public event Action OnClick;
        public event Action OnDoubleClick;
        public event Action OnDetachClick;


        // ##  life cycle  #############################################################################################

        public void Start()
        {
            // Listeners are added once in Start and not removed in this class, so they last as
            // long as this component.
            thisDCButton.onClick.AddListener(HandleClick);
            thisDCButton.onDoubleClick.AddListener(HandleDoubleClick);
            detachBtn.onClick.AddListener(HandleDetachBtnClick);
        }


        // ##  public  #################################################################################################

        public void Show(HomeFolderProcoreItemModel model)
        {
            UpdateLabels(model);
            integrationImage.sprite = integrationViewConfig.procore;
        }

        public void Show(HomeFolderBoxItemModel model)
        {
            UpdateLabels(model);
            integrationImage.sprite = integrationViewConfig.box;
        }
        
        public void Show(HomeFolderForgeItemModel model)
        {
            UpdateLabels(model);
            integrationImage.sprite = integrationViewConfig.forge;
        }
        
        public void Show(HomeFolderSharepointItemModel model)
        {
            UpdateLabels(model);
            integrationImage.sprite = integrationViewConfig.sharepoint;
        }

        public void Show(HomeFolderAsiteItemModel model)
        {
            UpdateLabels(model);
            integrationImage.sprite = integrationViewConfig.asite;
        }

        public void SetSelected(bool value)
        {
            selectedBG.SetActive(value);
        }




        // ##  private  ################################################################################################

        private void UpdateLabels(IHomeFolderItemModel model)
        {
            // Both labels come from the interface, so every Show overload shares this step and
            // differs only in the icon it sets.
            folderNameLabel.text = model.Title;
            integrationNameLabel.text = model.IntegrationTitle;
        }


        private void HandleClick()
        {
            OnClick?.Invoke();
        }

        private void HandleDoubleClick()
        {
            OnDoubleClick?.Invoke();
        }

        private void HandleDetachBtnClick()
        {
            OnDetachClick?.Invoke();
        }
    }
}
