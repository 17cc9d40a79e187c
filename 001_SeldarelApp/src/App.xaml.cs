/*
 * Starts the WPF application. It shows a borderless splash with an animated logo and opens the
 * portable data store on a worker thread, keeping the splash up for at least five seconds. It then
 * asks the user to pick a profile and opens that profile's logbook before showing the main window.
 * Any exception in this sequence closes the splash, reports the error and exits with code 1. The
 * store is created once here and disposed when the application exits.
 */
using Seldarel.Core;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Seldarel.App;

public partial class App : Application
{
    private PortableStore? _store;
    private const int MinimumSplashMilliseconds = 5_000;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Window? splash = null;
        try
        {
            splash = CreateSplash();
            splash.Show();
            // Yielding at ApplicationIdle lets the splash render before the store is constructed
            // on the UI thread.
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            _store = new PortableStore(AppContext.BaseDirectory);
            // Initialize runs off the UI thread so the animation keeps playing. WhenAll waits for
            // the slower task, so a one-second initialization still shows the splash for five
            // seconds. An exception from Initialize surfaces here and goes to the catch block.
            await Task.WhenAll(Task.Run(() => _store.Initialize()), Task.Delay(MinimumSplashMilliseconds));
            splash.Close();
            // Clearing the reference keeps the catch block from closing the splash again.
            splash = null;
            var picker = new ProfilePickerWindow(_store);
            // Cancelling the picker or returning no profile ends the application normally, without
            // an error code.
            if (picker.ShowDialog() != true || picker.SelectedProfile is null) { Shutdown(); return; }
            var logbook = UiActions.OpenLogbook(null, _store, picker.SelectedProfile);
            if (logbook is null) { Shutdown(); return; }
            var window = new MainWindow(_store, picker.SelectedProfile, logbook);
            MainWindow = window;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            window.Show();
        }
        catch (Exception ex)
        {
            splash?.Close();
            MessageBox.Show(
                "Evnodor 73 could not open its data.\n\n" + ex.Message +
                "\n\nKeep your Data folder intact. If the folder is read-only, move the complete application folder to a writable location. " +
                "If another copy is running, close it first. Damaged data should be restored from a backup, not overwritten.",
                "Startup stopped — Evnodor 73", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    private static Window CreateSplash()
    {
        var panel = new StackPanel { Background = Brushes.Black };
        var logo = new Image { Width = 400, Height = 400, Stretch = Stretch.Uniform };
        XamlAnimatedGif.AnimationBehavior.SetRepeatBehavior(logo, System.Windows.Media.Animation.RepeatBehavior.Forever);
        XamlAnimatedGif.AnimationBehavior.SetSourceUri(logo, new Uri("pack://application:,,,/Assets/73_Ani_Logo.gif"));
        panel.Children.Add(logo);
        panel.Children.Add(new TextBlock
        {
            Text = "Opening Evnodor 73…",
            Foreground = Brushes.Gold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 18)
        });
        var window = new Window
        {
            Title = "Evnodor 73",
            Content = panel,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            Background = Brushes.Black,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ShowInTaskbar = false,
            Topmost = true
        };
        // Removes the animated GIF source from the image once the splash closes.
        window.Closed += (_, _) => XamlAnimatedGif.AnimationBehavior.SetSourceUri(logo, null);
        return window;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The null check covers a startup that failed before the store was created.
        _store?.Dispose();
        base.OnExit(e);
    }
}
