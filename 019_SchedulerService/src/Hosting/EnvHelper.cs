/*
 * Resolves the process environment as a group and name pair and caches the first result in a
 * static field, so later calls return it until SetEnv replaces it. SetEnv also writes the same
 * values back to the environment variables that GetEnv reads.
 */
using System.Web;

namespace Scheduler.Service.Hosting;

public class Env
{
    public Env(string group, string name)
    {
        Group = group;
        Name = name;
    }

    public string Group { get; init; }
    public string Name { get; init; }

    public override string ToString()
    {
        // Produces the dotted form that GetEnv parses from DOTNET_ENVIRONMENT, for example
        // Production.Local; SetEnv writes this form back there.
        return Group + "." + Name;
    }
}

public static class EnvHelper
{
    public static readonly Env ProductionLocal = new Env("Production", "Local");
    public static readonly Env DevelopmentLocal = new Env("Development", "Local");
    public static readonly Env UnitTests = new Env("Development", "Tests");

    public const string Development = "Development";
    public const string Production = "Production";
    private static Env _env;

    public static Env GetEnv(Env env = null)
    {
        // Once a value is cached, the env argument is ignored; it only supplies fallbacks on the
        // first call that resolves.
        if (_env != null) { return _env; }

        var envGroup = Environment.GetEnvironmentVariable("ENV_GROUP");
        var envName = Environment.GetEnvironmentVariable("ENV_NAME");

        // DOTNET_ENVIRONMENT overrides ENV_GROUP and ENV_NAME: "Production.Local" gives group
        // Production and name Local, "Staging" replaces only the group, and three or more parts
        // leave the ENV_* values untouched.
        var dotnetEnv = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT");
        if (!string.IsNullOrEmpty(dotnetEnv))
        {
            var items = dotnetEnv.Split('.', StringSplitOptions.RemoveEmptyEntries);
            switch (items.Length)
            {
                case 1:
                    envGroup = items[0];
                    break;
                case 2:
                    envGroup = items[0];
                    envName = items[1];
                    break;
            }
        }

        // Each part falls back separately: the variable, then the argument, then Development or
        // Local, so with nothing set the result is Development.Local.
        var group = envGroup ?? env?.Group ?? Development;
        var name = envName ?? env?.Name ?? "Local";
        _env = new Env(group, name);
        return _env;
    }

    public static void SetEnv(Env env)
    {
        Environment.SetEnvironmentVariable("ENV_GROUP", env.Group);
        Environment.SetEnvironmentVariable("ENV_NAME", env.Name);
        Environment.SetEnvironmentVariable("DOTNET_ENVIRONMENT", env.ToString());
        // Sets the cache directly, so GetEnv returns this value regardless of what the variables
        // later hold.
        _env = env;
    }

    public static bool IsDevelopment()
    {
        // This is a case-insensitive substring match on the group, so "development-eu" also
        // counts, and a group can pass neither check.
        return GetEnv().Group.Contains(Development, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsProduction()
    {
        return GetEnv().Group.Contains(Production, StringComparison.OrdinalIgnoreCase);
    }
}
