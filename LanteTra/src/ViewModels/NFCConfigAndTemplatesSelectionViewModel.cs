/*
 * Builds the list of selectable fixtures from the product catalog and passes the user's choices
 * back to the owning page through two callbacks. Each catalog product is wrapped in a
 * FixtureSelectionItem once, at construction, so the collection is a copy made at that moment.
 * SelectFixtureCommand passes the chosen item's product to the product callback, and
 * PerformNfcReadCommand calls the read callback.
 */
using LanteTra.Models.DeviceConfiguration;
using LanteTra.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace LanteTra.ViewModels
{
    public sealed class NFCConfigAndTemplatesSelectionViewModel : ObservableObject
    {
        private readonly Action<ProductInfo> onProductSelected;
        private readonly Action onPerformNfcRead;

        public ObservableCollection<FixtureSelectionItem> Fixtures { get; }
        public IRelayCommand<FixtureSelectionItem> SelectFixtureCommand { get; }
        public IRelayCommand PerformNfcReadCommand { get; }

        public NFCConfigAndTemplatesSelectionViewModel(Action<ProductInfo> onProductSelected, Action onPerformNfcRead)
        {
            this.onProductSelected = onProductSelected;
            this.onPerformNfcRead = onPerformNfcRead;
            Fixtures = new ObservableCollection<FixtureSelectionItem>(
                ProductInfoService.Instance.Products.Select(product => new FixtureSelectionItem(product)));
            SelectFixtureCommand = new RelayCommand<FixtureSelectionItem>(SelectFixture);
            PerformNfcReadCommand = new RelayCommand(() => this.onPerformNfcRead());
        }

        private void SelectFixture(FixtureSelectionItem? fixture)
        {
            // A null command parameter, such as a binding with no item, is ignored so the product
            // callback never receives null.
            if (fixture is not null)
                onProductSelected(fixture.Product);
        }
    }
}
