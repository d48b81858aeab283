/*
 * Builds shared property-type descriptors once, in the static constructor, and writes the list of
 * types as JSON to a file, logging any failure instead of throwing.
 */
using System;
using System.Collections.Generic;
using Core;
using Core.Serializer;
using System.IO;

namespace DeviceModel.Model
{
	public static class Dynamic
	{
		public static IEnumerable<PropertyType> PropertyTypes;

		public static PropertyType DescriptionType;

		public static PropertyType TypeType;

		public static PropertyBag DeviceType;

		static Dynamic()
		{
			// Only this plain Description entry is serialized; the DescriptionType below, with its
			// ReadOnly child, is a separate instance that is not in this list.
			PropertyTypes = new List<PropertyType>
			{
				new PropertyType("Description", typeof(string))
			};
			DescriptionType = new PropertyType("Description", typeof(string))
			{
				IProperty.New("ReadOnly", false)
			};
			TypeType = new PropertyType("Type", typeof(System.Type))
			{
				IProperty.New("Description", "We needs this as interpretation hint.")
			};
			DeviceType = new PropertyType("Device", typeof(Device));
			try
			{
				string json = TextSerializer.WriteToString<IJson, IEnumerable<PropertyType>>(PropertyTypes);
				// The dump is best effort; any write failure is only logged, so static
				// initialisation still completes.
				File.WriteAllText("D:\\PropertyTypes.json", json);
			}
			catch (System.Exception e)
			{
				Log.Exception(e);
			}
		}
	}
}
