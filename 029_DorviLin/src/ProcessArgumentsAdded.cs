// Stands in for .NET Core's ProcessStartInfo.ArgumentList, which net48 lacks.
// Each argument is quoted into ProcessStartInfo.Arguments with the rules that command-line parsing
// on Windows (CommandLineToArgvW) and Mono's argument splitting both undo.
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace DorviLin
{
  public static class ProcessArguments
  {
    /// <summary>Appends one argument to <paramref name="psi"/>.Arguments, quoted when needed.</summary>
    public static void AddArgument(this ProcessStartInfo psi, string arg)
    {
      var quoted = Quote(arg);
      psi.Arguments = string.IsNullOrEmpty(psi.Arguments) ? quoted : psi.Arguments + " " + quoted;
    }

    /// <summary>One argument as it must stand on a command line to come back unchanged.</summary>
    public static string Quote(string arg)
    {
      arg ??= string.Empty;
      if (arg.Length > 0 && !arg.Any(c => char.IsWhiteSpace(c) || c == '"'))
        return arg;
      var sb = new StringBuilder("\"");
      for (int i = 0; i < arg.Length; i++)
      {
        int backslashes = 0;
        while (i < arg.Length && arg[i] == '\\') { backslashes++; i++; }
        if (i == arg.Length) { sb.Append('\\', backslashes * 2); break; }
        if (arg[i] == '"') sb.Append('\\', backslashes * 2 + 1).Append('"');
        else sb.Append('\\', backslashes).Append(arg[i]);
      }
      return sb.Append('"').ToString();
    }
  }
}
