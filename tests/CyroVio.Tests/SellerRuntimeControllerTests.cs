using System.Diagnostics;

namespace CyroVio.Tests;

[Collection("stubs")]
public sealed class SellerRuntimeControllerTests(Stubs stubs)
{
    [Fact]
    public void StartThenStopIsStopped()
    {
        var runtime = new SellerRuntimeController();
        Assert.True(runtime.Start(stubs.BaseUrl, "device-token", 1));
        Assert.Equal(SellerRuntimeState.Running, runtime.State);
        Assert.Single(Process.GetProcessesByName("cyberia-seller-runtime"));
        runtime.Stop();
        Assert.Equal(SellerRuntimeState.Stopped, runtime.State);
        Assert.Empty(Process.GetProcessesByName("cyberia-seller-runtime"));
    }

    [Fact]
    public void AnExitItDidNotAskForIsCrashed()
    {
        var runtime = new SellerRuntimeController();
        Assert.True(runtime.Start(stubs.BaseUrl, "device-token", 1));
        using var changed = new ManualResetEventSlim();
        runtime.StateChanged += (_, _) => changed.Set();
        Process.GetProcessById(runtime.ProcessId!.Value).Kill();
        Assert.True(changed.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal(SellerRuntimeState.Crashed, runtime.State);
    }

    [Fact]
    public void AFailedStartIsErrorAndRestartsRunOut()
    {
        var runtime = new SellerRuntimeController();
        Assert.False(stubs.WithoutRuntime(() => runtime.Start(stubs.BaseUrl, "device-token", 1)));
        Assert.Equal(SellerRuntimeState.Error, runtime.State);
        Assert.NotNull(runtime.LastError);
        Assert.Equal(new[] { true, true, true, false }, Enumerable.Range(0, 4).Select(_ => runtime.TryBeginAutoRestart()));
    }
}
