/*
 * Builds the server in memory before each test with fixed credentials and a 100,000,000-byte
 * quota, points a DemeterClient at the address it actually bound, and removes both folders
 * afterwards.
 */
using Microsoft.AspNetCore.Builder;

namespace DemeterMount.Tests;

/// <summary>
/// Starts the server stand-in in-process on a temporary folder of its own for each test.
/// </summary>
public abstract class ServerTests : IAsyncLifetime
{
    protected readonly string Root = Directory.CreateTempSubdirectory("demeter-root-").FullName;
    protected readonly string Cache = Path.Combine(Path.GetTempPath(), "demeter-cache-" + Guid.NewGuid().ToString("N"));
    protected WebApplication Server = null!;
    protected DemeterClient Client = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose a free port, and Server.Urls shows the bound address only
        // after StartAsync, so the client is created afterwards.
        Server = DemeterServer.Program.Build(["--root", Root, "--key", "key", "--secret", "secret", "--quota", "100000000",
            "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning"]);
        await Server.StartAsync();
        Client = new DemeterClient(new Uri(Server.Urls.First()), "key", "secret");
    }

    public async Task DisposeAsync()
    {
        await Server.DisposeAsync();
        Directory.Delete(Root, true);
        // Cache is only a path until a test creates it, and Directory.Delete throws on a missing
        // folder, so it is deleted only if present.
        if (Directory.Exists(Cache)) Directory.Delete(Cache, true);
    }

    protected static byte[] Bytes(int length)
    {
        byte[] data = new byte[length];
        Random.Shared.NextBytes(data);
        return data;
    }

    protected string OnServer(string path) => Path.Join(Root, path);
}
