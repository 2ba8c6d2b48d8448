/*
 * Base for editable single-value fields. It sends the change-access question to an injected
 * IAccessChecker and turns the selection background off.
 */
namespace info;

public abstract class SingleEditInfoField<TData, TEditData, TEditResult> : BaseEditInfoField<TData, TEditData, TEditResult>, ISingleInfoField, ICommonInfoField
{
    private readonly IAccessChecker accessChecker;

    protected SingleEditInfoField(IAccessChecker accessChecker)
    {
        this.accessChecker = accessChecker;
    }

    protected override bool HasChangeAccess()
    {
        // Nothing is cached here, so each call reaches the checker.
        return accessChecker.HasAccess();
    }

    protected override bool ShowSelectionBackground() => false;
}
