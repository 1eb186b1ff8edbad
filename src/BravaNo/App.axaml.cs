/*
 * Boots the Avalonia app. Initialize loads App's XAML; then, on a classic desktop lifetime only,
 * OnFrameworkInitializationCompleted creates the main window with a new MainWindowViewModel as its
 * DataContext, which starts the update run. It also copies Environment.ExitCode into the
 * lifetime's exit code when the app exits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using BravaNo.ViewModels;
using BravaNo.Views;
using Avalonia.Data;

namespace BravaNo
{
    public class App : Application
    {

        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = new MainWindow()
                {
                    DataContext = new MainWindowViewModel()
                };
                // The updater's ShutDown sets Environment.ExitCode; closing the window would exit with 0.
                desktop.Exit += (_, e) => e.ApplicationExitCode = System.Environment.ExitCode;
            }

            base.OnFrameworkInitializationCompleted();
        }
    }
}
