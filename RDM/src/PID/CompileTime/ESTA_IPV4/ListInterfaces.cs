/*
 * Declares the LIST_INTERFACES definition. Its single GET_RESPONSE section holds a list of
 * interface descriptors, each a nested section with a uint identifier and a ushort hardware type.
 */
using System.Collections.Generic;

using Core;

using RDM.PID;

namespace RDM.PID.CompileTime.ESTA_IPV4
{
	public class ListInterfaces : PIDDefinition
	{
		public override ParameterId Pid => RDM.ParameterId.LIST_INTERFACES;


        public ListInterfaces()
		{
            this.Register<GetResponse>( RDMCommandClass.GET_RESPONSE );
        }

		/// <summary>
		/// Is itself a PDSection but is not registered with the definition; it is used only as the
		/// element type of GetResponse.Interfaces.
		/// </summary>
		public class InterfaceDescriptor : PD.PDSection
		{
			[Internal]
			public IProperty<uint> InterfaceIdentifierProperty;
			[Internal]
			public IProperty<ushort> InterfaceHardwareTypeProperty;


			public uint InterfaceIdentifier
			{
				get => InterfaceIdentifierProperty.Value;
				set => InterfaceIdentifierProperty.Value = value;
			}

			public ushort InterfaceHardwareType
			{
				get => InterfaceHardwareTypeProperty.Value;
				set => InterfaceHardwareTypeProperty.Value = value;
			}

			public InterfaceDescriptor()
			{
				InterfaceIdentifierProperty = AddCompileTimeProperty( "InterfaceIdentifier", ( uint ) 0 );
				// The identifier defaults to 0, and the hardware type is a ushort defaulting to 0.
				InterfaceHardwareTypeProperty = AddCompileTimeProperty( "InterfaceHardwareType", ( ushort ) 0 );
			}
		}

		public class GetResponse : PD.PDSection
		{
			[Internal]
			public IProperty<List<InterfaceDescriptor>> InterfacesProperty;


			public List<InterfaceDescriptor> Interfaces
			{
				get => InterfacesProperty.Value;
				set => InterfacesProperty.Value = value;
			}

			public GetResponse()
			{
				// Each response gets its own new list, so instances never share entries, and a
				// response that was never filled in has zero interfaces.
				InterfacesProperty = AddCompileTimeProperty( "Interfaces", new List<InterfaceDescriptor>() );
			}
		}
	}
}
