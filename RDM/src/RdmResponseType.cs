/*
 * Four response outcomes, numbered 0 to 3 by declaration order.
 */
namespace RDM;

public enum RdmResponseType
{
	RESPONSE_TYPE_ACK,
	RESPONSE_TYPE_ACK_TIMER,
	RESPONSE_TYPE_NACK_REASON,
	RESPONSE_TYPE_ACK_OVERFLOW,
}
