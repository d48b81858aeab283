using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace LanteTra.Views
{
    /// <summary>
    /// Code-behind for the home page; commands bind via runtime DataContext.
    /// </summary>
    public class HomeView : UserControl
    {
        public HomeView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// loadXaml false skips XAML loading, leaving the control without content.
        /// </summary>
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
