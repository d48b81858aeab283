/*
 * Maps view models to views for Avalonia's data templates. Match accepts any ViewModelBase, and
 * Build picks a view by the object's runtime type, creating a new instance on every call. A
 * registered type gets its view; anything else gets a TextBlock that names the type.
 */
using LanteTra.ViewModels;
using LanteTra.Views;
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace LanteTra
{
    public class ViewLocator : IDataTemplate
    {
        public Control Build(object data)
        {
            // Arms are tested top to bottom, so a view model that derives from another listed type
            // would get the view of whichever arm comes first.
            return data switch
            {
                MainViewModelDesktop  => new MainView_Desktop(),
                MainViewModelMobile  => new MainView_Mobile(),

                // Main tabs
                DevicesViewModel     => new DevicesView(),
                HomeViewModel        => new HomeView(),
                IpTesterViewModel    => new IpTesterView(),
                IpTesterHomeViewModel  => new IpTesterHomeView(),
                IpTesterControlViewModel    => new IpTesterControlView(),
                IpTesterPresetsViewModel    => new IpTesterPresetsView(),
                IpTesterResultsViewModel => new IpTesterResultsView(),
                IpTesterLogsViewModel        => new IpTesterLogsView(),
                IpTesterFirmwareViewModel        => new IpTesterFirmwareView(),
                SettingsViewModel    => new SettingsView(),
                LogViewModel         => new LogView(),
                AboutViewModel       => new AboutView(),
                DebugViewModel        => new DebugView(),

                NFCConfigAndTemplatesViewModel      => new NFCConfigAndTemplatesView(),
                NFCReadAndShareDataViewModel        => new NFCReadAndShareDataView(),
                NFCFactoryResetViewModel        => new NFCFactoryResetView(),
                _                    => data is null
                                            ? new TextBlock { Text = string.Empty }
                                            : new TextBlock { Text = "No View registered for: " + data.GetType().Name },
            };
        }
        
        /// <summary>
        /// Because of this, Build is only asked for ViewModelBase objects, and other data falls
        /// through to other templates.
        /// </summary>
        public bool Match(object? data) => data is ViewModelBase;
    }
}
