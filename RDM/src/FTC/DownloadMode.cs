/*
 * Selects either the real FTC download path or the dummy one.
 */
namespace RDM.FTC
{
	public enum DownloadMode
	{
		FTC,
		DUMMY
	}
}
