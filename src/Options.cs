/*
 * Reads named values from command-line arguments given as "--name value" pairs, with a default for
 * the game folder.
 */
using System.IO;

/// <summary>
/// Command-line options given as --name value pairs.
/// </summary>
internal sealed class Options
{
    readonly string[] args;

    public Options(string[] arguments) { args = arguments; }

    public string Str(string name, string def)
    {
        // The bound i + 1 < Length means a trailing "--name" with no value is ignored. The first
        // match wins, and the default is returned when the name is absent.
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == "--" + name) return args[i + 1];
        return def;
    }

    public string GameDir() { return Str("game", Directory.GetCurrentDirectory()); }
}
