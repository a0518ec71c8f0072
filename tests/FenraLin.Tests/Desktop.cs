using Avalonia;
using Avalonia.Headless;
using Avalonia.VisualTree;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.UI;

[assembly: AvaloniaTestApplication(typeof(FenraLin.Tests.Desktop))]

namespace FenraLin.Tests;

/// <summary>
/// The real App and MainWindow on Avalonia's headless platform: one UI thread for every desktop test, the stand-in
/// residents' logins saved in the test data folder as "Remember password" keeps them.
/// </summary>
public static class Desktop
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    // One App and UI thread for all: remade per test, a grid event still arriving from the last test's window could
    // take the new UI thread's place while it is made ("a different thread owns it").
    private static readonly Lazy<HeadlessUnitTestSession> Session =
        new(() => HeadlessUnitTestSession.StartNew(typeof(Desktop), AvaloniaTestIsolationLevel.PerAssembly));

    /// <summary>
    /// Runs <paramref name="work"/> on the UI thread with a new, shown main window, and closes it after. Each window
    /// starts as a new user's would: a data folder of its own, holding only Ada's and Bob's saved logins, and the
    /// settings <paramref name="setup"/> makes.
    /// </summary>
    public static Task Run(Func<MainWindow, Task> work, Action<AppSettings>? setup = null) => Session.Value.Dispatch(async () =>
    {
        var shared = Environment.GetEnvironmentVariable("FENRALIN_DATA");
        Environment.SetEnvironmentVariable("FENRALIN_DATA", Path.Combine(TestSetup.DataDir, "window-" + Guid.NewGuid().ToString("N")[..8]));
        var settings = AppSettings.Load();
        foreach (var user in new[] { "Ada Lovelace", "Bob Builder" })
        {
            CredentialStore.SaveToFile(user, ApiTestServer.Password);
            settings.SavedLogins.Add(user);
        }
        setup?.Invoke(settings);
        settings.Save();
        var window = new MainWindow();
        window.Show();
        try { await work(window); }
        finally
        {
            // Whoever the test logged in leaves, so the next test (window or API) finds the residents free.
            IAvatarHosts hosts = window;
            foreach (var key in new[] { "Ada Lovelace", "Bob Builder" }.Select(EventLog.Key))
                if (hosts.Find(key) is { Session.Online: true }) await hosts.LogoutAsync(key);
            window.Close();
            Environment.SetEnvironmentVariable("FENRALIN_DATA", shared);
        }
        return true;
    }, CancellationToken.None);

    /// <summary>The window's two inventory panes, left first.</summary>
    public static PaneControl[] Panes(MainWindow w) => w.GetVisualDescendants().OfType<PaneControl>().ToArray();

    /// <summary>Waits on the UI thread (letting it run) until <paramref name="done"/> holds, or fails.</summary>
    public static async Task Until(Func<bool> done, string what, int seconds = 15)
    {
        for (var t = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(50))
            if (DateTime.UtcNow > t) throw new TimeoutException("Timed out waiting for " + what);
    }
}
