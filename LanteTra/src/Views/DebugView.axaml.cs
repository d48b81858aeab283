/*
 * A debug panel whose click handlers each run one UI feature with fixed sample text: four
 * notification severities, three modal dialogs and three file-system pickers. Notifications and
 * pickers go through shared service instances, and each call receives this control as its first
 * argument. Dialogs are built and awaited directly, and their results are discarded. Each picker
 * handler starts in the user's Documents folder and reports its outcome through a notification: a
 * warning when nothing comes back, otherwise a success message showing the chosen path.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using LanteTra.Dialogs;
using LanteTra.Services;
using System;

namespace LanteTra.Views;

public partial class DebugView : UserControl
{
    public DebugView()
    {
        // Loads the control's paired XAML, so it must run before any element defined there is
        // used.
        this.InitializeComponent();
    }
    
    private void ShowNotification_Click(object? sender, RoutedEventArgs e)
    {
        NotificationService.Shared.ShowInfo(this, "Info", "This is an information notification.");
    }
    
    private void ShowSuccessNotification_Click(object? sender, RoutedEventArgs e)
    {
        NotificationService.Shared.ShowSuccess(this, "Success", "This is a success notification.");
    }
    
    private void ShowWarningNotification_Click(object? sender, RoutedEventArgs e)
    {
        NotificationService.Shared.ShowWarning(this, "Warning", "This is a warning notification.");
    }
    
    private void ShowErrorNotification_Click(object? sender, RoutedEventArgs e)
    {
        NotificationService.Shared.ShowError(this, "Error", "This is an error notification.");
    }
    
    /// <summary>
    /// The handler is async void because event delegates return void, so the caller cannot await
    /// the dialog.
    /// </summary>
    private async void ShowSelectStringDialog_Click(object? sender, RoutedEventArgs e)
    {
        var dialog = new SelectStringDialog(["First option", "Second option", "Third option"], "Please select one of the options");
        await dialog.ShowAsync();
    }
    
    private async void ShowEditStringDialog_Click(object? sender, RoutedEventArgs e)
    {
        var dialog = new EditStringDialog("Initial value", "Please edit the value");
        await dialog.ShowAsync();
    }

    private async void ShowInfoDialog_Click(object? sender, RoutedEventArgs e)
    {
        var dialog = new InfoDialog("This is an explanation of a feature. It can span multiple lines and wraps automatically when the text gets longer than the available width.", "Information", "OK");
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Extensions are passed without leading dots, and a null result is reported as a warning
    /// instead of a path.
    /// </summary>
    private async void ShowOpenFileDialog_Click(object? sender, RoutedEventArgs e)
    {
        var file = await FileDialogService.Shared.OpenFileAsync(
            this,
            "Open a template file",
            ["ctl", "json"],
            GetDebugStartPath()
        );

        if (file is null)
            NotificationService.Shared.ShowWarning(this, "Open File", "No file selected.");
        else
            NotificationService.Shared.ShowSuccess(this, "Open File", file.Path.ToString());
    }

    private async void ShowSaveFileDialog_Click(object? sender, RoutedEventArgs e)
    {
        // The third argument is the suggested file name, and its extension matches the single
        // allowed filter.
        var file = await FileDialogService.Shared.SaveFileAsync(
            this,
            "Save a template file",
            "debug-export.ctl",
            ["ctl"],
            GetDebugStartPath()
        );

        if (file is null)
            NotificationService.Shared.ShowWarning(this, "Save File", "No file selected.");
        else
            NotificationService.Shared.ShowSuccess(this, "Save File", file.Path.ToString());
    }

    private async void ShowSelectFolderDialog_Click(object? sender, RoutedEventArgs e)
    {
        var folder = await FileDialogService.Shared.SelectFolderAsync(
            this,
            "Select a folder",
            GetDebugStartPath()
        );

        if (folder is null)
            NotificationService.Shared.ShowWarning(this, "Select Folder", "No folder selected.");
        else
            NotificationService.Shared.ShowSuccess(this, "Select Folder", folder.Path.ToString());
    }

    /// <summary>
    /// Shared by all three picker handlers so that they open in the same folder.
    /// </summary>
    private static string GetDebugStartPath()
    {
        return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }
}
