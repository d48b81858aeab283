/*
 * Declares the IPV4_STATIC_ADDRESS definition. The SET request and GET response share one layout:
 * interface identifier, IPv4 address and netmask. The GET request carries only the interface
 * identifier that picks which interface to read.
 */
using Core;

using RDM.PID;

namespace RDM.PID.CompileTime.ESTA_IPV4
{
	public class Ipv4StaticAddress : PIDDefinition
	{
		public override ParameterId Pid => RDM.ParameterId.IPV4_STATIC_ADDRESS;


		/// <summary>
		/// Registers SET, GET and GET_RESPONSE, the same three command classes as the other IPv4
		/// definitions.
		/// </summary>
		public Ipv4StaticAddress()
		{
            this.Register<SetRequest>( RDMCommandClass.SET );
            this.Register<GetRequest>( RDMCommandClass.GET );
            this.Register<GetResponse>( RDMCommandClass.GET_RESPONSE );
        }

		public class SetRequest : PD.PDSection
		{
            [Internal]
			public IProperty<uint> InterfaceIdentifierProperty;
            /// <summary>
            /// The whole address is held in one uint. Which octet sits in the high byte depends on
            /// how callers pack it, because nothing here converts it.
            /// </summary>
            [Internal]
			public IProperty<uint> IPv4AddressProperty;
            /// <summary>
            /// Netmask is a single byte, 0–255, not a four-octet value like the address.
            /// </summary>
            [Internal]
			public IProperty<byte> NetmaskProperty;


			public uint InterfaceIdentifier
			{
				get => InterfaceIdentifierProperty.Value;
				set => InterfaceIdentifierProperty.Value = value;
			}

			public uint IPv4Address
			{
				get => IPv4AddressProperty.Value;
				set => IPv4AddressProperty.Value = value;
			}

			public byte Netmask
			{
				get => NetmaskProperty.Value;
				set => NetmaskProperty.Value = value;
			}

			public SetRequest()
			{
				InterfaceIdentifierProperty = AddCompileTimeProperty( "InterfaceIdentifier", ( uint ) 0 );
				IPv4AddressProperty = AddCompileTimeProperty( "IPv4Address", ( uint ) 0 );
				// All three default to 0, so a request that was never filled in names interface 0
				// with address 0 and netmask 0.
				NetmaskProperty = AddCompileTimeProperty( "Netmask", ( byte )0 );
			}
		}

		public class GetRequest : PD.PDSection
		{
			[Internal]
            public IProperty<uint> InterfaceIdentifierProperty;


			public uint InterfaceIdentifier
			{
				get => InterfaceIdentifierProperty.Value;
				set => InterfaceIdentifierProperty.Value = value;
			}

            public GetRequest()
            {
                // Only the identifier; the address and netmask come back in GetResponse.
                InterfaceIdentifierProperty = AddCompileTimeProperty( "InterfaceIdentifier", ( uint ) 0 );
            }
		}

		public class GetResponse : PD.PDSection
		{
			[Internal]
			public IProperty<uint> InterfaceIdentifierProperty;
			[Internal]
			public IProperty<uint> IPv4AddressProperty;
			[Internal]
			public IProperty<byte> NetmaskProperty;


			public uint InterfaceIdentifier
			{
				get => InterfaceIdentifierProperty.Value;
				set => InterfaceIdentifierProperty.Value = value;
			}

			public uint IPv4Address
			{
				get => IPv4AddressProperty.Value;
				set => IPv4AddressProperty.Value = value;
			}

			public byte Netmask
			{
				get => NetmaskProperty.Value;
				set => NetmaskProperty.Value = value;
			}

			public GetResponse()
			{
				InterfaceIdentifierProperty = AddCompileTimeProperty( "InterfaceIdentifier", ( uint ) 0 );
				IPv4AddressProperty = AddCompileTimeProperty( "IPv4Address", ( uint ) 0 );
				// Same field order and types as SetRequest, so a value read back has the same
				// layout as one sent.
				NetmaskProperty = AddCompileTimeProperty( "Netmask", ( byte ) 0 );
			}
		}
	}
}
