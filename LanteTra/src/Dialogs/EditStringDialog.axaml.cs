/*
 * Single-string edit dialog: OK closes with the text box's current text, Cancel closes with null.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using AvaloniaDialogs.Views;

namespace LanteTra.Dialogs
{
    public partial class EditStringDialog : BaseDialog<string>
    {
        public EditStringDialog()
        {
            InitializeComponent(true);
        }

        /// <summary>
        /// Chains to the parameterless constructor so the markup is loaded before the named
        /// controls are set.
        /// </summary>
        public EditStringDialog(string? initialValue, string headerText = "Edit") : this()
        {
            // set header and initial value
            tbHeader.Text = headerText;
            // A null initial value shows as an empty box rather than null.
            txtValue.Text = initialValue ?? string.Empty;
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            btnOk.Click += BtnOk_Click;
            btnCancel.Click += BtnCancel_Click;
        }

        private void BtnOk_Click(object? sender, RoutedEventArgs e)
        {
            Close(txtValue.Text);
        }

        private void BtnCancel_Click(object? sender, RoutedEventArgs e)
        {
            Close(null);
        }
    }
}
