/*
 * Models the read-only software version label PID with a GET response section that holds one
 * string label carrying a length hint of 32.
 */
using Core;
using RDM.PID.PD;

namespace RDM.PID.CompileTime.ESTA;

public class SoftwareVersionLabel : PIDDefinition
{
    public override ParameterId Pid => ParameterId.SOFTWARE_VERSION_LABEL;

    public override PIDCategory Category => PIDCategory.READONLY_PROPERTY;

    public SoftwareVersionLabel()
    {
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class GetResponse : PDSection
    {
        [Internal] public IProperty<string> SoftwareVersionLabelProperty;

        /// <summary>
        /// This attribute sits on the wrapper property, while the IProperty gets its own copy in
        /// the constructor; change both together.
        /// </summary>
        [LengthHint(32)]
        public string SoftwareVersionLabel
        {
            get => SoftwareVersionLabelProperty.Value;
            set => SoftwareVersionLabelProperty.Value = value;
        }

        public GetResponse()
        {
            SoftwareVersionLabelProperty = AddCompileTimeProperty(nameof(SoftwareVersionLabel), (string)null!);
            // Attaches the same hint of 32 to the property object, so code that works through the
            // IProperty sees it too.
            SoftwareVersionLabelProperty.AddAttribute(new LengthHint(32));
        }
    }
}
