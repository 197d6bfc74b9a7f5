using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyroVio.Tests;

/// <summary>
/// Starts the service stand-in from stubs/ on a free port and points the program at it and at the
/// runtime stand-in, as the README's commands do; both are built by the same dotnet test.
/// </summary>
public sealed class Stubs : IDisposable
{
    public const string Email = "seller@example.com";
    public const string Password = "cyberia-smoke";
    private readonly Process _server;

    public Stubs()
    {
        var root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "CyroVio.sln")))
        {
            root = Path.GetDirectoryName(root)!;
        }
        RuntimePath = Directory.GetFiles(Path.Combine(root, "stubs", "SellerRuntime", "bin"), "cyberia-seller-runtime", SearchOption.AllDirectories)[0];
        var server = Directory.GetFiles(Path.Combine(root, "stubs", "CyberiaServer", "bin"), "CyberiaServer.dll", SearchOption.AllDirectories)[0];
        BaseUrl = $"http://127.0.0.1:{FreePort()}";
        _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{server}\" --urls {BaseUrl} --Logging:LogLevel:Default=Warning") { UseShellExecute = false })!;
        for (var tries = 0; !Listening(); tries++)
        {
            if (tries == 300)
            {
                throw new InvalidOperationException("The service stand-in did not start");
            }
            Thread.Sleep(100);
        }
        Environment.SetEnvironmentVariable("CYBERIA_BASE_URL", BaseUrl);
        Environment.SetEnvironmentVariable("CYBERIA_SELLER_RUNTIME_PATH", RuntimePath);
        Environment.SetEnvironmentVariable("CYBERIA_SMOKE_EMAIL", Email);
        Environment.SetEnvironmentVariable("CYBERIA_SMOKE_PASSWORD", Password);
    }

    public string BaseUrl { get; }

    public string RuntimePath { get; }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Runs with no runtime installed, as a machine without one is.
    /// </summary>
    public T WithoutRuntime<T>(Func<T> run)
    {
        Environment.SetEnvironmentVariable("CYBERIA_SELLER_RUNTIME_PATH", null);
        try
        {
            return run();
        }
        finally
        {
            Environment.SetEnvironmentVariable("CYBERIA_SELLER_RUNTIME_PATH", RuntimePath);
        }
    }

    private bool Listening()
    {
        try
        {
            using var client = new TcpClient("127.0.0.1", new Uri(BaseUrl).Port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        _server.Kill();
        _server.Dispose();
    }
}

[CollectionDefinition("stubs")]
public sealed class StubsCollection : ICollectionFixture<Stubs>
{
}
