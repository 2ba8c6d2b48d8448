/*
 * Provides a shared IApplicationConfig whose GetCadLocation passes the CAD id to
 * ralveto.Utils.RegGetCadLocation and returns its result.
 */
namespace Evvirel.Config
{
    public class RegistryApplicationConfig : IApplicationConfig
    {
        public static RegistryApplicationConfig Instance { get; } = new RegistryApplicationConfig();

        public string GetCadLocation(string cadFullId)
        {
            return ralveto.Utils.RegGetCadLocation(cadFullId);
        }

    }
}
