/*
 * Home view tied to its view model type; its constructor loads the matching Avalonia XAML markup.
 */
using Avalonia.Controls;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using LanteTra.ViewModels;
using Avalonia.Logging;
using Avalonia.Markup.Xaml;

#nullable disable

namespace LanteTra.Views
{
    public partial class IpTesterHomeView : ViewBase<IpTesterHomeViewModel>
    {
        public IpTesterHomeView()
        {
            // Without this load, no markup-declared controls appear.
            AvaloniaXamlLoader.Load(this);
        }
    }
}
