/*
 * Presents a dialog whose result is a bool: the Accept button closes it with true and Decline with
 * false. OnInitialized reads Mode and, in view-only mode, hides the instruction panel and Decline
 * button.
 */
using AvaloniaDialogs.Views;
using Avalonia.Interactivity;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Media;

namespace LanteTra.Dialogs
{
    public partial class EULADialog : BaseDialog<bool>
    {
        public EULAWindowMode Mode { get; set; }

        public EULADialog() {
            this.InitializeComponent();
        }

        public EULADialog(EULAWindowMode mode) : this()
        {
            Mode = mode;
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Apply dialog settings

            // Dialog Mode
            if (Mode == EULAWindowMode.ViewOnly)
            {
                InstructionPanel.IsVisible = false;
                btnDecline.IsVisible = false;
                // In view-only mode Accept is the only choice left, relabelled as an
                // acknowledgement, and it still closes the dialog with true.
                btnAccept.Content = "OK";
            }



            // Assign event handlers
            btnAccept.Click += BtnAccept_Click;
            btnDecline.Click += BtnDecline_Click;
        }

        private void BtnAccept_Click(object? sender, RoutedEventArgs e) {
            Close(true);
        }

        private void BtnDecline_Click(object? sender, RoutedEventArgs e) {
            Close(false);
        }
    }
}
