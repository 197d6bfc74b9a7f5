using System.Diagnostics;
using System.Reflection;

namespace CyroVio.Tests;

/// <summary>
/// Drives the tray's own handlers, reached by reflection, with tokens stored as a sign-in leaves them.
/// </summary>
[Collection("stubs")]
public sealed class TrayApplicationContextTests(Stubs stubs)
{
    [Fact]
    public async Task ResumesHeartbeatsRestartsTheRuntimeAndSignsOut()
    {
        var api = new CyberiaApiClient(stubs.BaseUrl);
        var signIn = await api.SignInAsync(Stubs.Email, Stubs.Password, CancellationToken.None);
        var device = await api.RegisterDeviceAsync("Tray test", SystemInfoCollector.Collect(), signIn.AccessToken, CancellationToken.None);
        var session = await api.StartDeviceSessionAsync(device.DeviceId, signIn.AccessToken, CancellationToken.None);
        var store = SecretStore.Load();
        store.Set("access_token", signIn.AccessToken);
        store.Set("device_id", device.DeviceId);
        store.Set("device_token", session.DeviceToken);
        // No message loop runs here: the tray and the awaits below continue on the thread pool.
        System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
        SynchronizationContext.SetSynchronizationContext(null);
        using var tray = new TrayApplicationContext();
        var runtime = (SellerRuntimeController)Field(tray, "_runtime")!;

        await Until(() => (string)Field(tray, "_connectionState")! == "Connected" && (string?)Field(tray, "_pendingUpdateVersion") == "0.3.2");

        Call(tray, "ToggleRuntime");
        var first = runtime.ProcessId!.Value;
        Process.GetProcessById(first).Kill();
        await Until(() => runtime.State == SellerRuntimeState.Running && runtime.ProcessId != first);

        await api.RevokeDeviceAsync(device.DeviceId, signIn.AccessToken, CancellationToken.None);
        await (Task)Call(tray, "HeartbeatOnceAsync")!;
        Assert.Equal("Device revoked", Field(tray, "_connectionState"));
        Assert.Equal(60, Field(tray, "_heartbeatIntervalSeconds"));

        // A loop started by a later sign-in ends the earlier one when it next wakes.
        tray.GetType().GetField("_heartbeatIntervalSeconds", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(tray, 1);
        var earlier = (Task)Call(tray, "HeartbeatLoopAsync")!;
        Call(tray, "HeartbeatLoopAsync");
        await Until(() => earlier.IsCompleted);

        Call(tray, "SignOut");
        Assert.Null(SecretStore.Load().Get("access_token"));
        Assert.Equal(SellerRuntimeState.Stopped, runtime.State);
        Assert.Empty(Process.GetProcessesByName("cyberia-seller-runtime"));
    }

    private static object? Field(object target, string name) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target);

    private static object? Call(object target, string name) =>
        target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, null);

    private static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 100)
        {
            Assert.True(waited < 15000, "timed out");
            await Task.Delay(100);
        }
    }
}
