// Written for the build: DorviLin.Converters, which the task editor (034) and the share GUI (042) call to turn a
// connected CAD's hub app type (AppConfig.type) into the HostApp id the export code works with, and back.
// Both enums name the same programs, so a value is matched through the names it goes by.
using System;
using System.Linq;
using vim;

namespace DorviLin
{
    public static class Converters
    {
        public static HostApp.Id HostAppId(AppType type) => Match(type, HostApp.Id.Unknown);

        public static AppType ConvertToAppType(HostApp.Id id) => Match(id, AppType.Unknown);

        private static TTo Match<TFrom, TTo>(TFrom value, TTo fallback) where TFrom : struct, Enum where TTo : struct, Enum
        {
            foreach (var name in Enum.GetNames(typeof(TFrom)).Where(n => ((TFrom)Enum.Parse(typeof(TFrom), n)).Equals(value)))
            {
                if (Enum.TryParse(name, true, out TTo result))
                    return result;
            }
            return fallback;
        }
    }
}
