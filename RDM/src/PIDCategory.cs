/*
 * Kinds of parameter id: UNSPECIFIED is 0, and the rest count up from 1 to 5.
 */
namespace RDM;

public enum PIDCategory
{
	UNSPECIFIED = 0,
	METHOD_CALL,
	DESCRIPTION,
	READONLY_PROPERTY,
	PROPERTY,
	STRUCT,
}
