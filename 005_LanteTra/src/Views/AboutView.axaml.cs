using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace LanteTra.Views;

public class AboutView : ViewBase<LanteTra.ViewModels.AboutViewModel>
{

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
    internal global::LanteTra.Views.ViewBase<LanteTra.ViewModels.AboutViewModel> self;

    public AboutView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0"), ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
        this.self = this.FindNameScope()?.Find<global::LanteTra.Views.ViewBase<LanteTra.ViewModels.AboutViewModel>>("self");
    }
}
