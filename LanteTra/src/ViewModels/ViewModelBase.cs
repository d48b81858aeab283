using CommunityToolkit.Mvvm.ComponentModel;

namespace LanteTra.ViewModels;

/// <summary>
/// Base of every view model: property change notification from the MVVM toolkit.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
