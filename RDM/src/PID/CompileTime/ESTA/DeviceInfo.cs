/*
 * Declares the DEVICE_INFO definition: an empty GET request, and a GET response bundling eleven
 * fixed-width fields that describe the device, from protocol version and model id through DMX
 * footprint, personality, start address, sub-device count and sensor count. Unlike the other ESTA
 * definitions here, it does not override Category. When PDWriter writes a response, it walks the
 * bag with ForEach, so the bag's enumeration order decides the order of the bytes.
 */
using Core;

using RDM.PID;

namespace RDM.PID.CompileTime.ESTA
{
    public class DeviceInfo : PIDDefinition
    {
        public override ParameterId Pid => RDM.ParameterId.DEVICE_INFO;


        public DeviceInfo()
        {
            this.Register<GetRequest>( RDMCommandClass.GET );
            this.Register<GetResponse>( RDMCommandClass.GET_RESPONSE );
        }

        /// <summary>
        /// Registered for GET even though it adds no properties. A GET therefore still has a
        /// section object, carrying only the PIDDefinition property the base constructor adds.
        /// </summary>
        public class GetRequest : PD.PDSection
        {
            // no parameter data
        }

        /// <summary>
        /// Every field is a fixed-width integer or an enum. If each is written at its natural
        /// width, a response is 1+1+2+4+2+1+1+2+2+1 = 17 bytes, plus the width of ProductCategory's
        /// underlying type.
        /// </summary>
        public class GetResponse : PD.PDSection
        {
            [Internal]
            public IProperty<byte> ProtocolMajorProperty;
            [Internal]
            public IProperty<byte> ProtocolMinorProperty;
            [Internal]
            public IProperty<ushort> DeviceModelIdProperty;
            /// <summary>
            /// Held as the ProductCategory enum. PDWriter converts an enum to its underlying
            /// integer type before writing, so the enum's declared base type decides how many bytes
            /// this field takes.
            /// </summary>
            [Internal]
            public IProperty<ProductCategory> ProductCategoryProperty;
            [Internal]
            public IProperty<uint> SoftwareVersionIdProperty;
            [Internal]
            public IProperty<ushort> DmxFootprintProperty;
            [Internal]
            public IProperty<byte> DmxPersonalityProperty;
            [Internal]
            public IProperty<byte> PersonalityCountProperty;
            [Internal]
            public IProperty<ushort> DmxStartAddressProperty;
            [Internal]
            public IProperty<ushort> SubDeviceCountProperty;
            [Internal]
            public IProperty<byte> SensorCountProperty;

            
            public byte ProtocolMajor
            {
                get => ProtocolMajorProperty.Value;
                set => ProtocolMajorProperty.Value = value;
            }

            public byte ProtocolMinor
            {
                get => ProtocolMinorProperty.Value;
                set => ProtocolMinorProperty.Value = value;
            }

            public ushort DeviceModelId
            {
                get => DeviceModelIdProperty.Value;
                set => DeviceModelIdProperty.Value = value;
            }

            public ProductCategory ProductCategory
            {
                get => ProductCategoryProperty.Value;
                set => ProductCategoryProperty.Value = value;
            }

            public uint SoftwareVersionId
            {
                get => SoftwareVersionIdProperty.Value;
                set => SoftwareVersionIdProperty.Value = value;
            }

            public ushort DmxFootprint
            {
                get => DmxFootprintProperty.Value;
                set => DmxFootprintProperty.Value = value;
            }

            public byte DmxPersonality
            {
                get => DmxPersonalityProperty.Value;
                set => DmxPersonalityProperty.Value = value;
            }

            public byte PersonalityCount
            {
                get => PersonalityCountProperty.Value;
                set => PersonalityCountProperty.Value = value;
            }

            public ushort DmxStartAddress
            {
                get => DmxStartAddressProperty.Value;
                set => DmxStartAddressProperty.Value = value;
            }

            public ushort SubDeviceCount
            {
                get => SubDeviceCountProperty.Value;
                set => SubDeviceCountProperty.Value = value;
            }

            public byte SensorCount
            {
                get => SensorCountProperty.Value;
                set => SensorCountProperty.Value = value;
            }

            public GetResponse()
            {
                // Every property starts at zero. ProductCategory uses the cast (ProductCategory)0,
                // which is valid whether or not the enum defines a member for zero.
                ProtocolMajorProperty = AddCompileTimeProperty( "ProtocolMajor", ( byte ) 0 );
                ProtocolMinorProperty = AddCompileTimeProperty( "ProtocolMinor", ( byte ) 0 );
                DeviceModelIdProperty = AddCompileTimeProperty( "DeviceModelId", ( ushort ) 0 );
                ProductCategoryProperty = AddCompileTimeProperty( "ProductCategory", ( ProductCategory ) 0 );
                SoftwareVersionIdProperty = AddCompileTimeProperty( "SoftwareVersionId", ( uint ) 0 );
                DmxFootprintProperty = AddCompileTimeProperty( "DmxFootprint", ( ushort ) 0 );
                DmxPersonalityProperty = AddCompileTimeProperty( "DmxPersonality", ( byte ) 0 );
                PersonalityCountProperty = AddCompileTimeProperty( "PersonalityCount", ( byte ) 0 );
                // DmxStartAddress, like DmxFootprint and SubDeviceCount, is a ushort, so each
                // spans 0–65535.
                DmxStartAddressProperty = AddCompileTimeProperty( "DmxStartAddress", ( ushort ) 0 );
                SubDeviceCountProperty = AddCompileTimeProperty( "SubDeviceCount", ( ushort ) 0 );
                SensorCountProperty = AddCompileTimeProperty( "SensorCount", ( byte ) 0 );
            }
        }
    }
}
