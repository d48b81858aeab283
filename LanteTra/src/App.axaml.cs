/*
 * Sets up the Avalonia application for both desktop and single-view lifetimes. On desktop it
 * creates the main window, starts stopping the ArtNet service when shutdown is requested, and runs
 * the EULA check once the window has opened. On single-view platforms it builds the mobile view
 * with its view model and runs the EULA check when that view joins the visual tree. On Android the
 * mobile view first sits behind a splash screen that a background task swaps out after two
 * seconds. Firmware catalog loading is started, without waiting for it, after the base
 * initialization.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using LanteTra.Services;
using LanteTra.UI;
using LanteTra.ViewModels;
using LanteTra.Views;
using System;
using System.Threading.Tasks;

namespace LanteTra
{
    public class App : Application
    {
        public override void Initialize()
        {
            // Loads the application markup before anything else so that resources declared there
            // exist for later lookups.
            AvaloniaXamlLoader.Load(this);
            Name = "LanteTra";
            LogService.Instance.Info("App", "LanteTra started.");
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = new MainWindow();
                
                // The lifetime does not wait for this handler past its first await, so shutdown
                // carries on while StopAsync runs.
                desktop.ShutdownRequested += async (s, e) =>
                {
                    await ArtNetService.Instance.StopAsync();
                };

                // Runs only after the window has been shown, not while it is being constructed.
                desktop.MainWindow.Opened += async (s, e) =>
                {
                    await EulaService.Instance.EnsureAcceptedAsync();
                };
            }
            else if (ApplicationLifetime is ISingleViewApplicationLifetime singleView)
            {
                var mainView = new MainView_Mobile
                {
                    DataContext = new MainViewModelMobile()
                };

                
                // On Android the main view joins the tree only when the splash task adds it, so
                // the EULA check waits for the splash to finish.
                mainView.AttachedToVisualTree += async (s, e) =>
                {
                    await EulaService.Instance.EnsureAcceptedAsync();
                };
                
                if (OperatingSystem.IsAndroid())
                {
                    var host = new Panel { Background = new SolidColorBrush(Color.Parse("#121212")) };
                    var splashScreen = new SplashScreenView();

                    host.Children.Add(splashScreen);
                    // The host panel stays as MainView for good; only its children change, so the
                    // view never has to be replaced.
                    singleView.MainView = host;

                    // The task is discarded; its own catch logs any failure.
                    _ = ShowSplashThenMainViewAsync(host, splashScreen, mainView);
                }
                else
                {
                    singleView.MainView = mainView;
                }
            }

            base.OnFrameworkInitializationCompleted();
            
            // Started after the base call and not awaited, so startup does not block on the
            // catalog.
            _ = FirmwareCatalogService.Instance.InitializeAsync();
        }
        
        private static async Task ShowSplashThenMainViewAsync(Panel host, Control splash, Control mainView)
        {
            try
            {
                // A fixed two-second wait that does not depend on how long loading actually takes.
                await Task.Delay(TimeSpan.FromSeconds(2));
        
                // The continuation after the delay may run off the UI thread, so changes to the
                // panel's children are marshalled back to it.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    host.Children.Remove(splash);
                    // Guards against adding the main view a second time.
                    if (!host.Children.Contains(mainView))
                    {
                        host.Children.Add(mainView);
                    }
                });
            }
            catch (Exception ex)
            {
                LogService.Instance.Error("App", $"Splash screen handling failed: {ex.Message}");
            }
        }
        
    }
}
