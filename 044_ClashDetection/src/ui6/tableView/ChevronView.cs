/*
 * Switches a chevron Image between a down sprite and an up sprite; a missing Image makes
 * RefreshView a no-op.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui6.tableView
{
    public class ChevronView : MonoBehaviour
    {
        [SerializeField] Image chevronView;
        [SerializeField] Sprite chevronDownSpr;
        [SerializeField] Sprite chevronUpSpr;

        public void RefreshView(bool useDownSprite)
        {
          if(chevronView == null)
                return;

          // ColumnHeaderViewBase passes its sorted-ascending flag here, so an ascending sort shows
          // the down sprite.
          chevronView.sprite = useDownSprite ? chevronDownSpr : chevronUpSpr;
        }
    }
}
