namespace CyroVio;

internal static class Program
{
    /// <summary>
    /// No arguments runs the tray; a test mode's flag runs that mode and exits with its code.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        switch (args.FirstOrDefault())
        {
            case "--self-test":
                return WindowsSelfTest.Run();
            case "--live-smoke-test":
                return WindowsLiveSmokeTest.RunAsync().GetAwaiter().GetResult();
            case "--session-smoke-test":
                return args.ElementAtOrDefault(1) switch
                {
                    "first" => WindowsSessionSmokeTest.RunFirstAsync().GetAwaiter().GetResult(),
                    "second" => WindowsSessionSmokeTest.RunSecondAsync().GetAwaiter().GetResult(),
                    "sign-out" => WindowsSessionSmokeTest.RunSignOut(),
                    "post-sign-out" => WindowsSessionSmokeTest.RunPostSignOutAsync().GetAwaiter().GetResult(),
                    _ => 2,
                };
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The tray captures this context to bring background updates back to the UI thread.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Application.Run(new TrayApplicationContext());
        return 0;
    }
}

/// <summary>
/// net48's TextBox has no PlaceholderText; the hint is kept as the box's accessible name.
/// </summary>
internal static class TextBoxPlaceholder
{
    extension(TextBox textBox)
    {
        public string PlaceholderText
        {
            set => textBox.AccessibleName = value;
        }
    }
}
