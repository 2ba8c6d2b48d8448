/*
 * Carries one tumbler entry: localizable caption, tooltip and a value of type T.
 */
namespace ui6
{
    public struct TumblerRefreshData<T>
    {
        public string localizableCaption;
        public string localizableTooltip;
        public T value;
    }
}
