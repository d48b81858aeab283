using Avalonia.Controls;

namespace LanteTra.UserControls;

public partial class ParameterGridView : UserControl
{
    public ParameterGridView()
    {
        // Compiled bindings expect the DataContext to be a ParameterGridViewModel.
        InitializeComponent();
    }
}
