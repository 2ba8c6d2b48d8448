/*
 * Empty base that joins BaseInfoField with the single and common field interfaces.
 */
namespace info;

public abstract class SingleInfoField<TData> : BaseInfoField<TData>, ISingleInfoField, ICommonInfoField
{

}
