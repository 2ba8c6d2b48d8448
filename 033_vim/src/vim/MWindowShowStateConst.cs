// Written from its callers (018's Program.Main): the Win32 ShowWindow show states the programs pass to
// user32's ShowWindow.
namespace vim
{
    public enum MWindowShowStateConst
    {
        SW_HIDE = 0,
    }
}
