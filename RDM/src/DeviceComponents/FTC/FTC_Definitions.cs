/*
 * Declares the wire layouts for the file-transfer parameters: initiate, download and upload. Each
 * PIDDefinition subclass binds a parameter id to one PDSection type for each RDM command class it
 * handles. Each section creates its fields as named properties with defaults in its constructor,
 * and the typed C# properties only forward to them. PDReader.ReadPropertyBag later walks a
 * section's properties and picks each one's read length from the LengthHint or PDFlexibleSizeHint
 * attributes attached here through AddAttribute. The _Old classes reuse their parent's sections
 * and registrations under a second parameter id.
 */
using RDM.PID.PD;
using Core;
using Core.Net.Misc;

namespace RDM.DeviceComponents.FTC
{

    /// <summary>
    /// Handles both GET and SET of the initiate parameter. GET_RESPONSE and SET_RESPONSE both map
    /// to the same Response layout, so a reply to either command exposes the same fields.
    /// </summary>
    public class FTC_Initiate : PIDDefinition
    {
        public override ParameterId Pid => ParameterId.FTC_INITIATE;
       public FTC_Initiate()
        {
            Register<GetRequest>(RDMCommandClass.GET);
            Register<Response>(RDMCommandClass.GET_RESPONSE);
            Register<SetRequest>(RDMCommandClass.SET);
            Register<Response>(RDMCommandClass.SET_RESPONSE);
        } 
        /// <summary>
        /// Request that opens a transfer session. It carries the file identity, the transfer flags,
        /// the file size, a 16-byte data field and two CRC fields. None of its fields counts as
        /// flexible, because FileData has a LengthHint, so PDReader never needs a sizeHint to read
        /// it.
        /// </summary>
        public class SetRequest : PDSection
        {
            /// <summary>
            /// Backing properties created in the constructor. The typed accessors below read and
            /// write their Value, so both views always hold the same data.
            /// </summary>
            [Internal]
            public IProperty<FTC_SessionId> SessionIdProperty;
            [Internal]
            public IProperty<byte> FileIdProperty;
            [Internal]
            public IProperty<ushort> FTCVersionProperty;
            [Internal]
            public IProperty<FTC_TransferFlags> TransferFlagsProperty;
            [Internal]
            public IProperty<uint> FileSizeProperty;
            [Internal]
            public IProperty<ByteData> FileDataProperty;
            [Internal]
            public IProperty<ushort> FileCRCProperty;
            [Internal]
            public IProperty<ushort> PacketCRCProperty;

            public FTC_SessionId SessionId { get => SessionIdProperty.Value; set => SessionIdProperty.Value = value; }
            public byte FileId { get => FileIdProperty.Value; set => FileIdProperty.Value = value; }
            public ushort FTCVersion { get => FTCVersionProperty.Value; set => FTCVersionProperty.Value = value; }
            public FTC_TransferFlags TransferFlags { get => TransferFlagsProperty.Value; set => TransferFlagsProperty.Value = value; }
            public uint FileSize { get => FileSizeProperty.Value; set => FileSizeProperty.Value = value; }
            /// <summary>
            /// This C# attribute mirrors the LengthHint that the constructor adds to
            /// FileDataProperty. PDReader looks only at the IProperty's Attributes, so the
            /// AddAttribute call is the one that shapes parsing.
            /// </summary>
            [LengthHint(16)]
            public ByteData FileData { get => FileDataProperty.Value; set => FileDataProperty.Value = value; }
            public ushort FileCRC { get => FileCRCProperty.Value; set => FileCRCProperty.Value = value; }
            public ushort PacketCRC { get => PacketCRCProperty.Value; set => PacketCRCProperty.Value = value; }
            public SetRequest()
            {
                // Until a session is assigned, SessionId holds the no-session-offered value, and
                // TransferFlags defaults to upload.
                SessionIdProperty = AddCompileTimeProperty<FTC_SessionId>("SessionId", FTC_SessionId.FTC_DEF_NO_SESSIONID_OFFERED);
                FileIdProperty = AddCompileTimeProperty<byte>("FileId", 0);
                FTCVersionProperty = AddCompileTimeProperty<ushort>("FTCVersion", 0);
                TransferFlagsProperty = AddCompileTimeProperty<FTC_TransferFlags>("TransferFlags", FTC_TransferFlags.FTC_TF_UPLOAD);
                FileSizeProperty = AddCompileTimeProperty<uint>("FileSize", 0);
                // FileData starts as a 16-byte buffer that matches its hint. When parsing, the
                // hint is capped by what is left in the stream, so with only 10 bytes remaining
                // just 10 are read into it.
                FileDataProperty = AddCompileTimeProperty<ByteData>("FileData", new ByteData(16));
                FileDataProperty.AddAttribute(new LengthHint(16));
                FileCRCProperty = AddCompileTimeProperty<ushort>("FileCRC", 0);
                PacketCRCProperty = AddCompileTimeProperty<ushort>("PacketCRC", 0);
            }
        }

        /// <summary>
        /// Query form of the initiate parameter. It names the session, file and protocol version,
        /// and carries TransferFlags as a raw ushort rather than as the FTC_TransferFlags type that
        /// the SET request uses.
        /// </summary>
        public class GetRequest : PDSection
        {
            [Internal]
            public IProperty<FTC_SessionId> SessionIdProperty;
            [Internal]
            public IProperty<byte> FileIdProperty;
            [Internal]
            public IProperty<ushort> FTCVersionProperty;
            [Internal]
            public IProperty<ushort> TransferFlagsProperty;

            public FTC_SessionId SessionId { get => SessionIdProperty.Value; set => SessionIdProperty.Value = value; }
            public byte FileId { get => FileIdProperty.Value; set => FileIdProperty.Value = value; }

            public ushort FTCVersion { get => FTCVersionProperty.Value; set => FTCVersionProperty.Value = value; }

            public ushort TransferFlags { get => TransferFlagsProperty.Value; set => TransferFlagsProperty.Value = value; }

            public GetRequest()
            {
                SessionIdProperty = AddCompileTimeProperty<FTC_SessionId>("SessionId", FTC_SessionId.FTC_DEF_NO_SESSIONID_OFFERED);
                FileIdProperty = AddCompileTimeProperty<byte>("FileId", 0);
                FTCVersionProperty = AddCompileTimeProperty<ushort>("FTCVersion", 0);
                TransferFlagsProperty = AddCompileTimeProperty<ushort>("TransferFlags", 0);
            }
        }

        /// <summary>
        /// Shared reply to GET and SET of the initiate parameter. Besides the status, it returns
        /// the session and file identity and the responder's transfer settings: capabilities, the
        /// data offset to start at, the block size, and several delay and byte-count fields. Every
        /// field is fixed-size, so the section parses without a sizeHint.
        /// </summary>
        public class Response : PDSection
        {
            [Internal]
            public IProperty<FTC_ResponseStatus> ResponseStatusProperty;
            [Internal]
            public IProperty<uint> ResponseDataProperty;
            [Internal]
            public IProperty<FTC_SessionId> SessionIdProperty;
            [Internal]
            public IProperty<byte> FileIdProperty;
            [Internal]
            public IProperty<ushort> FTCVersionProperty;
            [Internal]
            public IProperty<uint> FileSizeProperty;
            [Internal]
            public IProperty<FTC_Responder_Capabilities> CapabilitiesProperty;
            [Internal]
            public IProperty<uint> DataOffsetProperty;
            [Internal]
            public IProperty<byte> TransferBlockSizeProperty;
            [Internal]
            public IProperty<uint> InitialDelayTimeProperty;
            [Internal]
            public IProperty<ushort> InterPacketDelayTimeProperty;
            [Internal]
            public IProperty<uint> AccumulatedByteCountProperty;
            [Internal]
            public IProperty<ushort> AccumulatedByteDelayProperty;
            [Internal]
            public IProperty<ushort> ValidationDelayProperty;
            [Internal]
            public IProperty<ushort> MaxInterPacketDelayTimeProperty;


            public FTC_ResponseStatus ResponseStatus { get => ResponseStatusProperty.Value; set => ResponseStatusProperty.Value = value; }
            public uint ResponseData { get => ResponseDataProperty.Value; set => ResponseDataProperty.Value = value; }
            public FTC_SessionId SessionId { get => SessionIdProperty.Value; set => SessionIdProperty.Value = value; }
            public byte FileId { get => FileIdProperty.Value; set => FileIdProperty.Value = value; }
            public ushort FTCVersion { get => FTCVersionProperty.Value; set => FTCVersionProperty.Value = value; }
            public uint FileSize { get => FileSizeProperty.Value; set => FileSizeProperty.Value = value; }
            public FTC_Responder_Capabilities Capabilities { get => CapabilitiesProperty.Value; set => CapabilitiesProperty.Value = value; }
            public uint DataOffset { get => DataOffsetProperty.Value; set => DataOffsetProperty.Value = value; }
            public byte TransferBlockSize { get => TransferBlockSizeProperty.Value; set => TransferBlockSizeProperty.Value = value; }
            public uint InitialDelayTime { get => InitialDelayTimeProperty.Value; set => InitialDelayTimeProperty.Value = value; }
            public ushort InterPacketDelayTime { get => InterPacketDelayTimeProperty.Value; set => InterPacketDelayTimeProperty.Value = value; }
            public uint AccumulatedByteCount { get => AccumulatedByteCountProperty.Value; set => AccumulatedByteCountProperty.Value = value; }
            public ushort AccumulatedByteDelay { get => AccumulatedByteDelayProperty.Value; set => AccumulatedByteDelayProperty.Value = value; }
            public ushort ValidationDelay { get => ValidationDelayProperty.Value; set => ValidationDelayProperty.Value = value; }
            public ushort MaxInterPacketDelayTime { get => MaxInterPacketDelayTimeProperty.Value; set => MaxInterPacketDelayTimeProperty.Value = value; }

            public Response()
            {
                // Defaults to UNRESOLVED_ERROR so an unparsed or partly parsed reply never reads as
                // success.
                ResponseStatusProperty = AddCompileTimeProperty<FTC_ResponseStatus>("ResponseStatus",  FTC_ResponseStatus.FTC_RS_UNRESOLVED_ERROR);
                ResponseDataProperty = AddCompileTimeProperty<uint>("ResponseData", 0);
                SessionIdProperty = AddCompileTimeProperty<FTC_SessionId>("SessionId",  FTC_SessionId.FTC_DEF_NO_SESSIONID_OFFERED);
                FileIdProperty = AddCompileTimeProperty<byte>("FileId", 0);
                FTCVersionProperty = AddCompileTimeProperty<ushort>("FTCVersion", 0);
                FileSizeProperty = AddCompileTimeProperty<uint>("FileSize", 0);
                // The literal 0 converts implicitly to the enum type, so the default is the enum's
                // zero value.
                CapabilitiesProperty = AddCompileTimeProperty<FTC_Responder_Capabilities>("Capabilities", 0);
                DataOffsetProperty = AddCompileTimeProperty<uint>("DataOffset", 0);
                TransferBlockSizeProperty = AddCompileTimeProperty<byte>("TransferBlockSize", 0);
                InitialDelayTimeProperty = AddCompileTimeProperty<uint>("InitialDelayTime", 0);
                InterPacketDelayTimeProperty = AddCompileTimeProperty<ushort>("InterPacketDelayTime", 0);
                AccumulatedByteCountProperty = AddCompileTimeProperty<uint>("AccumulatedByteCount", 0);
                AccumulatedByteDelayProperty = AddCompileTimeProperty<ushort>("AccumulatedByteDelay", 0);
                ValidationDelayProperty = AddCompileTimeProperty<ushort>("ValidationDelay", 0);
                MaxInterPacketDelayTimeProperty = AddCompileTimeProperty<ushort>("MaxInterPacketDelayTime", 0);
            }
        }
    }
    /// <summary>
    /// Uses the same sections and registrations as FTC_Initiate under the FTC_INITIATE_OLD id; only
    /// Pid differs.
    /// </summary>
    public class FTC_Initiate_Old : FTC_Initiate {

        public override ParameterId Pid => ParameterId.FTC_INITIATE_OLD;

        public FTC_Initiate_Old() : base() { }
    }

    /// <summary>
    /// Download is handled through GET only. The request names the session, a command and an offset
    /// into the file, and the response returns a block of file data.
    /// </summary>
    public class FTC_Transfer_Download : PIDDefinition
    {
        public override ParameterId Pid => ParameterId.FTC_TRANSFER_DOWNLOAD;
        public FTC_Transfer_Download()
        {
            Register<GetRequest>(RDMCommandClass.GET);
            Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
        }

        public class GetRequest : PDSection
        {
            [Internal]
            public IProperty<byte> SessionIdProperty;
            [Internal]
            public IProperty<FTC_DownloadCommand> CommandProperty;
            [Internal]
            public IProperty<uint> DataOffsetProperty;

            /// <summary>
            /// SessionId is a plain byte here, not the FTC_SessionId type used by the initiate
            /// sections.
            /// </summary>
            public byte SessionId { get => SessionIdProperty.Value; set => SessionIdProperty.Value = value; }
            public FTC_DownloadCommand Command { get => CommandProperty.Value; set => CommandProperty.Value = value; }
            public uint DataOffset { get => DataOffsetProperty.Value; set => DataOffsetProperty.Value = value; }
            public GetRequest()
            {
                SessionIdProperty = AddCompileTimeProperty<byte>("SessionId", 0);
                // Command defaults to RESERVED, so a request built without setting it carries that
                // value.
                CommandProperty = AddCompileTimeProperty<FTC_DownloadCommand>("Command", FTC_DownloadCommand.RESERVED);
                DataOffsetProperty = AddCompileTimeProperty<uint>("DataOffset", 0);
            }
        }

        /// <summary>
        /// Data is the only flexible field, and it sits between fixed-size header fields and the
        /// trailing PacketCRC. PDReader leaves room for the CRC only when it is given a sizeHint,
        /// because it then subtracts the sizes of all other fields from the hint. Without a
        /// sizeHint, Data is sized from every byte left in the stream.
        /// </summary>
        public class GetResponse : PDSection
        {
            [Internal]
            public IProperty<FTC_ResponseStatus> ResponseStatusProperty;
            [Internal]
            public IProperty<uint> ResponseDataProperty;
            [Internal]
            public IProperty<byte> SessionIdProperty;
            [Internal]
            public IProperty<ByteData> DataProperty;
            [Internal]
            public IProperty<ushort> PacketCRCProperty;

            public FTC_ResponseStatus ResponseStatus { get => ResponseStatusProperty.Value; set => ResponseStatusProperty.Value = value; }
            public uint ResponseData { get => ResponseDataProperty.Value; set => ResponseDataProperty.Value = value; }
            public byte SessionId { get => SessionIdProperty.Value; set => SessionIdProperty.Value = value; }

            [PDFlexibleSizeHint]
            public ByteData Data { get => DataProperty.Value; set => DataProperty.Value = value; }
            public ushort PacketCRC { get => PacketCRCProperty.Value; set => PacketCRCProperty.Value =value; }
            public GetResponse()
            {
                ResponseStatusProperty = AddCompileTimeProperty<FTC_ResponseStatus>("ResponseStatus", FTC_ResponseStatus.FTC_RS_UNRESOLVED_ERROR);
                ResponseDataProperty = AddCompileTimeProperty<uint>("ResponseData", 0);
                SessionIdProperty = AddCompileTimeProperty<byte>("SessionId", 0);
                DataProperty = AddCompileTimeProperty<ByteData>("Data", new ByteData());
                // PDReader reads hints from the property's Attributes, and this call is what fills
                // them.
                DataProperty.AddAttribute( new PDFlexibleSizeHint());
                PacketCRCProperty = AddCompileTimeProperty<ushort>("PacketCRC", 0);
            }
        }
    }

    /// <summary>
    /// Uses the same download sections under the FTC_TRANSFER_DOWNLOAD_OLD id.
    /// </summary>
    public class FTC_Transfer_Download_Old : FTC_Transfer_Download {

        public override ParameterId Pid => ParameterId.FTC_TRANSFER_DOWNLOAD_OLD;

        public FTC_Transfer_Download_Old() : base() { }
    }

    /// <summary>
    /// Upload is handled through SET only. Each request carries an offset, a chunk of file data and
    /// a packet CRC, and the reply returns a status and a DataOffset.
    /// </summary>
    public class FTC_Transfer_Upload : PIDDefinition
    {
        public override ParameterId Pid => ParameterId.FTC_TRANSFER_UPLOAD;
        public FTC_Transfer_Upload()
        {
            Register<SetRequest>(RDMCommandClass.SET);
            Register<SetResponse>(RDMCommandClass.SET_RESPONSE);
        }

        /// <summary>
        /// FileData is flexible and is followed by PacketCRC. With a sizeHint of 71 and the other
        /// fields taking 1, 4 and 2 bytes, PDReader sizes FileData at 71 - 7 = 64 bytes.
        /// </summary>
        public class SetRequest : PDSection
        {
            [Internal]
            public IProperty<byte> SessionIdProperty;
            [Internal]
            public IProperty<uint> DataOffsetProperty;
            [Internal]
            public IProperty<ByteData> FileDataProperty;
            [Internal]
            public IProperty<ushort> PacketCRCProperty;

            public byte SessionId { get => SessionIdProperty.Value; set => SessionIdProperty.Value = value; }
            public uint DataOffset { get => DataOffsetProperty.Value; set => DataOffsetProperty.Value = value; }
            public ByteData FileData { get => FileDataProperty.Value; set => FileDataProperty.Value = value; }
            public ushort PacketCRC { get => PacketCRCProperty.Value; set => PacketCRCProperty.Value = value; }
            public SetRequest()
            {
                SessionIdProperty = AddCompileTimeProperty<byte>("SessionId", 0);
                DataOffsetProperty = AddCompileTimeProperty<uint>("DataOffset", 0);
                // FileData has no default buffer; it stays null until a caller assigns it or
                // PDReader fills it.
                FileDataProperty = AddCompileTimeProperty<ByteData>("FileData", null);
                FileDataProperty.AddAttribute(new PDFlexibleSizeHint());
                PacketCRCProperty = AddCompileTimeProperty<ushort>("PacketCRC", 0);
            }
        }

        /// <summary>
        /// Reply to one upload packet. Its fields are all fixed-size, and it reports a DataOffset
        /// next to the status.
        /// </summary>
        public class SetResponse : PDSection
        {
            [Internal]
            public IProperty<FTC_ResponseStatus> ResponseStatusProperty;
            [Internal]
            public IProperty<uint> ResponseDataProperty;
            [Internal]
            public IProperty<uint> DataOffsetProperty;

            public FTC_ResponseStatus ResponseStatus { get => ResponseStatusProperty.Value; set => ResponseStatusProperty.Value = value; }
            public uint ResponseData { get => ResponseDataProperty.Value; set => ResponseDataProperty.Value = value; }
            public uint DataOffset { get => DataOffsetProperty.Value; set => DataOffsetProperty.Value = value; }

            public SetResponse()
            {
                ResponseStatusProperty = AddCompileTimeProperty<FTC_ResponseStatus>("ResponseStatus", FTC_ResponseStatus.FTC_RS_UNRESOLVED_ERROR);
                ResponseDataProperty = AddCompileTimeProperty<uint>("ResponseData", 0);
                DataOffsetProperty = AddCompileTimeProperty<uint>("DataOffset", 0);
            }
        }
    }
    /// <summary>
    /// Uses the same upload sections under the FTC_TRANSFER_UPLOAD_OLD id.
    /// </summary>
    public class FTC_Transfer_Upload_Old : FTC_Transfer_Upload {

        public override ParameterId Pid => ParameterId.FTC_TRANSFER_UPLOAD_OLD;

        public FTC_Transfer_Upload_Old() : base() { }
    }
}
