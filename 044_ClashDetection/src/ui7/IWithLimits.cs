// Written from its callers: a value range (a slider's minimum and maximum).
namespace ui7
{
    public interface IWithLimits<T>
    {
        T MinValue { get; }
        T MaxValue { get; }
    }
}
