/*
 * Binds the generic category create data to the concrete stamp types.
 */
using ui6;

public class StampCategoryPresenterCreateDataSpecific : StampCategoryPresenterCreateData<StampsCategory, StampTypePresenterSpecific, StampType>
{
    
}
