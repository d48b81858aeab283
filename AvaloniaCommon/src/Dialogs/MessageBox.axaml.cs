/*
 * Dialog that shows a text message with a set of buttons chosen by MessageBoxType, which defaults
 * to Ok. It closes with the MessageBoxResult that matches the clicked button. Both values are
 * Avalonia styled properties, so the markup can bind to them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using AvaloniaDialogs.Views;

namespace AvaloniaCommon.Dialogs;

public partial class MessageBox : BaseDialog<MessageBoxResult>
{
    /// <summary>
    /// Declared with new, this hides the base dialog's Message member with a property registered on
    /// MessageBox itself.
    /// </summary>
    public new static readonly StyledProperty<string> MessageProperty =
        AvaloniaProperty.Register<MessageBox, string>(nameof(Message));

    public new string Message
    {
        get => GetValue<string>(MessageProperty);
        set => SetValue<string>(MessageProperty, value);
    }

    public static readonly StyledProperty<MessageBoxType> MessageBoxTypeProperty =
        AvaloniaProperty.Register<MessageBox, MessageBoxType>(nameof(MessageBoxType), MessageBoxType.Ok);

    public MessageBoxType MessageBoxType
    {
        get => GetValue<MessageBoxType>(MessageBoxTypeProperty);
        set => SetValue<MessageBoxType>(MessageBoxTypeProperty, value);
    }

    public MessageBox(MessageBoxType msgBoxType, string msg)
    {
        // Both properties are set before InitializeComponent, so the values are already in place
        // when the markup loads and binds to them.
        this.MessageBoxType = msgBoxType;
        this.Message = msg;
        InitializeComponent();
    }

    private void OnOkClick(object? sender, RoutedEventArgs e)
    {
        this.Close(MessageBoxResult.Ok);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        this.Close(MessageBoxResult.Cancel);
    }

    private void OnYesClick(object? sender, RoutedEventArgs e)
    {
        this.Close(MessageBoxResult.Yes);
    }

    private void OnNoClick(object? sender, RoutedEventArgs e)
    {
        this.Close(MessageBoxResult.No);
    }
}
