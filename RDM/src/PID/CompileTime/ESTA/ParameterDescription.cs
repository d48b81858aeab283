/*
 * Models the parameter description PID: a GET request names a parameter id, and the GET response
 * describes that parameter through its size, data type, command class, unit, prefix, limits and
 * text. The nested CommandClass enum encodes, as bit flags, which commands the described parameter
 * accepts. The response builds its properties in a fixed order in its constructor, including two
 * that have no typed accessor. The public properties read and write the kept handles.
 */
using Core;
using RDM.PID.PD;

namespace RDM.PID.CompileTime.ESTA;

public class ParameterDescription : PIDDefinition
{
    /// <summary>
    /// Each bit stands for one command, so the values combine with bitwise or.
    /// </summary>
    public enum CommandClass : byte
    {
        Get = 1 << 0,
        Set = 1 << 1,
        /// <summary>
        /// Get is 1 and Set is 2, so SetGet is 1 | 2 = 3; a parameter that allows both commands
        /// carries 3.
        /// </summary>
        SetGet = Get | Set,
    }

    /// <summary>
    /// There is no Category override, so the inherited one applies.
    /// </summary>
    public override ParameterId Pid => ParameterId.PARAMETER_DESCRIPTION;

    public ParameterDescription()
    {
        Register<GetRequest>(RDMCommandClass.GET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class GetRequest : PDSection
    {
        [Internal] public IProperty<ParameterId> RequestedParameterProperty;

        public ParameterId RequestedParameter
        {
            get => RequestedParameterProperty.Value;
            set => RequestedParameterProperty.Value = value;
        }

        public GetRequest()
        {
            // (ParameterId)0 is only the starting value until a real id is set.
            RequestedParameterProperty = AddCompileTimeProperty(nameof(RequestedParameter), (ParameterId)0);
        }
    }

    /// <summary>
    /// Fields are added in the constructor in this order: PID, size, data type, class, reserved type,
    /// unit, prefix, min, max, default, text.
    /// </summary>
    public class GetResponse : PDSection
    {
        [Internal] public IProperty<ParameterId> RequestedParameterProperty;
        [Internal] public IProperty<byte> PdlSizeProperty;
        [Internal] public IProperty<Datatype> DatatypeProperty;
        [Internal] public IProperty<CommandClass> ParameterCommandClassProperty;
        [Internal] public IProperty<Unit> UnitProperty;
        [Internal] public IProperty<UnitPrefix> UnitPrefixProperty;
        [Internal] public IProperty<uint> MinValueProperty;
        [Internal] public IProperty<uint> MaxValueProperty;
        [Internal] public IProperty<string> DescriptionProperty;

        public ParameterId RequestedParameter
        {
            get => RequestedParameterProperty.Value;
            set => RequestedParameterProperty.Value = value;
        }

        public byte PdlSize
        {
            get => PdlSizeProperty.Value;
            set => PdlSizeProperty.Value = value;
        }

        public Datatype Datatype
        {
            get => DatatypeProperty.Value;
            set => DatatypeProperty.Value = value;
        }

        public CommandClass ParameterCommandClass
        {
            get => ParameterCommandClassProperty.Value;
            set => ParameterCommandClassProperty.Value = value;
        }

        public Unit Unit
        {
            get => UnitProperty.Value;
            set => UnitProperty.Value = value;
        }

        public UnitPrefix UnitPrefix
        {
            get => UnitPrefixProperty.Value;
            set => UnitPrefixProperty.Value = value;
        }

        public uint MinValue
        {
            get => MinValueProperty.Value;
            set => MinValueProperty.Value = value;
        }

        public uint MaxValue
        {
            get => MaxValueProperty.Value;
            set => MaxValueProperty.Value = value;
        }

        public string Description
        {
            get => DescriptionProperty.Value;
            set => DescriptionProperty.Value = value;
        }
        public GetResponse()
        {
            RequestedParameterProperty = AddCompileTimeProperty(nameof(RequestedParameter), (ParameterId)0);
            PdlSizeProperty = AddCompileTimeProperty(nameof(PdlSize), (byte)0);
            DatatypeProperty = AddCompileTimeProperty(nameof(Datatype), (Datatype)0);
            // Starts at 0, which matches no named CommandClass member, until a value is set.
            ParameterCommandClassProperty = AddCompileTimeProperty(nameof(ParameterCommandClass), (CommandClass)0);
            // Holds its place between the command class and the unit. Its handle is not kept, so
            // no accessor reads it.
            AddCompileTimeProperty("Type", (byte)0);
            UnitProperty = AddCompileTimeProperty(nameof(Unit), (Unit)0);
            UnitPrefixProperty = AddCompileTimeProperty(nameof(UnitPrefix), (UnitPrefix)0);
            MinValueProperty = AddCompileTimeProperty(nameof(MinValue), 0u);
            MaxValueProperty = AddCompileTimeProperty(nameof(MaxValue), 0u);
            // Like Type, this is added only to hold its position between MaxValue and Description,
            // and no field keeps the handle.
            AddCompileTimeProperty("DefaultValue", 0u);
            // Added last, so the text follows every fixed-size field; it starts as null.
            DescriptionProperty = AddCompileTimeProperty(nameof(Description), (string)null!);
        }
    }
}
