/*
 * Gives each test a temporary data folder and starts a PluginHost on it, disposing any earlier
 * host first so a test can restart with other settings.
 */
using Host;

namespace Tests;

/// <summary>The example host's composition, with a data folder of its own.</summary>
public sealed class TestHost : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("plugin-tests").FullName;
    public PluginHost Host { get; private set; }

    public PluginHost Start(params string[] settings)
    {
        Host?.Dispose();
        // Each setting is split at its first "=" only, so values may contain "="; DataDir is
        // always appended, so passing it again makes ToDictionary throw on the duplicate key.
        return Host = new PluginHost(settings.Append($"DataDir={Dir}").Select(s => s.Split('=', 2)).ToDictionary(s => s[0], s => s[1]));
    }

    public string Write(string path, string text)
    {
        path = Path.Combine(Dir, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public void Dispose()
    {
        Host?.Dispose();
        // Deletes the folder recursively, together with every file the tests and the host wrote
        // there.
        Directory.Delete(Dir, true);
    }
}
