using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LanteTra.Services;

/// <summary>
/// One modal overlay over the main view (for example the NFC scan view); the shells bind
/// <see cref="Content"/> and <see cref="IsVisible"/> (or <see cref="IsOpen"/>).
/// </summary>
public sealed class OverlayService : ObservableObject
{
    private Control? content;

    public static OverlayService Instance { get; } = new();

    private OverlayService()
    {
    }

    public Control? Content
    {
        get => content;
        private set
        {
            if (SetProperty(ref content, value))
            {
                OnPropertyChanged(nameof(IsVisible));
                OnPropertyChanged(nameof(IsOpen));
            }
        }
    }

    public bool IsVisible => Content is not null;

    public bool IsOpen => IsVisible;

    /// <summary>Replaces whatever overlay is shown.</summary>
    public void Show(Control control) => Content = control;

    public void Hide() => Content = null;
}
