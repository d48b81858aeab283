/*
 * Builds the inspector UI for values of type CSourceList<FileSlot>. CreateControls wraps the
 * property's value in one FTCDirectoryInspector, stretches it across two grid columns, and returns
 * it as a one-element list.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Core;
using Core.Misc.DynamicData;
using RDM.FTC;
using System.Collections.Generic;

namespace AvaloniaCommon;

/// <summary>
/// Inspects the file transfer directory
/// </summary>
[Core.Misc.HandlesTypes(typeof(Core.Misc.DynamicData.CSourceList<FileSlot>))]
public class FTC_InspectorBuilder : Controls.PropertyInspector
{

	/// <summary>
	/// Creates inspector
	/// </summary>
	/// <param name="p"></param>
	/// <returns></returns>
	public override IEnumerable<Avalonia.Controls.Control> CreateControls(
		IProperty p,
		bool forceReadOnly = false,
		bool compact = false,
		uint level = 0,
		bool createCheckbox = false,
		Controls.ObjectInspector? inspector = null)
	{
		List<Avalonia.Controls.Control> ?controls = [];

		// The "as" conversion gives a null Directory when the value is null or of another type, so
		// the control is still created rather than throwing.
		var control = new FTCDirectoryInspector()
		{
			Directory = p.Value as Core.Misc.DynamicData.CSourceList<FileSlot>,
		};

		Grid.SetColumnSpan(control, 2);
		controls.Add(control);

		return controls;
	}
} // end class FTC_InspectorBuilder
