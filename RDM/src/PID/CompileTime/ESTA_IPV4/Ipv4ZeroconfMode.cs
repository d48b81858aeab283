/*
 * Declares the IPV4_ZEROCONF_MODE definition, with the same layout as IPV4_CURRENT_ADDRESS. The
 * SET request and GET response hold an interface identifier plus a one-byte Status, and the GET
 * request holds only the identifier.
 */
using Core;

using RDM.PID;

namespace RDM.PID.CompileTime.ESTA_IPV4
{
	public class Ipv4ZeroconfMode : PIDDefinition
	{
		public override ParameterId Pid => RDM.ParameterId.IPV4_ZEROCONF_MODE;

        /// <summary>
        /// Three command classes are registered. GET needs its own section because the query is
        /// scoped by an interface identifier.
        /// </summary>
        public Ipv4ZeroconfMode()
		{
            this.Register<SetRequest>( RDMCommandClass.SET );
            this.Register<GetRequest>( RDMCommandClass.GET );
            this.Register<GetResponse>( RDMCommandClass.GET_RESPONSE );
        }

		public class SetRequest : PD.PDSection
		{
            [Internal]
			public IProperty<uint> InterfaceIdentifierProperty;
            [Internal]
			public IProperty<byte> StatusProperty;


			public uint InterfaceIdentifier
			{
				get => InterfaceIdentifierProperty.Value;
				set => InterfaceIdentifierProperty.Value = value;
			}

			public byte Status
			{
				get => StatusProperty.Value;
				set => StatusProperty.Value = value;
			}

			public SetRequest()
			{
				InterfaceIdentifierProperty = AddCompileTimeProperty( "InterfaceIdentifier", ( uint ) 0 );
				// InterfaceIdentifier is a uint and Status is a byte, both starting at 0, so
				// Status spans 0–255.
				StatusProperty = AddCompileTimeProperty( "Status", ( byte ) 0 );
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
                // The identifier is the only data a GET sends.
                InterfaceIdentifierProperty = AddCompileTimeProperty( "InterfaceIdentifier", ( uint ) 0 );
            }
		}

		public class GetResponse : PD.PDSection
		{
			[Internal]
			public IProperty<uint> InterfaceIdentifierProperty;
			[Internal]
			public IProperty<byte> StatusProperty;


			public uint InterfaceIdentifier
			{
				get => InterfaceIdentifierProperty.Value;
				set => InterfaceIdentifierProperty.Value = value;
			}

			public byte Status
			{
				get => StatusProperty.Value;
				set => StatusProperty.Value = value;
			}

			public GetResponse()
			{
				InterfaceIdentifierProperty = AddCompileTimeProperty( "InterfaceIdentifier", ( uint ) 0 );
				// Mirrors SetRequest field for field, so a value read back can be sent again
				// unchanged.
				StatusProperty = AddCompileTimeProperty( "Status", ( byte ) 0 );
			}
		}
	}
}
