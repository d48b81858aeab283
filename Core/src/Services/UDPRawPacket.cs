/*
 * Carries the bytes of one received UDP datagram and the endpoint that sent it.
 */
using System.Net;

namespace Core.Services;

public class UDPRawPacket
{
	public IPEndPoint Sender;

	public byte[] Data;
}
