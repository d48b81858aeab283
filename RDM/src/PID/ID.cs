/*
 * Exposes chosen ParameterId members as constants of the static class ID, each equal to the enum
 * member of the same name, so a switch on ID values matches exactly those enum values.
 */
namespace RDM.PID
{
	/// <summary>
	/// The parameter ids the discovery sets of IRDMDeviceLine name, as ParameterId values.
	/// </summary>
	public static class ID
	{
		/// <summary>
		/// The device identity ids: device info, DMX start address, personality and its
		/// description, and the software, model, manufacturer and boot version entries.
		/// </summary>
		public const ParameterId DEVICE_INFO = ParameterId.DEVICE_INFO;
		public const ParameterId DMX_START_ADDRESS = ParameterId.DMX_START_ADDRESS;
		public const ParameterId DMX_PERSONALITY = ParameterId.DMX_PERSONALITY;
		public const ParameterId DMX_PERSONALITY_DESCRIPTION = ParameterId.DMX_PERSONALITY_DESCRIPTION;
		public const ParameterId SOFTWARE_VERSION_LABEL = ParameterId.SOFTWARE_VERSION_LABEL;
		public const ParameterId DEVICE_MODEL_DESCRIPTION = ParameterId.DEVICE_MODEL_DESCRIPTION;
		public const ParameterId MANUFACTURER_LABEL = ParameterId.MANUFACTURER_LABEL;
		public const ParameterId BOOT_SOFTWARE_VERSION_ID = ParameterId.BOOT_SOFTWARE_VERSION_ID;
		public const ParameterId BOOT_SOFTWARE_VERSION_LABEL = ParameterId.BOOT_SOFTWARE_VERSION_LABEL;

		/// <summary>
		/// The file-transfer ids for initiate, upload, commit, cancel, file list and download. Each
		/// has an _OLD twin below, whose value is whatever ParameterId gives its own member.
		/// </summary>
		public const ParameterId FTC_INITIATE = ParameterId.FTC_INITIATE;
		public const ParameterId FTC_TRANSFER_UPLOAD = ParameterId.FTC_TRANSFER_UPLOAD;
		public const ParameterId FTC_COMMIT = ParameterId.FTC_COMMIT;
		public const ParameterId FTC_CANCEL = ParameterId.FTC_CANCEL;
		public const ParameterId FTC_FILELIST = ParameterId.FTC_FILELIST;
		public const ParameterId FTC_TRANSFER_DOWNLOAD = ParameterId.FTC_TRANSFER_DOWNLOAD;
		/// <summary>
		/// Being const, all of these values are copied into calling code at compile time, so a
		/// change to ParameterId takes effect there only after that code is rebuilt.
		/// </summary>
		public const ParameterId FTC_INITIATE_OLD = ParameterId.FTC_INITIATE_OLD;
		public const ParameterId FTC_TRANSFER_UPLOAD_OLD = ParameterId.FTC_TRANSFER_UPLOAD_OLD;
		public const ParameterId FTC_COMMIT_OLD = ParameterId.FTC_COMMIT_OLD;
		public const ParameterId FTC_CANCEL_OLD = ParameterId.FTC_CANCEL_OLD;
		public const ParameterId FTC_FILELIST_OLD = ParameterId.FTC_FILELIST_OLD;
		public const ParameterId FTC_TRANSFER_DOWNLOAD_OLD = ParameterId.FTC_TRANSFER_DOWNLOAD_OLD;
	}
}
