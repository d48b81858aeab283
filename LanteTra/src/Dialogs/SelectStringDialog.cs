using System.Collections.Generic;
using Avalonia.Controls;
using AvaloniaDialogs.Views;

namespace LanteTra.Dialogs;

/// <summary>
/// Dialoag to select one string from a list of strings.
/// </summary>
public partial class SelectStringDialog : BaseDialog<int>
{
    private IEnumerable<string> _choices;

    public SelectStringDialog()
    {
        InitializeComponent();
        // Placeholder only; this constructor never sets ItemsSource or subscribes to selection.
        _choices = new List<string> { "None" };
    }

    public SelectStringDialog(IEnumerable<string> inpChoices, string headerText = "Please select one of the options")
    {
        InitializeComponent();
        _choices = inpChoices;
        tbHeader.Text = headerText;
        // Display order matches the index returned by Close.
        lbItems.ItemsSource = _choices;

        lbItems.SelectionChanged += LbItems_SelectionChanged;
    }

    /// <summary>
    /// When we select an item, close and remove the dialog.
    /// </summary>
    private void LbItems_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Any selection change closes at once, so there is no confirm step; the result is the
        // zero-based index, or -1 if the selection was cleared.
        Close(lbItems.SelectedIndex);
    }
}
