using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace LanteTra.Views
{
    /// <summary>
    /// Code-behind for the home page; commands bind via runtime DataContext.
    /// </summary>
    public partial class HomeView : UserControl
    {
        public HomeView()
        {
            InitializeComponent();
        }
    }
}
