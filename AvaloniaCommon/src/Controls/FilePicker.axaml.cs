/*
 * A user control that lets the user pick one local file through the platform storage provider and
 * publishes its path. The path goes into SelectedFile, a two-way styled property, so bound sources
 * receive it. OpenFilePickerCommand runs the dialog asynchronously. Binary files are offered
 * first, with an all-files fallback.
 */
#region

using System.Reactive;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Platform.Storage;
using Core;
using Core.Misc;
using ReactiveUI;

#endregion

namespace AvaloniaCommon.Controls;

public partial class FilePicker : UserControl
{
    /// <summary>
    /// Registered with a two-way default binding mode, so a binding to SelectedFile writes the
    /// picked path back to its source without naming a mode.
    /// </summary>
    public static readonly StyledProperty<object> SelectedFileProperty =
        AvaloniaProperty.Register<FilePicker, object>(nameof(SelectedFile), default, false, BindingMode.TwoWay);

    public static readonly StyledProperty<object> WatermarkProperty =
        AvaloniaProperty.Register<FilePicker, object>(nameof(Watermark), default, false, BindingMode.OneWay);

    public FilePicker()
    {
        InitializeComponent();
        OpenFilePickerCommand = ReactiveCommand.Create(OpenFilePicker);
    }

    public object SelectedFile
    {
        get => GetValue(SelectedFileProperty);
        set => SetValue(SelectedFileProperty, value);
    }

    public object Watermark
    {
        get => GetValue(WatermarkProperty);
        set => SetValue(WatermarkProperty, value);
    }

    public ICommand OpenFilePickerCommand { get; }

    private async Task OpenFilePicker()
    {
        // A control that is not attached to a top level has no storage provider, so the command
        // returns without opening a dialog.
        TopLevel? topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            return;
        }

        var storageProvider = topLevel.StorageProvider;

        // Start async operation to open the dialog.
        IReadOnlyList<IStorageFile> result = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = $"Select File",
            AllowMultiple = false,
            FileTypeFilter = [
                new FilePickerFileType("Binary Files") { Patterns = ["*.bin"] },
                new FilePickerFileType("All Files") { Patterns = ["*"] }
            ]
        });

        // A cancelled dialog yields an empty list. A file with no local path is ignored. Either
        // way, SelectedFile keeps its previous value.
        if (result.Count > 0)
        {
            string? path = result[0].TryGetLocalPath();
            if (path != null)
            {
                this.SelectedFile = path;
            }
        }
    }
}
