/*
 * Yes/no dialog closing with true from the confirm button and false from cancel; the constructor
 * sets the message and both captions, and handlers are attached on initialization.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using AvaloniaDialogs.Views;

namespace LanteTra.Dialogs
{
    public partial class ConfirmationDialog : BaseDialog<bool>
    {
        public ConfirmationDialog()
        {
            InitializeComponent(true);
        }

        public ConfirmationDialog(string message, string confirmText = "Confirm", string cancelText = "Cancel")
        {
            // Loads the markup here, as this constructor does not chain to the parameterless one;
            // the named controls exist only afterward.
            InitializeComponent(true);
            tbMessage.Text = message;
            btnConfirm.Content = confirmText;
            btnCancel.Content = cancelText;
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            btnConfirm.Click += BtnConfirm_Click;
            btnCancel.Click += BtnCancel_Click;
        }

        private void BtnConfirm_Click(object? sender, RoutedEventArgs e)
        {
            Close(true);
        }

        private void BtnCancel_Click(object? sender, RoutedEventArgs e)
        {
            Close(false);
        }
    }
}
