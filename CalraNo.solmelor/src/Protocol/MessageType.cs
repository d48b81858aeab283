/*
 * Byte value that marks a message as a request or a response.
 */
namespace CalraNo.solmelor.Protocol;

public enum MessageType : byte
{
    Request = 0x01,
    Response = 0x02
}
