/*
 * Checkbox-column cell for a loader row; it only sets its height and keeps its width.
 */
using ui6;
using UnityEngine;

namespace V50
{
    public class ObjectsTreeLoaderViewCheckbox : BaseView5
    {
        public void SetHeight(int elemHeight)
        {
            thisContainer.sizeDelta = new Vector2(thisContainer.sizeDelta.x, elemHeight);
        }
    }
}
