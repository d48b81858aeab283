/*
 * Runs a dialog for managing templates across products, or for picking one in Apply mode. Each
 * product that is selected gets one deferred TemplateListViewModel, cached so that edits survive
 * switching between products. Selecting a product or a template rebuilds ParameterGrid, first
 * writing the previous grid's values back into their template. Confirm flushes the grid and
 * commits every cached list; Cancel closes without storing anything. In Apply mode confirming
 * needs a selected template, which is passed to close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalraNo.telrebex;
using LanteTra.Models.DeviceConfiguration;
using LanteTra.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LanteTra.ViewModels
{
    public sealed partial class TemplateManagerDialogViewModel : ObservableObject
    {
        /// <summary>
        /// Receives the selected template on an Apply confirm, and null on a Manage confirm or on
        /// cancel.
        /// </summary>
        private readonly Action<DeviceTemplateEntry?> close;
        /// <summary>
        /// One list per product visited, keyed by ProductInfo; Confirm commits every one of them.
        /// </summary>
        private readonly Dictionary<ProductInfo, TemplateListViewModel> lists = new();
        /// <summary>
        /// The template whose values ParameterGrid shows; FlushEdits writes the grid back into it.
        /// </summary>
        private DeviceTemplateEntry? editedTemplate;

        [ObservableProperty]
        private ProductInfo? selectedProduct;

        [ObservableProperty]
        private TemplateListViewModel? templateList;

        [ObservableProperty]
        private ParameterGridViewModel? parameterGrid;

        public TemplateManagerMode Mode { get; }
        public IReadOnlyList<ProductInfo> Products { get; }
        public bool CanSelectProduct => Mode == TemplateManagerMode.Manage;
        public string ConfirmText => Mode == TemplateManagerMode.Apply ? "Select" : "OK";
        public IRelayCommand ConfirmCommand { get; }
        public IRelayCommand CancelCommand { get; }
        public event EventHandler<NfcNotification>? NotificationRequested;

        public TemplateManagerDialogViewModel(
            TemplateManagerMode mode,
            ProductInfo? product,
            DeviceTemplateEntry? initialTemplate,
            Action<DeviceTemplateEntry?> close,
            string? selectedTemplateId = null)
        {
            Mode = mode;
            this.close = close;
            // Outside Manage mode a given product is the only choice offered; otherwise every
            // template product is listed.
            Products = product is not null && mode != TemplateManagerMode.Manage
                ? new[] { product }
                : TemplateService.GetTemplateProducts();

            ConfirmCommand = new RelayCommand(Confirm, CanConfirm);
            CancelCommand = new RelayCommand(() => close(null));
            // Setting SelectedProduct runs OnSelectedProductChanged, which creates TemplateList. A
            // product that is not in Products is still used as given.
            SelectedProduct = product is null ? Products.FirstOrDefault() : Products.FirstOrDefault(p => ReferenceEquals(p, product)) ?? product;
            if (initialTemplate is not null)
            {
                // The initial template becomes a new, selected entry of the list, stored only on
                // confirm.
                TemplateList?.Add(initialTemplate);
            }
            else if (TemplateList is not null && !string.IsNullOrWhiteSpace(selectedTemplateId))
            {
                // When no entry has this id, the selection becomes null and no grid is shown.
                TemplateList.SelectedTemplate = TemplateList.Templates.FirstOrDefault(t => t.Id == selectedTemplateId);
            }
        }

        partial void OnSelectedProductChanged(ProductInfo? oldValue, ProductInfo? newValue)
        {
            // The detail editor must never show values from the previous product.
            if (TemplateList is not null)
            {
                // Unsubscribing stops the old list's selection changes from rebuilding the grid.
                // The old list stays cached with its edits.
                TemplateList.PropertyChanged -= OnListPropertyChanged;
            }

            if (newValue is null)
            {
                TemplateList = null;
            }
            else
            {
                if (!lists.TryGetValue(newValue, out var list))
                {
                    // Each product owns an independent copy of its stored templates, committed on confirm.
                    list = new TemplateListViewModel(newValue, persistImmediately: false, name => TemplateService.CreateDefault(name, newValue));
                    list.NotificationRequested += OnListNotificationRequested;

                    lists[newValue] = list;
                }

                TemplateList = list;
                TemplateList.PropertyChanged += OnListPropertyChanged;
            }

            UpdateParameterGrid();
        }

        private void OnListPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(TemplateListViewModel.SelectedTemplate))
            {
                UpdateParameterGrid();
            }
        }

        private void OnListNotificationRequested(object? sender, NfcNotification notification) =>
            NotificationRequested?.Invoke(this, notification);

        private void UpdateParameterGrid()
        {
            // Must run before editedTemplate is replaced, or the values in the current grid would
            // be lost.
            FlushEdits();

            editedTemplate = TemplateList?.SelectedTemplate;
            ParameterGrid = editedTemplate is null || SelectedProduct is null
                ? null
                : new ParameterGridViewModel(
                    TemplateService.CreateEditableParameters(editedTemplate, SelectedProduct),
                    setNetworkValuesSnackbar: true);
            // CanConfirm depends on the selection, so the command's enabled state is checked again
            // here.
            ConfirmCommand.NotifyCanExecuteChanged();
        }

        private void FlushEdits()
        {
            if (editedTemplate is not null && ParameterGrid is not null)
            {
                TemplateService.UpdateFrom(editedTemplate, ParameterGrid.Parameters);
            }
        }

        /// <summary>
        /// Manage mode can always confirm; Apply mode needs a selected template.
        /// </summary>
        private bool CanConfirm() => Mode != TemplateManagerMode.Apply || TemplateList?.SelectedTemplate is not null;

        private void Confirm()
        {
            // Flushing before the commits makes sure the values in the open grid are included in
            // what is stored.
            FlushEdits();
            foreach (var list in lists.Values)
            {
                list.Commit();
            }

            close(Mode == TemplateManagerMode.Apply ? TemplateList?.SelectedTemplate : null);
        }
    }
}
