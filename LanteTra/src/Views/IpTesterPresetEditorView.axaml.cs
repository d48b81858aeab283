/*
 * Avalonia code-behind that loads the view's markup, then gives its list and combo controls item
 * templates and a group panel built in code.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using LanteTra.ViewModels;

namespace LanteTra.Views;

public partial class IpTesterPresetEditorView : UserControl
{
    public IpTesterPresetEditorView()
    {
        // Must run first: it creates the named controls used below, so assigning templates before
        // it would fail.
        InitializeComponent();
        // The item templates are built in code (IpTesterPresetEditorView.TemplateBuilders and .ItemTemplates).
        ParameterGroups.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)TemplateBuilders.BuildGroupsPanel());
        // Both lambda arguments are ignored, so each generated control reads its item through
        // DataContext bindings.
        ParameterGroups.ItemTemplate = new FuncDataTemplate<IpTesterParameterGroup>((_, _) => TemplateBuilders.BuildTileGroup());
        Differences.ItemTemplate = new FuncDataTemplate<IpTesterValueDiff>((_, _) => TemplateBuilders.BuildDiffRow());
        ProductBox.ItemTemplate = new FuncDataTemplate<IpTesterProductOption>((_, _) => ItemTemplates.BuildTrimmedText());
        ModeBox.ItemTemplate = new FuncDataTemplate<IpTesterModeOption>((_, _) => ItemTemplates.BuildTrimmedText());
        // Errors and warnings are both plain strings and differ only in the text control built for
        // them.
        ErrorList.ItemTemplate = new FuncDataTemplate<string>((_, _) => ItemTemplates.BuildErrorText());
        WarningList.ItemTemplate = new FuncDataTemplate<string>((_, _) => ItemTemplates.BuildBannerText());
    }
}
