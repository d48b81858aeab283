/*
 * Avalonia user control whose constructor builds the content defined in its markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using LanteTra.ViewModels;

namespace LanteTra.Views;

public partial class NFCConfigAndTemplatesSelectionView : UserControl
{
    public NFCConfigAndTemplatesSelectionView()
    {
        // Creates the controls declared in the paired markup file.
        this.InitializeComponent();
    }
}
