/*
 * Defines the parameter data for the file-transfer commit parameter, with request and response
 * sections for both GET and SET registered in the constructor so that a section can be created for
 * each command class. Each section holds its values in IProperty fields created with defaults, and
 * the public properties read and write through those fields. Both responses report a status, a
 * data word, the commit flags, a 16-bit file CRC and a six-byte expected UID. A subclass reuses
 * the whole layout under a second parameter id.
 */
namespace RDM.DeviceComponents.FTC
{
    using global::RDM.PID.PD;
    using Core;
    using Core.Net.Misc;

    public class FTC_Commit : PIDDefinition
    {
        public override ParameterId Pid => ParameterId.FTC_COMMIT;
        
        /// <summary>
        /// Four command classes are registered with one section type each, so the request and the
        /// reply of GET and of SET each have their own layout.
        /// </summary>
        public FTC_Commit()
        {
            Register<GetRequest>(RDMCommandClass.GET);
            Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
            Register<SetRequest>(RDMCommandClass.SET);
            Register<SetResponse>(RDMCommandClass.SET_RESPONSE);
        }

        public class GetRequest : PDSection
        {
            [Internal] public IProperty<byte> SessionIdProperty;
            /// <summary>
            /// The GET sections type the commit flags as FTC_TransferFlags, while the SET sections
            /// carry the same field as a raw ushort.
            /// </summary>
            [Internal] public IProperty<FTC_TransferFlags> CommitFlagsProperty;
            public byte SessionId { get => SessionIdProperty.Value; set => SessionIdProperty.Value = value; }
            public FTC_TransferFlags CommitFlags { get => CommitFlagsProperty.Value; set => CommitFlagsProperty.Value = value; }

            public GetRequest()
            {
                SessionIdProperty = AddCompileTimeProperty(nameof(SessionId), (byte)0);
                // A new request starts with session zero and default flags until the caller sets
                // them.
                CommitFlagsProperty = AddCompileTimeProperty(nameof(CommitFlags), default(FTC_TransferFlags));
            }
        }
        public class GetResponse : PDSection
        {
            [Internal] public IProperty<FTC_ResponseStatus> ResponseStatusProperty;
            [Internal] public IProperty<uint> ResponseDataProperty;
            [Internal] public IProperty<FTC_TransferFlags> CommitFlagsProperty;
            [Internal] public IProperty<ushort> CalculatedFileCRCProperty;
            /// <summary>
            /// The expected UID is held as six raw bytes rather than as an RdmUid.
            /// </summary>
            [Internal] public IProperty<ByteData> ExpectedRdmUidProperty;
            public FTC_ResponseStatus ResponseStatus { get => ResponseStatusProperty.Value; set => ResponseStatusProperty.Value = value; }
            public uint ResponseData { get => ResponseDataProperty.Value; set => ResponseDataProperty.Value = value; }
            public FTC_TransferFlags CommitFlags { get => CommitFlagsProperty.Value; set => CommitFlagsProperty.Value = value; }
            public ushort CalculatedFileCRC { get => CalculatedFileCRCProperty.Value; set => CalculatedFileCRCProperty.Value = value; }
            [LengthHint(6)] public ByteData ExpectedRdmUid { get => ExpectedRdmUidProperty.Value; set => ExpectedRdmUidProperty.Value = value; }

            public GetResponse()
            {
                ResponseStatusProperty = AddCompileTimeProperty(nameof(ResponseStatus), default(FTC_ResponseStatus));
                ResponseDataProperty = AddCompileTimeProperty(nameof(ResponseData), 0u);
                CommitFlagsProperty = AddCompileTimeProperty(nameof(CommitFlags), default(FTC_TransferFlags));
                CalculatedFileCRCProperty = AddCompileTimeProperty(nameof(CalculatedFileCRC), (ushort)0);
                // Starts as a six-byte zero buffer, matching the length hint.
                ExpectedRdmUidProperty = AddCompileTimeProperty(nameof(ExpectedRdmUid), new ByteData(6));
                // The length hint is attached to the IProperty as well as to the public property
                // declaration, so code that works from the property object also sees it.
                ExpectedRdmUidProperty.AddAttribute(new LengthHint(6));
            }
        }
        public class SetRequest : PDSection
        {
            [Internal] public IProperty<byte> SessionIdProperty;
            /// <summary>
            /// Unlike GetRequest, the flags here are a plain ushort, so callers set the bits
            /// numerically.
            /// </summary>
            [Internal] public IProperty<ushort> CommitFlagsProperty;
            public byte SessionId { get => SessionIdProperty.Value; set => SessionIdProperty.Value = value; }
            public ushort CommitFlags { get => CommitFlagsProperty.Value; set => CommitFlagsProperty.Value = value; }

            public SetRequest()
            {
                SessionIdProperty = AddCompileTimeProperty(nameof(SessionId), (byte)0);
                CommitFlagsProperty = AddCompileTimeProperty(nameof(CommitFlags), (ushort)0);
            }
        }
        public class SetResponse : PDSection
        {
            [Internal] public IProperty<FTC_ResponseStatus> ResponseStatusProperty;
            [Internal] public IProperty<uint> ResponseDataProperty;
            /// <summary>
            /// As in the SET request, the flags are a ushort here.
            /// </summary>
            [Internal] public IProperty<ushort> CommitFlagsProperty;
            [Internal] public IProperty<ushort> CalculatedFileCRCProperty;
            [Internal] public IProperty<ByteData> ExpectedRdmUidProperty;
            public FTC_ResponseStatus ResponseStatus { get => ResponseStatusProperty.Value; set => ResponseStatusProperty.Value = value; }
            public uint ResponseData { get => ResponseDataProperty.Value; set => ResponseDataProperty.Value = value; }
            public ushort CommitFlags { get => CommitFlagsProperty.Value; set => CommitFlagsProperty.Value = value; }
            public ushort CalculatedFileCRC { get => CalculatedFileCRCProperty.Value; set => CalculatedFileCRCProperty.Value = value; }
            [LengthHint(6)] public ByteData ExpectedRdmUid { get => ExpectedRdmUidProperty.Value; set => ExpectedRdmUidProperty.Value = value; }

            public SetResponse()
            {
                ResponseStatusProperty = AddCompileTimeProperty(nameof(ResponseStatus), default(FTC_ResponseStatus));
                ResponseDataProperty = AddCompileTimeProperty(nameof(ResponseData), 0u);
                CommitFlagsProperty = AddCompileTimeProperty(nameof(CommitFlags), (ushort)0);
                CalculatedFileCRCProperty = AddCompileTimeProperty(nameof(CalculatedFileCRC), (ushort)0);
                // Same six-byte zero default and length hint as the GET response.
                ExpectedRdmUidProperty = AddCompileTimeProperty(nameof(ExpectedRdmUid), new ByteData(6));
                ExpectedRdmUidProperty.AddAttribute(new LengthHint(6));
            }
        }
    }
    /// <summary>
    /// Shares all four registered sections with FTC_Commit and changes only the parameter id it
    /// answers to.
    /// </summary>
    public class FTC_Commit_Old : FTC_Commit
    {
        public override ParameterId Pid => ParameterId.FTC_COMMIT_OLD;
    }
}
