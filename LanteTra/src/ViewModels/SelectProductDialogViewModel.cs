/*
 * Offers the products the ProductInfoService instance holds when the dialog is built, and reports
 * the choice through the close callback. A picked product is passed on, a null command parameter
 * is ignored and leaves the dialog open, and closing passes null.
 */
using CommunityToolkit.Mvvm.Input;
using LanteTra.Models.DeviceConfiguration;
using LanteTra.Services;

namespace LanteTra.ViewModels;

/// <summary>Lists the catalogue products; picking one closes the dialog with it, closing with null.</summary>
public sealed class SelectProductDialogViewModel : ViewModelBase
{
    public SelectProductDialogViewModel(Action<ProductInfo?> close)
    {
        SelectProductCommand = new RelayCommand<ProductInfo>(product =>
        {
            if (product is not null)
            {
                close(product);
            }
        });
        CloseCommand = new RelayCommand(() => close(null));
    }

    public IReadOnlyList<ProductInfo> Products { get; } = ProductInfoService.Instance.Products;

    public IRelayCommand<ProductInfo> SelectProductCommand { get; }

    public IRelayCommand CloseCommand { get; }
}
