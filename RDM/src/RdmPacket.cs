/*
 * Encodes and decodes one RDM message. Compile writes the header from the sub start code on, then
 * a one-byte parameter data length and the bytes of the PDSection, patches the message length and
 * appends the checksum. Parse reads the same fields back and rejects a wrong sub start code, any
 * non-ACK response type and a checksum mismatch. It then builds the PDSection through the
 * PIDDefinition registered for the parameter id and command class.
 */
using Core;
using Core.Net;
using Core.Net.Misc;
using Core.Net.UDP;
using Core.Serializer.Json;
using RDM.Ext;
using RDM.PID.PD;
using ReactiveUI;
using System.Buffers.Binary;
using System.ComponentModel;

namespace RDM
{
    public class RdmPacket : DataObject, IRDMPacket
    {
        public const byte SC_RDM = 0xCC;
        public const byte SC_SUB_MESSAGE = 0x01;
        public RdmUid DestinationId { get; set; }
        public RdmUid SourceId { get; set; }
        public byte TransactionNumber { get; set; }
        public byte PortId_Response;
        public byte MessageCount;
        public ushort SubDevice { get; set; }
        public RDMCommandClass CommandClass { get; set; }
        public ParameterId ParameterId { get; set; }
        public PDSection? PDSection { get; set; }
        public ushort Checksum;

        protected override void Compile(NetworkWriter w)
        {
            // The checksum and the message length are measured from here, where the sub start code
            // is written; the SC_RDM start code itself is not written.
            var MessageLengthPos = w.BaseStream.Position;
            w.Write(SC_SUB_MESSAGE);
            var MessageLengthPos2 = w.BaseStream.Position;
            // Placeholder for the message length, overwritten once the end position is known.
            w.Write((byte)0x00);
            w.Write(DestinationId);
            w.Write(SourceId);
            w.Write(TransactionNumber);
            w.Write(PortId_Response);
            w.Write(MessageCount);
            w.Write(SubDevice);
            w.Write((byte)CommandClass);
            w.Write((ushort)ParameterId);

            if(PDSection != null)
            {
                var pd = PDSection.ToBinary();
                w.Write((byte)pd.Length);
                w.Write(pd);
            }
            else
            {
                // With no section, a zero length is written and no parameter data follows.
                w.Write((byte)0x00);
            }

            var endpos = w.BaseStream.Position;
            var buffer = w.GetBuffer();
            // The patch writes straight into the writer's buffer. The +1 counts the SC_RDM start
            // code, which is not in the stream but is added into the checksum; for example, 24
            // bytes written gives a length of 25.
            buffer[MessageLengthPos2] = (byte)(endpos - MessageLengthPos + 1);

            Checksum = CalculateChecksum(buffer, MessageLengthPos, endpos);
            w.Write(Checksum);
        }

        public override void Parse(NetworkReader r)
        {
            try
            {
                var start = r.BaseStream.Position;
                var sub = r.ReadByte();
                if (SC_SUB_MESSAGE != sub)
                {
                    throw new Exception($"Sub start code is {sub}. Expected {SC_SUB_MESSAGE}. Rdm packet malformed.");
                }
                r.ReadByte(); //Message length
                DestinationId = r.ReadRdmUid();
                SourceId = r.ReadRdmUid();
                TransactionNumber = r.ReadByte();
                PortId_Response = r.ReadByte();
                MessageCount = r.ReadByte();
                SubDevice = r.ReadUInt16();
                CommandClass = (RDMCommandClass)r.ReadByte();
                ParameterId = (ParameterId)r.ReadUInt16();

                // The response-type check comes before the parameter data is read, so a NACK or
                // any other response type never reaches PD decoding.
                if (PortId_Response != (byte)RdmResponseType.RESPONSE_TYPE_ACK)
                {
                    throw new Exception($"Request not acknowledged. Reason: {(RdmResponseType)PortId_Response}");
                }

                var pdsize = r.ReadByte();
                var pdsource = r.ReadBytes(pdsize);

                // The checksum covers the bytes from the sub start code up to it; a packet whose
                // checksum does not match is rejected before its parameter data is decoded.
                var end = r.BaseStream.Position;
                r.BaseStream.Position = start;
                var expected = CalculateChecksum(r.ReadBytes((int)(end - start)), 0, end - start);
                Checksum = r.ReadUInt16();
                if (Checksum != expected)
                    throw new Exception($"Checksum is {Checksum:X4}. Expected {expected:X4}. Rdm packet corrupted.");

                PDSection = PIDDefinition.Get(ParameterId).Create(CommandClass).FromBinary<PDSection>(pdsource);
            }
            catch (Exception ex)
            {
                // Wraps every failure; fields not yet read show their previous or default values
                // in the message.
                throw new Exception($"Failed to parse RDM packet {CommandClass}:{ParameterId} TN:{TransactionNumber}.", ex);
            }
        }

        protected ushort CalculateChecksum(byte[] data, long startIndex, long endIndex)
        {
            ushort checksum = 0;
            for(var i = startIndex; i < endIndex; i++)
            {
                // The sum wraps at 16 bits. For example, bytes 0x01 and 0x02 sum to 0x0003, and
                // adding 0xCC afterwards gives 0x00CF.
                checksum = (ushort)((checksum + data[i]) % 65536);
            }
            checksum = (ushort)(checksum + (ushort)SC_RDM);
            return checksum;
        }
    }
}
