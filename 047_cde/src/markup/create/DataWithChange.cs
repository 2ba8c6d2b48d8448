/*
 * Pairs a value with a flag saying whether it changed; as a struct it is copied on assignment.
 */
namespace markup.create
{
    public struct DataWithChange<T>
    {
        public T    data;
        public bool changed;
    }
}
