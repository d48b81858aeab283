/*
 * Each response class is its request class plus one, so GET is 32 and GET_RESPONSE is 33.
 */
namespace RDM;

public enum RDMCommandClass
{
    UNDEFINED = 0x00,
	DISCOVERY = 16,
	DISCOVERY_RESPONSE = 17,
	GET = 32,
	GET_RESPONSE = 33,
	SET = 48,
	SET_RESPONSE = 49
}
