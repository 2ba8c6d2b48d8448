/*
 * Master app client whose Instance property returns the object itself.
 */
using DorviLin;

namespace ExportToIFC.Settings;

public class DorviLinMaster : AppMasterClient
{
    public DorviLinMaster(AppConfig config) : base(config) {
        Instance = this;
    }

    public DorviLinMaster Instance { get; }
}
