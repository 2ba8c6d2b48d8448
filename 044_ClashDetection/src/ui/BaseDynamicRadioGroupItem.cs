/*
 * Runs the base release and then hands the item back to the object pool.
 */
using ui.common;
namespace ui
{
    public abstract class BaseDynamicRadioGroupItem<DataType> : BaseRadioGroupItem<DataType>
    {
        public override void Release()
        {
            base.Release();
            ObjectPoolExtensions.Recycle<BaseDynamicRadioGroupItem<DataType>>(this, true);
        }
    }
}
