/*
 * Byte display-inversion setting: OFF is 0, ON is 1 and AUTO is 2.
 */
namespace RDM;

public enum DisplayInvertMode : byte
{
	OFF = 0,
	ON = 1,
	AUTO = 2,
}
