// Written from its callers: a stamp category (recent, copied, or a project one) as the stamp lists show it.
// (StampsListBuilder and StampCategoryPresenter take it as their category data: it is a category list.)
public interface IGeneralCategoryData : ICategoryDataForList<IStampDataForList>
{
}
