/*
 * Hosts the updater UI and closes itself on request. When the DataContext becomes an
 * ILauncherUpdater, its CloseUpdater is hooked to post Close to the UI thread, because ShutDown
 * can run on a worker thread.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using BravaNo.ViewModels;

namespace BravaNo.Views
{
    public class MainWindow : Window
    {
        public MainWindow()
        {
            DataContextChanged += MainWindow_DataContextChanged;
            InitializeComponent();
        }

        private void MainWindow_DataContextChanged(object? sender, System.EventArgs e)
        {
            switch (DataContext)
            {
                case ILauncherUpdater updaterWindow:
                    updaterWindow.CloseUpdater += () => { Dispatcher.UIThread.Post(() => this.Close()); };
                    break;
            }
        }

        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
                AvaloniaXamlLoader.Load(this);
        }
    }
}
