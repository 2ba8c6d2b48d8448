// Written for the build: Step20/Step35 turn the hub's app type of a connected CAD (AppConfig.type) into the
// HostApp id the export code works with. Both enums name the same programs, so the id is found by name.
using System;
using DorviLin;
using vim;

namespace Scheduler.Library;

public static class Converters
{
    public static HostApp.Id HostAppId(AppType type) =>
        Enum.TryParse(type.ToString(), true, out HostApp.Id id) ? id : HostApp.Id.Unknown;
}
