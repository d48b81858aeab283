using Avalonia.Interactivity;
using AvaloniaDialogs.Views;

namespace LanteTra.Dialogs;

public partial class EULADialog : BaseDialog<bool>
{
}
