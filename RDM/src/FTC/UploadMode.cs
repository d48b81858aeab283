/*
 * Upload mode: synchronous, asynchronous or dummy, numbered 0, 1 and 2 by declaration order.
 */
namespace RDM.FTC
{
	public enum UploadMode
	{
		SYNC,
		ASYNC,
		DUMMY
	}
}
