/*
 * Row field that shows a single icon image.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui6.tableView
{
    public class FieldIcon : TableViewRowFieldBaseMono
    {
        [SerializeField] private Image icon;

        public Sprite Icon 
        {
            get => icon.sprite; 
            // Assigning null hides the icon's GameObject, and any sprite shows it again.
            set 
            {
                icon.sprite = value;
                SetIsIconVisible(value != null);
            }
        }

        public void SetIsIconVisible(bool value)
        {
            icon.gameObject.SetActive(value);
        }
    }
}
