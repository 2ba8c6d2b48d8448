/*
 * Unity view for the picker header: a serialized row height and a title label whose text
 * SetCaption sets.
 */
using UnityEngine;
using aux;
using ui6;

namespace issue.sorting
{
    public class SortingOptionsPickerHeader6 : BaseView5, ISortingOptionsPickerHeader
    {
        /// <summary>
        /// Read through Height by the header presenter to size the row.
        /// </summary>
        [SerializeField]
        private float height;
        [SerializeField]
        private ZText titleLabel;

        public float Height => height;

        public void SetCaption(string caption)
        {
            titleLabel.text = caption;
        }
    }
}
