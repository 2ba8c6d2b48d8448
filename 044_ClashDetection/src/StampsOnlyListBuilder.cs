
/// <summary>
/// Implemets list with Stamps and Categories
/// </summary>
public class StampsOnlyListBuilder : StampsListBuilder<StampCategoryPresenterSpecific, StampsCategory, StampTypePresenterSpecific, StampType>
{
    
}
