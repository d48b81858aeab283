using Avalonia.Interactivity;
using AvaloniaDialogs.Views;

namespace LanteTra.Dialogs
{
    /// <summary>
    /// Shows an explanation with a title and a single button; closing it yields true.
    /// </summary>
    public partial class InfoDialog : BaseDialog<bool>
    {
        public InfoDialog()
        {
            InitializeComponent();
        }

        public InfoDialog(string message, string title = "Information", string buttonText = "OK") : this()
        {
            tbMessage.Text = message;
            tbTitle.Text = title;
            btnOk.Content = buttonText;
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            btnOk.Click += BtnOk_Click;
        }

        private void BtnOk_Click(object? sender, RoutedEventArgs e)
        {
            Close(true);
        }
    }
}
