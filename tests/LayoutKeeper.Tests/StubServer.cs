using System.Diagnostics;

namespace LayoutKeeper.Tests;

/// <summary>One of the python stand-ins in stubs/, on a free loopback port, stopped on Dispose.</summary>
internal sealed class StubServer : IDisposable
{
    private readonly Process _process;

    private StubServer(Process process, int port)
    {
        _process = process;
        Address = new Uri($"http://127.0.0.1:{port}/");
    }

    /// <summary>The server's root, ending in a slash so relative paths append to it.</summary>
    public Uri Address { get; }

    public static StubServer Start(string script, string? folder = null)
    {
        // The repository's stubs/ folder, found upwards from the test assembly.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", script))) dir = dir.Parent!;
        var process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(dir.FullName, "stubs", script)}\" 0 {(folder is null ? "" : $"\"{folder}\"")}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // The server prints its port once it listens.
        return new StubServer(process, int.Parse(process.StandardOutput.ReadLine()!));
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }
}
