/*
 * Distinguishes frames that were sent from frames that were received.
 */
using System.Buffers;
using System.Buffers.Binary;
using CalraNo.solmelor.Protocol;

namespace CalraNo.solmelor;

public enum FrameDirection
{
    Sent,
    Received
}
