// Written from its callers: a mode of a window (search sets, preset editor) that is activated when
// set and closed when replaced.
namespace SSet
{
    public interface IMode
    {
        void Activate();

        void Close();
    }
}
