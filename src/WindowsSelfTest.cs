/*
 * Runs offline startup checks in a fixed order and reports the first failure as its own exit code:
 * 10 for missing system info, 11 for a failed secret round trip, 12 when no runtime executable is
 * found, and 13 when the build version is not above 0.3.0-dev. Any exception gives 99, with its
 * full text in the temp log.
 */
namespace CyroVio;

internal static class WindowsSelfTest
{
    private static readonly string LogPath =
        Path.Combine(Path.GetTempPath(), "cyberia-self-test.log");

    public static int Run()
    {
        try
        {
            var system = SystemInfoCollector.Collect();
            if (string.IsNullOrWhiteSpace(system.OsVersion)
                || string.IsNullOrWhiteSpace(system.Architecture)
                || string.IsNullOrWhiteSpace(system.DeviceName))
            {
                return 10;
            }

            var store = SecretStore.Load();
            store.Set("self_test", "ok");
            if (store.Get("self_test") != "ok")
            {
                return 11;
            }
            store.Set("self_test", null);

            var controller = new SellerRuntimeController();
            if (!controller.Installed)
            {
                return 12;
            }
            // The fallback "0.3.1-dev" parses to [0,3,1] against [0,3,0], giving 1, so it passes.
            if (UpdateChecker.CompareVersions(VersionInfo.Current, "0.3.0-dev") <= 0)
            {
                return 13;
            }

            File.WriteAllText(LogPath, $"self-test ok: {system.OsVersion} {system.Architecture} {system.DeviceName}");
            return 0;
        }
        catch (Exception ex)
        {
            File.WriteAllText(LogPath, ex.ToString());
            return 99;
        }
    }
}
