/*
 * Starts node on stubs/mongo/server.js with the argument 0. The script is found by walking up
 * parent folders from the test output folder. The MongoDB connection string is built from the last
 * space-separated word of the first line the process writes. Dispose kills the process.
 */
using System.Diagnostics;
using Xunit;

namespace Melmedex.DataModel.Core.Tests;

/// <summary>
/// Runs the MongoDB stand-in of stubs/mongo on a free loopback port for the tests.
/// </summary>
public sealed class MongoStandIn : IDisposable
{
    private readonly Process _process;

    public string ConnectionString { get; }

    public MongoStandIn()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "mongo", "server.js")))
            dir = dir.Parent;
        var start = new ProcessStartInfo("node", Path.Combine(dir.FullName, "stubs", "mongo", "server.js") + " 0")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        _process = Process.Start(start);
        // Waits at most 20 seconds for that first line before giving up.
        var line = _process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20)).Result;
        ConnectionString = "mongodb://127.0.0.1:" + line.Split(' ').Last();
    }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}
