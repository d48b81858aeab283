using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.MicroCom;
using Avalonia.VisualTree;
using Core.Misc.DynamicData;
using RDM.FTC;
using System.Reflection.Emit;

namespace AvaloniaCommon;

/// <summary>
/// Supplies the value part of a labelled inspector for InterPacketDelayOverride properties: an
/// InterPacketDelayOverrideInspector bound to the property's current value.
/// </summary>
[Core.Misc.HandlesTypes(typeof(InterPacketDelayOverride))]
public class OverrideInspectorBuilder : Controls.LabelledPropertyInspector
{
	public override Avalonia.Controls.Control CreateValueControl(
		Core.IProperty p,
		bool compact = false)
	{
		// The direct cast throws InvalidCastException if Value holds another type, but a null
		// Value simply passes through.
		var overrideController = new InterPacketDelayOverrideInspector()
		{
			InterPacketDelayOverride = (InterPacketDelayOverride?)p.Value,
		};

		return overrideController;
	}
} // end class OverrideInspectorBuilder
