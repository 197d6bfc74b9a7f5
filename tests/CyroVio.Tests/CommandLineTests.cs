using System.Diagnostics;

namespace CyroVio.Tests;

[Collection("stubs")]
public sealed class CommandLineTests(Stubs stubs)
{
    [Fact]
    public void SelfTestPassesWithTheRuntimeAndReturns12WithoutIt()
    {
        Assert.Equal(0, WindowsSelfTest.Run());
        Assert.Equal(12, stubs.WithoutRuntime(WindowsSelfTest.Run));
    }

    [Fact]
    public async Task LiveSmokeTestPasses()
    {
        Assert.Equal(0, await WindowsLiveSmokeTest.RunAsync());
        Assert.StartsWith("live smoke ok", File.ReadAllText(Path.Combine(Path.GetTempPath(), "cyberia-live-smoke-test.log")));
    }

    [Fact]
    public void SessionSmokeStepsPassInOrderEachInItsOwnLaunch()
    {
        foreach (var step in new[] { "first", "second", "sign-out", "post-sign-out" })
        {
            Assert.Equal((step, 0), (step, Launch("--session-smoke-test", step)));
        }
    }

    [Fact]
    public async Task AWrongPasswordGivesTheServersMessage()
    {
        var error = await Assert.ThrowsAsync<CyberiaApiException>(() =>
            new CyberiaApiClient(stubs.BaseUrl).SignInAsync(Stubs.Email, "wrong", CancellationToken.None));
        Assert.Equal(401, error.StatusCode);
        Assert.Equal("Invalid email or password", error.Message);
    }

    /// <summary>
    /// Runs the program as a user does, under Mono where the tests run on it.
    /// </summary>
    private static int Launch(params string[] args)
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CyroVio.exe");
        var mono = Type.GetType("Mono.Runtime") is not null;
        using var process = Process.Start(new ProcessStartInfo(mono ? "mono" : exe,
            (mono ? $"\"{exe}\" " : "") + string.Join(" ", args)) { UseShellExecute = false })!;
        process.WaitForExit();
        return process.ExitCode;
    }
}
