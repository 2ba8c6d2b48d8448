// Written from their callers: a marker interface for single-value info fields.
namespace info
{
    // Written from its callers: marks an info field that shows one value (SingleInfoField, SingleEditInfoField).
    public interface ISingleInfoField
    {
    }
}
