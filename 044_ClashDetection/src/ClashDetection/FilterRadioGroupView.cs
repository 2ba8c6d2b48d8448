/*
 * View for one radio group: a title label and a holder that item views spawn under. The height is
 * serialized so presenters can read it from the prefab.
 */
using UnityEngine;
using ui6;

namespace ClashDetection
{
    public class FilterRadioGroupView : MonoBehaviour
    {
        [SerializeField]
        public float height;

        [SerializeField]
        private ZText titleLabel;
        [SerializeField]
        private RectTransform itemsHolder;

        public void SetTitle(string title)
        {
            titleLabel.text = title;
        }

        public FilterRadioGroupItem SpawnItemView(FilterRadioGroupItem prefab)
        {
            var item = prefab.Spawn(itemsHolder);
            return item;
        }
    }
}
