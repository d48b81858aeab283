/*
 * View class typed to AboutViewModel through ViewBase, loading its markup when constructed.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace LanteTra.Views;

public partial class AboutView : ViewBase<LanteTra.ViewModels.AboutViewModel>
{
    public AboutView()
    {
        // Controls declared in the markup exist only after this call.
        InitializeComponent();
    }
}
