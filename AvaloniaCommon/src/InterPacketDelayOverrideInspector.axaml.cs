using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using RDM.FTC;

namespace AvaloniaCommon;

/// <summary>
/// InterPacketDelay Override (Enable/Value) inspector
/// </summary>
public partial class InterPacketDelayOverrideInspector : UserControl
{
	/// <summary>
	/// InterPacketDelay Override Property
	/// </summary>
	public static readonly StyledProperty<InterPacketDelayOverride?>
		InterPacketDelayOverrideProperty =
			AvaloniaProperty.Register<InterPacketDelayOverrideInspector,
										InterPacketDelayOverride?>(
								nameof(InterPacketDelayOverride));

	/// <summary>
	/// getter setter for Override Property Binding
	/// </summary>
	public InterPacketDelayOverride? InterPacketDelayOverride
	{
		// The switch and the value box both bind to this object by reflection; a null value leaves
		// both unbound.
		get { return GetValue(InterPacketDelayOverrideProperty); }
		set { SetValue(InterPacketDelayOverrideProperty, value); }
	}


	/// <summary>
	/// The value box is disabled while Enabled is false, so OverrideValue is edited only with the
	/// override switched on. The 0-100 range is shown only as a watermark here.
	/// </summary>
	public InterPacketDelayOverrideInspector()
	{
		InitializeComponent();
	}

} // end class InterPacketDelayOverrideInspector
