/*
 * Shows a product-picking dialog whose view model closes it, and hands back the chosen ProductInfo
 * or null.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using AvaloniaDialogs.Views;
using LanteTra.Models.DeviceConfiguration;
using LanteTra.ViewModels;

namespace LanteTra.Dialogs
{
    public partial class SelectProductDialog : BaseDialog<ProductInfo>
    {
        public SelectProductDialog()
        {
            InitializeComponent();
            // Passing Close lets the view model end the dialog and supply the selected product as
            // its result.
            DataContext = new SelectProductDialogViewModel(Close);
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public static async Task<ProductInfo?> ShowSelectionAsync()
        {
            var dialog = new SelectProductDialog();
            var result = await dialog.ShowAsync();
            // A result without a value maps to null.
            return result.HasValue ? result.Value : null;
        }
    }
}
