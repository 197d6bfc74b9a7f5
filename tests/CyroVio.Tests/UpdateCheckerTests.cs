using System.Net;
using System.Text;

namespace CyroVio.Tests;

public sealed class UpdateCheckerTests
{
    [Theory]
    [InlineData("""{"latest_version":"0.3.2","available":true,"download_url":"https://downloads.test/0.3.2"}""", "UpdateAvailable")]
    [InlineData("""{"latest_version":"0.3.2","available":false,"download_url":null}""", "NoWindowsDownload")]
    [InlineData("""{"latest_version":"0.3.1","available":true,"download_url":"https://downloads.test/0.3.1"}""", "UpToDate")]
    [InlineData("""{"available":true}""", "Unavailable")]
    public async Task StatusFollowsTheServersRelease(string json, string expected)
    {
        var port = Stubs.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var check = new UpdateChecker($"http://127.0.0.1:{port}/").CheckAsync(CancellationToken.None);
        var context = await listener.GetContextAsync();
        Assert.Equal("/api/desktop/releases/latest?platform=Windows&architecture=x64", context.Request.Url!.PathAndQuery);
        var body = Encoding.UTF8.GetBytes(json);
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(body, 0, body.Length);
        context.Response.Close();
        Assert.Equal(expected, (await check).Status.ToString());
    }

    [Fact]
    public async Task AnUnreachableServerIsUnavailable()
    {
        var result = await new UpdateChecker($"http://127.0.0.1:{Stubs.FreePort()}").CheckAsync(CancellationToken.None);
        Assert.Equal(UpdateStatus.Unavailable, result.Status);
    }
}
