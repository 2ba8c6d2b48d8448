/*
 * Column presenter keyed by eHeaderType that takes its caption and tooltip text from
 * ClashResultsColumnsHelper's per-type tables.
 */
namespace ClashDetection.ResultsPanel
{
    public class ResultsPanelHeaderPresenter : HeaderPresenter<eHeaderType>
    {
        public ResultsPanelHeaderPresenter(HeaderData<eHeaderType> data, eHeaderType type, Header prefab) : base(data, type, prefab)
        {
        }

        protected override string GetTooltipCaption()
        {
            return ClashResultsColumnsHelper.GetTooltipCaption(Type);
        }

        protected override string GetColumnName()
        {
            return ClashResultsColumnsHelper.GetCaption(Type);
        }
    }
}
