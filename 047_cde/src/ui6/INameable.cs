/*
 * Lets callers assign a name string to an object.
 */
namespace ui6
{
    public interface INameable
    {
        void SetName(string name);
    }
    
}
