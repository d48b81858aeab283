/*
 * Wraps a template list for one device configuration in a dialog that closes with either a chosen
 * template or nothing. The list is built with persistImmediately set, so adding, renaming,
 * deleting and importing write to TemplateService at once, and closing has nothing to commit. New
 * templates are captured from the configuration passed in. The list's commands and collection are
 * passed through, and its notifications are raised again with this object as sender.
 */
using LanteTra.Models.DeviceConfiguration;
using System;
using System.Collections.ObjectModel;
using System.Threading.Channels;
using CalraNo.telrebex;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using LanteTra.Dialogs;
using LanteTra.Services;
using LanteTra.ViewModels;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace LanteTra.ViewModels
{
    public sealed class TemplateDialogViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        private readonly DeviceConfiguration configuration;

        public TemplateListViewModel TemplateList { get; }
        public ObservableCollection<DeviceTemplateEntry> Templates => TemplateList.Templates;
        public string DeviceName => configuration.Product.DisplayName;

        public IAsyncRelayCommand AddCommand => TemplateList.AddCommand;
        public IAsyncRelayCommand ImportCommand => TemplateList.ImportCommand;
        public IRelayCommand CloseCommand { get; }
        public IRelayCommand<DeviceTemplateEntry> ApplyCommand { get; }
        public IAsyncRelayCommand<DeviceTemplateEntry> RenameCommand => TemplateList.RenameCommand;
        public IAsyncRelayCommand<DeviceTemplateEntry> ExportCommand => TemplateList.ExportCommand;
        public IAsyncRelayCommand<DeviceTemplateEntry> DeleteCommand => TemplateList.DeleteCommand;
        public event EventHandler<NfcNotification>? NotificationRequested;

        public TemplateDialogViewModel(DeviceConfiguration configuration, Action<DeviceTemplateEntry?> close)
        {
            this.configuration = configuration;
            // A new template's content comes from capturing the current configuration under the
            // name the user typed.
            TemplateList = new TemplateListViewModel(
                configuration.Product,
                persistImmediately: true,
                name => TemplateService.Instance.Capture(name, configuration));
            // Forwarding keeps the view subscribed to this object alone while the list raises the
            // notifications.
            TemplateList.NotificationRequested += (_, notification) => NotificationRequested?.Invoke(this, notification);

            // Cancelling passes null and applying passes the chosen entry, so the caller can tell
            // the two outcomes apart.
            CloseCommand = new RelayCommand(() => close(null));
            ApplyCommand = new RelayCommand<DeviceTemplateEntry>(template => close(template));
        }
    }
}
