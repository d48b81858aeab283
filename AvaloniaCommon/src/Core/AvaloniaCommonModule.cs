/*
 * Registers this module with CModules and logs a debug message when the module is initialized.
 */
using Avalonia.Controls;
using AvaloniaCommon;
using AvaloniaCommon.Controls;
using AvaloniaCommon.Controls.Base;
using AvaloniaCommon.Converters;
using AvaloniaCommon.Dialogs;
using AvaloniaCommon.Misc;
using AvaloniaCommon.ViewModels;
using AvaloniaCommon.Windows;
using Core.Adapters;
using Core.Generator;
using Core.Misc;
using DynamicData.Binding;
using System.Threading.Tasks;

namespace Core
{
    [BuildShortNameMeta]
    [BuildInheritanceMeta]
    public class AvaloniaCommonModule : CModule<AvaloniaCommonSettings>
    {
        static AvaloniaCommonModule()
        {
            // Runs once, before the type is first used, so registration needs no explicit call.
            CModules.RegisterModule(CObject.Create<AvaloniaCommonModule>());
        }

        public override async Task Initialize()
        {
            // Initialization only logs the running application's name and awaits nothing.
            Log.Debug($"Initializing Avalonia common module for application {ICApplication.Instance.Name}.");
        }
    }
}
