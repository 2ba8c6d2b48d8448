/*
 * Base for fields that edit a stamp template. It holds the template (mainData) and its optional
 * parent (parentData), guards edits with a StampTemplateInfoAccessChecker, and always reports
 * data.
 */
namespace info;

public abstract class StampTemplateEditInfoField<TData, TEditData, TEditResult> : SingleEditInfoField<TData, TEditData, TEditResult>
{
    protected readonly vim.MarkerPreset mainData;
    protected readonly vim.MarkerPreset parentData;

    protected StampTemplateEditInfoField(vim.MarkerPreset mainData, vim.MarkerPreset parentData = null) : base(new StampTemplateInfoAccessChecker())
    {
        this.mainData = mainData;
        this.parentData = parentData;
        // Init runs after both presets are stored.
        Init();
    }

    public override bool HasData => true;
}
