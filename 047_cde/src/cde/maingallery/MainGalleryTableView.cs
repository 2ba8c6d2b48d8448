/*
 * Unity component that hosts the gallery list. It supplies the row prefabs to table presenters and
 * forwards list commands to a CustomHeightListBuilder5. The builder is active only while the view
 * is marked visible and has received data, with the two flags combined in Start through
 * AllTrueProps.
 */
using aux;
using UnityEngine;

namespace cde.maingallery
{
    public class MainGalleryTableView : MonoBehaviour, IMainGalleryTablePrefabs
    {
        [SerializeField]
        private MainGalleryNameItem nameItemPrefab;

        [SerializeField]
        private MainGalleryPropertyItem propItemPrefab;

        [SerializeField]
        private ui6.CustomHeightListBuilder5 listBuilder;

        MainGalleryNameItem IMainGalleryTablePrefabs.Name => nameItemPrefab;
        MainGalleryPropertyItem IMainGalleryTablePrefabs.Prop => propItemPrefab;

        public UnityEngine.UI.ScrollRect ScrollView => listBuilder.scrollView;

        private EventedProperty<bool> isVisibleProp = new EventedProperty<bool>();
        private EventedProperty<bool> hasDataProp = new EventedProperty<bool>();
        private AllTrueProps isListActiveProp;

        private void Start()
        {
            isListActiveProp = new AllTrueProps(isVisibleProp, hasDataProp);
            // The handler is set and also called at once, so the builder's active state matches
            // the flags from the start.
            TypeHelperShared.SetHandlerAndCall(isListActiveProp, value =>
            {
                listBuilder.IsActive = value;
            });

            // Pools for both prefabs start with one instance each.
            nameItemPrefab.CreatePool(1);
            propItemPrefab.CreatePool(1);
        }

        public void Refresh(ui6.IElementsHolderCustom elementsHolder)
        {
            listBuilder.LinkList(elementsHolder);
            // In this class hasDataProp only ever becomes true; ReleaseList does not reset it.
            hasDataProp.Value = true;
        }

        public void SetListDirty()
        {
            listBuilder.SetDirty();
        }

        public void ReleaseList()
        {
            listBuilder.Release();
        }

        public void SetVisible(bool visible)
        {
            isVisibleProp.Value = visible;
        }

        public void FocusOnElement(IMainGalleryRowPresenter presenter)
        {
            // Scrolls the list to the given row with offset 0 and all three options off.
            listBuilder.FocusOnElem(presenter, 0f, false, false, false);
        }
    }
}
