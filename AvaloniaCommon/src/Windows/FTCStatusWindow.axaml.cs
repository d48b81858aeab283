/*
 * Displays an FTC transfer session in a window that binds to itself. On close it disposes the log
 * subscription held by the session's view model.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Core.Ext;
using DeviceModel.Model;
using RDM.FTC;
using System.Collections.ObjectModel;

namespace AvaloniaCommon.Windows;

/// <summary>Interaction logic for FTCStatusWindow.xaml</summary>
public partial class FTCStatusWindow : Window
{
    /// <summary>
    /// One-way binding mode: the window receives the session from a binding but never writes it
    /// back to the source.
    /// </summary>
    public static readonly Avalonia.StyledProperty<FTC_Session> FTCSessionProperty =
        Avalonia.AvaloniaProperty.Register<FTCStatusWindow, FTC_Session>(nameof(FTCSession), defaultBindingMode: BindingMode.OneWay);

    public FTC_Session FTCSession { get => GetValue(FTCSessionProperty); set => SetValue(FTCSessionProperty, value); }

    public FTCStatusWindow()
    {
        InitializeComponent();
        // XAML bindings resolve against the window itself, so they reach the session through
        // FTCSession.
        DataContext = this;

        var LogModel1 = new ObservableCollection<Core.ILogItem>() { };

        var LogModel2 = new ObservableCollection<Core.ILogItem>() { };
    }

    protected override void OnClosed(EventArgs e)
    {
        (FTCSession?.ViewModel as ViewModels.FTC_SessionViewModel)?.LogSubscription?.Dispose();
        base.OnClosed(e);
    }
}
