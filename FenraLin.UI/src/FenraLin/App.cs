namespace FenraLin;

using System;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Net;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using FenraLin.Api;
using FenraLin.UI;

/// <summary>
/// The application object: the fluent theme in its light variant is the interface's skin, and the one
/// window is MainWindow.
/// </summary>
public sealed class App : Application
{
    public override void Initialize()
    {
        //  Avalonia names the application after its assembly, and that name becomes the Mac menu-bar title;
        //  set it before any UI exists.
        Name = AppInfo.Name;

        // Without a theme the controls have no templates to draw with, so this must come before
        // any window is created.
        Styles.Add(new FluentTheme());

        // The light variant is fixed here and does not follow the operating system's light or dark
        // setting.
        RequestedThemeVariant = ThemeVariant.Light;

        //  On a Mac the application menu carries an About item.
        if (OperatingSystem.IsMacOS())
        {
            NativeMenuItem about = new("About FenraLin");
            about.Click += (_, _) =>
            {
                // The window is brought back first so the About dialog does not open over a hidden
                // or minimized window.
                ShowMainWindow();
                ((ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow as UI.MainWindow)
                    ?.ShowAboutAsync();
            };
            // This replaces the application menu with one that holds only the About item.
            NativeMenu.SetMenu(this, new NativeMenu { about });
        }
    }

    /// <summary>
    /// Applies the saved appearance preferences, installs the last-resort handler for UI-thread exceptions
    /// and creates the main window.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        // Appearance is applied before the main window is created further down, so the window
        // opens already styled.
        Preferences appearance = AppSettings.Load().Prefs;
        Nc.FontSize = appearance.ShownFontSize();               //  font size: text points plus applied step
        Nc.UseFont(appearance.Font);                            //  user-chosen interface font
        ColorTheme.Find(appearance.Theme).Apply();
        appearance.ApplyShared();

        LibraryLog.SendTo(null);

        //  Last resort: no handler anywhere below ran — log the exception where whoever reports it can find it.
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            CrashLog.Write(e.Exception, "ui");
            // Marking it handled keeps the dispatcher from rethrowing, which would end the
            // process.
            e.Handled = true;           //  keep running
            // A dialog needs a parent window; without a main window the exception is only logged.
            if ((ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow is { } parent)
            {
                // The dialog is not awaited, so the handler returns at once and the UI thread
                // carries on.
                _ = MessageDialog.Show(parent, "Something went wrong", $"{e.Exception.GetType().Name}: " +
                    $"{e.Exception.Message}\n\nTalledor Commander kept running. The details are in " +
                    $"{CrashLog.Path}; please send them along.");
            }
        };

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            // Closing the main window ends the application even when other windows are still open.
            lifetime.ShutdownMode = ShutdownMode.OnMainWindowClose;
            lifetime.MainWindow = new UI.MainWindow();

            //  A reopen request (such as a click on the dock icon) brings the main window back.
            if (this.TryGetFeature<IActivatableLifetime>() is { } activatable)
            {
                activatable.Activated += (_, e) =>
                {
                    // Other activation kinds are ignored.
                    if (e.Kind == ActivationKind.Reopen)
                    {
                        ShowMainWindow();
                    }
                };
            }

            //  On a Mac the dock menu offers the main window.
            if (OperatingSystem.IsMacOS())
            {
                NativeMenuItem main = new("Main window");
                main.Click += (_, _) => ShowMainWindow();
                NativeDock.SetMenu(this, new NativeMenu { main });
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Brings the main window back: restores it when minimized, shows it and activates it.
    /// </summary>
    public static void ShowMainWindow()
    {
        // Returns quietly when the lifetime is not a classic desktop one or no main window has
        // been set yet.
        if ((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow
            is not { } window)
        {
            return;
        }

        // The window is restored before it is shown, so a minimized window comes back into view
        // rather than only being activated.
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Show();
        window.Activate();
    }
}
