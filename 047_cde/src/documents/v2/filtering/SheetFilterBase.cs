/*
 * Abstract base for a filter over Sheet objects. Subclasses decide PassFilter and Clear and raise
 * OnChanged through DispatchOnChangeEvent. By default a filter is inactive and reports no filter
 * mode.
 */
using ralveto;
namespace documents.v2.filtering
{
    using static ralveto.Project;

    public abstract class SheetFilterBase
    {
        public bool IsStaticFilter;
        public abstract bool PassFilter(Sheet sheet);
        public abstract void Clear();
        public virtual bool IsActive => false;
        public event System.Action OnChanged;

        public virtual FilterModeEnum? TryGetFilterMode()
        {
            return null;
        }

        public virtual void Reset()
        {
            // does nothing
        }

        protected void DispatchOnChangeEvent()
        {
            OnChanged?.Invoke();
        }
    }
}
