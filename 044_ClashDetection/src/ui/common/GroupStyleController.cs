/*
 * A StyleController that first applies its own normal, hover or passive style and then passes the
 * same state to every listed GroupStyleControllerElement. Several elements thus change their
 * colours together with one interactive area.
 */
namespace ui.common
{
    using System.Collections.Generic;
    using UnityEngine;

    public class GroupStyleController : StyleController
    {
        [SerializeField]
        private List<GroupStyleControllerElement> dependencies;

        protected override void SetNormalStyle()
        {
            base.SetNormalStyle();
            // The base style is applied first, then each dependant in list order.
            foreach (GroupStyleControllerElement element in dependencies)
            {
                element.SetNormalStyle();
            }
        }

        protected override void SetHoverStyle()
        {
            base.SetHoverStyle();
            foreach (GroupStyleControllerElement element in dependencies)
            {
                element.SetHoverStyle();
            }
        }

        protected override void SetPassiveStyle()
        {
            base.SetPassiveStyle();
            foreach (GroupStyleControllerElement element in dependencies)
            {
                element.SetPassiveStyle();
            }
        }
    }
}
