using ArtNet.Packets;
using Core.Ext;
using Core.Net.UDP;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ArtNet
{
    public class ArtNetParser : UDPParser
    {
        // Op Codes - Transmitted low byte first

        public enum OpCode : ushort
        {
            OpPoll = 0x2000, // This is an ArtPoll packet, no other data is contained in this UDP packet.
            OpPollReply = 0x2100, // This is an ArtPollReply Packet. It contains device status information.
            OpDiagData = 0x2300, // Diagnostics and data logging packet.
            OpArtDMX = 0x5000, // This is an ArtDmx data packet. It contains zero start code DMX512 information for a single Universe.
            OpSynx = 0x5200, // This is an ArtSync data packet. It is used to force synchronous transfer of ArtDmx packets to a node's output.
            OpAddress = 0x6000, // This is an ArtAddress packet. It contains remote programming information for a Node.
            OpInput = 0x7000, // This is an ArtInput packet. It contains enable – disable data for DMX inputs.
            OpTodRequest = 0x8000, // This is an ArtTodRequest packet. It is used to request a Table of Devices (ToD) for RDM discovery.
            OpTodData = 0x8100, // This is an ArtTodData packet. It is used to send a Table of Devices (ToD) for RDM discovery.
            OpTodControl = 0x8200, // This is an ArtTodControl packet. It is used to send RDM discovery control messages.
            OpRdm = 0x8300, // This is an ArtRdm packet. It is used to send all non discovery RDM messages.
            OpRdmSub = 0x8400, // This is an ArtRdmSub packet. It is used to send compressed RDM Sub-Device data.
            OpFirmwareMaster = 0xF200, // Used to upload new firmware or firmware extensions to the Node.
            OpFirmwareReply = 0xF300, // Returned by node to acknowledge receipt of an ArtFirmwareMaster packet or ArtFileTnMaster packet.
            OpIpProg = 0xF800, // Used to re-programme the IP address and Mask of the Node.
            OpTimecode = 0x9700, // Used to transport time code over the network.
            OpTimecodeSync = 0x9800, // Used to synchronise real time date and clock
            OpTrigger = 0x9900, // Used to send trigger mesasages to Artnet nodes
        }

        private static Dictionary<OpCode, Type> _TypeByOpcode = new Dictionary<OpCode, Type>();
        static ArtNetParser()
        {
            // Each leaf packet type must carry an OpCodeAttribute; a missing attribute or two
            // types sharing an opcode makes Add throw and the parser type unusable.
            typeof(ArtNetPacket).LeafTypes().Distinct().ForEach(t => _TypeByOpcode.Add(t.GetAttribute<OpCodeAttribute>(true).Value, t));
        }

        protected override UDPPacket Parse(byte[] rawData)
        {
            // The eight-byte id includes its terminating zero, so the comparison below expects
            // "Art-Net" followed by a null character.
            byte[] idData = new byte[8]; //  The array is always terminated by a zero character.
            // Packets shorter than eight bytes make Array.Copy throw, and the socket then drops
            // them as malformed.
            Array.Copy(rawData, idData, 8);

            // ASCII decoding maps bytes above 0x7F to '?', so a non-ASCII prefix can never match
            // the signature.
            if (Encoding.ASCII.GetString(idData) != "Art-Net\0")
            {
                throw new Exception("ArtNet signature missing.");
            }

            // Get the OpCode
            OpCode opCode = (OpCode)BitConverter.ToUInt16(rawData, 8);

            // Create instance from opCode
            if (!_TypeByOpcode.TryGetValue(opCode, out Type t) || t == null)
            {
                throw new Exception("No packet type registered for opcode " + opCode);
            }

            // The packet decodes its fields lazily from Data, so the raw buffer is handed over
            // uncopied and must not be reused afterwards.
            ArtNetPacket result = t.CreateInstance<ArtNetPacket>();
            result.Data = rawData;
            return result;
        }
    }
}
