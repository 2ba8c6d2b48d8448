/*
 * Lists value kinds; None is first, so it is the default zero value.
 */
namespace GarveNia.SheetWindow.Info
{
    public enum EType
    {
        None,
        String,
        Integer
    }
}
