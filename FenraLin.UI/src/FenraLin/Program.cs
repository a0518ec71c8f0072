namespace FenraLin;

using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FenraLin.Data;
using Avalonia;
using FenraLin.Api;
using FenraLin.Hosting;

/// <summary>
/// The application entry point: the command-line modes (update watcher, MCP relay, headless commands)
/// first, then the crash handlers and the Avalonia loop.
/// </summary>
internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        //  --beta-grid on the command line becomes the environment variable every reader of the grid
        //  choice looks at.
        if (args.Contains("--beta-grid"))
        {
            // This is set before any mode branch, so every mode sees the same grid choice.
            Environment.SetEnvironmentVariable("FENRALIN_GRID", "beta");
            // The flag is removed so the mode checks and argument parsing below never see it.
            args = args.Where(a => a != "--beta-grid").ToArray();
        }

        //  The updater's watcher process.
        if (args.Length > 1 && args[0] == "--update-watch")
        {
            // The watcher's return value becomes the exit code, and the Avalonia loop is never
            // reached.
            Environment.Exit(Updates.Watch(args[1]));
        }

        //  MCP mode: the application as an MCP server for coding agents (see McpRelay).
        if (args is ["--mcp", ..])
        {
            // The relay runs synchronously on the main thread, and its result is the exit code.
            Environment.Exit(McpRelay.RunAsync(args).GetAwaiter().GetResult());
        }

        //  Headless mode: commands that run with no window.
        if (Headless.Handles(args))
        {
            // In headless mode only the AppDomain handler is installed; unobserved task exceptions
            // are not logged here.
            AppDomain.CurrentDomain.UnhandledException += (_, e) => CrashLog.Write(e.ExceptionObject as Exception, "headless");

            if (OperatingSystem.IsWindows())
            {
                // A command that asks questions gets a console window of its own.
                WindowsConsole.Use(Headless.AsksQuestions(args), Headless.RunsQuietly(args));

                //  A quiet headless copy ends its work like the closing window when Windows signs out or
                //  shuts down.
                if (Headless.RunsQuietly(args))
                {
                    // The watcher starts before the work begins, so a sign-out during the run can
                    // stop it.
                    WindowsSession.Watch(Headless.RequestStop, Headless.Finished);
                }
            }

            int status = Headless.RunAsync(args).GetAwaiter().GetResult();
            if (OperatingSystem.IsWindows())
            {
                WindowsConsole.Done();     //  "Press Enter" when this process opened the console itself
            }
            Environment.Exit(status);
        }

        AppDomain.CurrentDomain.UnhandledException += (_, e) => CrashLog.Write(e.ExceptionObject as Exception, "background");
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            CrashLog.Write(e.Exception, "task");
            // Marking the exception observed stops it from being raised again as unobserved.
            e.SetObserved();
        };

        //  Startup working directory: when the process starts somewhere no user could be standing (the
        //  filesystem root, a system folder), step into Documents.
        try
        {
            // Trimming separators makes a drive root such as "C:\" into "C:" (length 2) and "/"
            // into "" (length 0), so the length test below catches both.
            string startup = Path.GetFullPath(Environment.CurrentDirectory).TrimEnd('\\', '/');
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (startup.Length <= 2
                || startup.Equals(Environment.SystemDirectory.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                || startup.Equals(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase))
            {
                // GetFolderPath returns an empty string when Documents is unavailable, and
                // Directory.Exists is false for that, so the directory stays as it is.
                if (Directory.Exists(documents))
                {
                    Environment.CurrentDirectory = documents;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            //  the current directory stands
        }

        // This blocks until the desktop lifetime ends.
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// Avalonia's application builder: platform detection, and trace logging for startup problems.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
    }
}
