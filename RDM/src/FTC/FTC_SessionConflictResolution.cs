namespace RDM.FTC
{
	/// <summary>
	/// How to handle a new transfer when a session is already running on the device.
	/// </summary>
	public enum FTC_SessionConflictResolution
	{
		/// <summary>
		/// Cancels the existing Session and replaces it with the new one
		/// </summary>
		CancelExistingAndContinue,
		/// <summary>
		/// Lets the running FTC terminated normally and aborts current attempt
		/// </summary>
		AbortCurrentAttempt
	}
}
