/*
 * Defines the parameter data for the file-transfer cancel parameter: a SET request carrying a
 * session id, and a SET response carrying a status and a 32-bit data word. Both are registered
 * against their command classes so the matching section type can be created for each.
 */
namespace RDM.DeviceComponents.FTC
{
    using global::RDM.PID.PD;
    using Core;

    public class FTC_Cancel : PIDDefinition
    {
        public override ParameterId Pid => ParameterId.FTC_CANCEL;
        
        public FTC_Cancel()
        {
            // Only SET and SET_RESPONSE are registered; no GET layout is defined for this
            // parameter.
            Register<SetRequest>(RDMCommandClass.SET);
            Register<SetResponse>(RDMCommandClass.SET_RESPONSE);
        }

        public class SetRequest : PDSection
        {
            [Internal] public IProperty<byte> SessionIdProperty;
            public byte SessionId { get => SessionIdProperty.Value; set => SessionIdProperty.Value = value; }

            public SetRequest()
            {
                SessionIdProperty = AddCompileTimeProperty(nameof(SessionId), (byte)0);
            }
        }
        public class SetResponse : PDSection
        {
            [Internal] public IProperty<FTC_ResponseStatus> ResponseStatusProperty;
            [Internal] public IProperty<uint> ResponseDataProperty;
            public FTC_ResponseStatus ResponseStatus { get => ResponseStatusProperty.Value; set => ResponseStatusProperty.Value = value; }
            public uint ResponseData { get => ResponseDataProperty.Value; set => ResponseDataProperty.Value = value; }

            public SetResponse()
            {
                ResponseStatusProperty = AddCompileTimeProperty(nameof(ResponseStatus), default(FTC_ResponseStatus));
                ResponseDataProperty = AddCompileTimeProperty(nameof(ResponseData), 0u);
            }
        }
    }
    /// <summary>
    /// Inherits every registered section unchanged and answers only to a second parameter id, so
    /// both ids share one layout.
    /// </summary>
    public class FTC_Cancel_Old : FTC_Cancel
    {
        public override ParameterId Pid => ParameterId.FTC_CANCEL_OLD;
    }
}
