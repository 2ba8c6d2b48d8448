/*
 * Gives read-only access to an object's attached data of type DATA.
 */
namespace ui6
{
    public interface IHasData<DATA>
    {
        DATA data { get; }
    }
}
