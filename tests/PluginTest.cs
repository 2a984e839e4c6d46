using System;
using System.IO;
using Xunit;

// The plug-in's state is static and its patches are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the host (the loader, the engine and the game stand-in) with the plug-in loaded in a
/// loader root of its own, and captures what it prints.
/// </summary>
public abstract class PluginTest : IDisposable
{
    private readonly StringWriter output = new StringWriter();
    private readonly TextWriter console = Console.Out;
    protected readonly string Root = Directory.CreateTempSubdirectory("solvavik-test").FullName;
    protected Host Host;

    protected PluginTest() => Console.SetOut(output);

    protected string Output => output.ToString();

    /// <summary>Writes the settings file (verbose logging on, then the given lines) and loads the plug-in.</summary>
    protected void Start(bool hosted = false, params string[] settings)
    {
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        File.WriteAllText(Path.Combine(Root, "config", "com.selmelor.syritix.cfg"),
            "[Diagnostics]\nVerboseLogging = true\n" + string.Join("\n", settings) + "\n");
        Host = new Host(hosted, Root);
    }

    protected void Run(params string[] lines)
    {
        foreach (string line in lines) Host.Execute(line);
    }

    public void Dispose()
    {
        Host?.Dispose();
        Console.SetOut(console);
        Directory.Delete(Root, true);
    }
}
