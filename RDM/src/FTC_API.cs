/*
 * Groups the six file-transfer parameter IDs with an IsLegacy flag and provides two presets:
 * Official, which uses the current IDs, and Legacy, which uses each _OLD counterpart. Code holding
 * one preset reads every ID from it.
 */
namespace RDM
{
	public struct FTC_API
	{
		public bool IsLegacy;

		public ParameterId FTC_FILELIST;

		public ParameterId FTC_INITIATE;

		public ParameterId FTC_TRANSFER_UPLOAD;

		public ParameterId FTC_TRANSFER_DOWNLOAD;

		public ParameterId FTC_COMMIT;

		public ParameterId FTC_CANCEL;

		public static FTC_API Official = new FTC_API
		{
			IsLegacy = false,
			FTC_FILELIST = ParameterId.FTC_FILELIST,
			FTC_INITIATE = ParameterId.FTC_INITIATE,
			FTC_TRANSFER_UPLOAD = ParameterId.FTC_TRANSFER_UPLOAD,
			FTC_TRANSFER_DOWNLOAD = ParameterId.FTC_TRANSFER_DOWNLOAD,
			FTC_COMMIT = ParameterId.FTC_COMMIT,
			FTC_CANCEL = ParameterId.FTC_CANCEL
		};

		/// <summary>
		/// Of the two presets, only Legacy has IsLegacy set to true, so holders of the struct can
		/// tell which ID set they carry.
		/// </summary>
		public static FTC_API Legacy = new FTC_API
		{
			IsLegacy = true,
			FTC_FILELIST = ParameterId.FTC_FILELIST_OLD,
			FTC_INITIATE = ParameterId.FTC_INITIATE_OLD,
			FTC_TRANSFER_UPLOAD = ParameterId.FTC_TRANSFER_UPLOAD_OLD,
			FTC_TRANSFER_DOWNLOAD = ParameterId.FTC_TRANSFER_DOWNLOAD_OLD,
			FTC_COMMIT = ParameterId.FTC_COMMIT_OLD,
			FTC_CANCEL = ParameterId.FTC_CANCEL_OLD
		};
	}
}
