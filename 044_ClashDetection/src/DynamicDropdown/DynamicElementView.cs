/*
 * View that returns its game object to ObjectPool on recycle, changing its parent.
 */
using ui6;

namespace DynamicDropdown
{

    public class DynamicElementView : BaseView5
    {
        protected sealed override bool ChangeParentOnRecycle => true;

        public override void CallRecycle() => ObjectPool.Recycle(GAME_OBJ, ChangeParentOnRecycle);
    }
}
