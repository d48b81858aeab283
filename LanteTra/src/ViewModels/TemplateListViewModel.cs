/*
 * Holds the editable template list for one product and runs add, import, rename, export and delete
 * on it. With persistImmediately set, the entries are the stored objects and each change reaches
 * TemplateService at once. Otherwise the list holds clones, and nothing is stored until Commit
 * replaces the product's templates with the list contents. New entries come from the
 * createTemplate delegate supplied by the owner and get their names from RequestNameAsync.
 * Outcomes are reported through NotificationRequested rather than shown here.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CalraNo.telrebex;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using LanteTra.Dialogs;
using LanteTra.Models.DeviceConfiguration;
using LanteTra.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace LanteTra.ViewModels
{
    public sealed partial class TemplateListViewModel : ObservableObject
    {
        private const string LogSource = "Template";
        /// <summary>
        /// Fixed at construction; decides whether each edit writes through to TemplateService or
        /// waits for Commit.
        /// </summary>
        private readonly bool persistImmediately;
        /// <summary>
        /// Builds a new entry from a user-entered name; the owner decides what the entry contains.
        /// </summary>
        private readonly Func<string, DeviceTemplateEntry> createTemplate;

        [ObservableProperty]
        private DeviceTemplateEntry? selectedTemplate;

        public ProductInfo Product { get; }
        public ObservableCollection<DeviceTemplateEntry> Templates { get; } = new();
        public IAsyncRelayCommand AddCommand { get; }
        public IAsyncRelayCommand ImportCommand { get; }
        public IAsyncRelayCommand<DeviceTemplateEntry> RenameCommand { get; }
        public IAsyncRelayCommand<DeviceTemplateEntry> ExportCommand { get; }
        public IAsyncRelayCommand<DeviceTemplateEntry> DeleteCommand { get; }
        public event EventHandler<NfcNotification>? NotificationRequested;

        public TemplateListViewModel(ProductInfo product, bool persistImmediately, Func<string, DeviceTemplateEntry> createTemplate)
        {
            Product = product;
            this.persistImmediately = persistImmediately;
            this.createTemplate = createTemplate;

            AddCommand = new AsyncRelayCommand(AddAsync);
            ImportCommand = new AsyncRelayCommand(ImportAsync);
            RenameCommand = new AsyncRelayCommand<DeviceTemplateEntry?>(RenameAsync);
            ExportCommand = new AsyncRelayCommand<DeviceTemplateEntry?>(ExportAsync);
            DeleteCommand = new AsyncRelayCommand<DeviceTemplateEntry?>(DeleteAsync);

            foreach (var template in TemplateService.Instance.GetTemplatesFor(product))
            {
                // A list that persists immediately edits the stored entries. Otherwise copies are edited
                // and committed later, so cancelling cannot leave unsaved changes behind.
                Templates.Add(persistImmediately ? template : TemplateService.Clone(template));
            }
        }

        /// <summary>
        /// In persist-immediately mode this does nothing, because every edit is already stored. In
        /// deferred mode it replaces the whole stored set, so removals and renames reach the store
        /// here too.
        /// </summary>
        public void Commit()
        {
            if (!persistImmediately)
            {
                TemplateService.Instance.ReplaceTemplatesFor(Product, Templates);
            }
        }

        /// <summary>
        /// Stamps the entry with this product's key and display name before inserting it, so
        /// captured or imported templates belong to this product whatever they carried. The new
        /// entry becomes the selection.
        /// </summary>
        public void Add(DeviceTemplateEntry template)
        {
            template.DeviceKey = TemplateService.GetDeviceKey(Product);
            template.DeviceName = Product.DisplayName;
            Templates.Add(template);
            if (persistImmediately)
            {
                TemplateService.Instance.Add(template);
            }

            SelectedTemplate = template;
        }

        private async Task AddAsync()
        {
            // A cancelled dialog or a blank name yields null, and nothing is created.
            var name = await RequestNameAsync(string.Empty);
            if (name is null)
            {
                return;
            }

            Add(createTemplate(name));
            Notify($"Template '{name}' saved", NfcNotificationKind.Success);
        }

        private async Task RenameAsync(DeviceTemplateEntry? template)
        {
            if (template is null)
            {
                return;
            }

            var name = await RequestNameAsync(template.Name);
            if (name is null)
            {
                return;
            }

            // The name changes on the entry object itself; in deferred mode that object is a
            // clone, so the store keeps the old name until Commit.
            template.Name = name;
            if (persistImmediately)
            {
                TemplateService.Instance.Save();
            }

            // Replacing the row refreshes the display; a selected row is selected again afterwards.
            var index = Templates.IndexOf(template);
            if (index >= 0)
            {
                var wasSelected = ReferenceEquals(SelectedTemplate, template);
                Templates[index] = template;
                if (wasSelected)
                {
                    SelectedTemplate = template;
                }
            }
        }

        private async Task DeleteAsync(DeviceTemplateEntry? template)
        {
            if (template is null)
            {
                return;
            }

            var confirmed = await new ConfirmationDialog($"Delete template '{template.Name}'?", "Delete", "Cancel").ShowAsync();
            if (confirmed != true)
            {
                return;
            }

            // Clearing the selection first means observers never keep a selected entry that is no
            // longer in the list.
            if (ReferenceEquals(SelectedTemplate, template))
            {
                SelectedTemplate = null;
            }

            Templates.Remove(template);

            if (persistImmediately)
            {
                // In deferred mode the removal reaches the store only when Commit replaces the
                // set.
                TemplateService.Instance.Remove(template);
            }
        }

        private async Task ExportAsync(DeviceTemplateEntry? template)
        {
            if (template is null)
            {
                return;
            }

            // The suggested file name is derived from the template name, and a cancelled save
            // dialog returns null.
            var destination = await FileDialogService.Shared.SaveFileAsync(
                null,
                "Export template",
                TemplateService.GetFileName(template.Name),
                new[] { "ctl" });
            if (destination is null)
            {
                return;
            }

            try
            {
                await using var stream = await destination.OpenWriteAsync();
                // The entry in this list is serialized, so in deferred mode a rename that has not
                // been committed is exported as well.
                await stream.WriteAsync(TemplateService.Instance.Serialize(template));
                Notify($"Template '{template.Name}' exported", NfcNotificationKind.Success);
            }
            catch (Exception ex)
            {
                // Failures to open or write the file are logged with their details, while the user
                // sees only a short message.
                LogService.Instance.Error(LogSource, "Exporting the template failed", ex);
                Notify("Exporting the template failed", NfcNotificationKind.Error);
            }
        }

        private async Task ImportAsync()
        {
            var source = await FileDialogService.Shared.OpenFileAsync(
                null,
                "Import template",
                new[] { "ctl" });
            if (source is null)
            {
                return;
            }

            try
            {
                await using var stream = await source.OpenReadAsync();
                var template = TemplateService.Instance.Deserialize(stream);
                // A file that parses but has no parameter values is rejected the same way as one
                // that does not parse.
                if (template is null || template.ParameterValues.Count == 0)
                {
                    Notify("Template import failed", NfcNotificationKind.Error);
                    return;
                }

                // For example, "  Stage  " becomes "Stage", and an empty or whitespace-only name
                // becomes "Imported template".
                template.Name = string.IsNullOrWhiteSpace(template.Name) ? "Imported template" : template.Name.Trim();
                // A fresh identifier lets importing the same file more than once create separate templates.
                template.Id = Guid.NewGuid().ToString("N");
                // Add overwrites the device key and name, so a template exported for another
                // product is filed under this one.
                Add(template);
                Notify($"Template '{template.Name}' imported", NfcNotificationKind.Success);
            }
            catch (Exception ex)
            {
                LogService.Instance.Error(LogSource, "Importing the template failed", ex);
                Notify("Template import failed", NfcNotificationKind.Error);
            }
        }

        /// <summary>
        /// Returns the trimmed text, or null when the dialog gives no value or only whitespace. For
        /// example, "  Warm  " gives "Warm" and "   " gives null.
        /// </summary>
        public static async Task<string?> RequestNameAsync(string initialValue)
        {
            var dialog = new EditStringDialog(initialValue, "Template name");
            var result = await dialog.ShowAsync();
            var value = result.HasValue ? result.Value?.Trim() : null;
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        /// <summary>
        /// Every notification from this list carries the "Template" source.
        /// </summary>
        private void Notify(string message, NfcNotificationKind kind) =>
            NotificationRequested?.Invoke(this, new NfcNotification(LogSource, message, kind));
    }

}
