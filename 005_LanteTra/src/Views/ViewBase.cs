using Avalonia.Controls;
using LanteTra.ViewModels;

namespace LanteTra.Views
{
    /// <summary>
    /// Empty base that ties a view type to a ViewModelBase type.
    /// </summary>
    public class ViewBase<TViewModel> : UserControl
        where TViewModel : ViewModelBase
    {
    }
}
