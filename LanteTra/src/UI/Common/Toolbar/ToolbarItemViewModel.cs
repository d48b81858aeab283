/*
 * Holds one toolbar entry's label, icon path and command. The text, icon and visibility are
 * source-generated observable properties, so bound views update when they change.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LanteTra.UI.Common.Toolbar;

public sealed partial class ToolbarItemViewModel : ObservableObject
{
    public ToolbarItemViewModel()
    {
    }

    public ToolbarItemViewModel(string text, string iconPath, ICommand command)
    {
        // The backing fields are set directly, so no change notifications fire during
        // construction.
        this.text = text;
        this.iconPath = iconPath;
        Command = command;
    }

    [ObservableProperty]
    private string text = string.Empty;

    [ObservableProperty]
    private string iconPath = string.Empty;

    [ObservableProperty]
    private bool isVisible = true;

    public ICommand Command
    {
        get; init;
    }
}
