using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using DynamicData;
using RDM.FTC;

namespace AvaloniaCommon;

/// <summary>
/// File Transfer directory inspector
/// </summary>
public partial class FTCDirectoryInspector : UserControl
{
	/// <summary>
	/// Directory Property
	/// </summary>
	public static readonly StyledProperty<DynamicData.IObservableList<FileSlot>?>
		DirectoryProperty =
			AvaloniaProperty.Register<FTCDirectoryInspector, DynamicData.IObservableList<FileSlot>?>(
								nameof(Directory));

	/// <summary>
	/// getter setter for Directory Property Binding
	/// </summary>
	public DynamicData.IObservableList<FileSlot>? Directory
	{
		// The grid binds to Directory.Items by reflection, so a null directory leaves the table
		// empty rather than failing.
		get { return GetValue(DirectoryProperty); }
		set { SetValue(DirectoryProperty, value); }
	}

	/// <summary>
	/// Rows bind their buttons to ViewModel.Download and ViewModel.Upload on each FileSlot,
	/// resolved by reflection at run time.
	/// </summary>
	public FTCDirectoryInspector()
	{
		InitializeComponent();
	}
}
