using Core;
using RDM.FTC;
using ReactiveUI.Binding;

namespace RDM
{
	/// <summary>
	/// Module of the RDM library: its settings and the question asked when a device already runs an
	/// FTC session. Registration happens in the static constructor, so the module exists in CModules
	/// once this type has been touched.
	/// </summary>
	public class RDMModule : CModule<RDMSettings>
	{
		static RDMModule()
		{
			CModules.RegisterModule(Create<RDMModule>());
		}

		public static RDMModule Get() => CModules.Get<RDMModule>();

		/// <summary>
		/// Asked before an FTC upload replaces a running session; with no handler registered,
		/// Handle fails and the upload cancels the existing session.
		/// </summary>
		public IInteraction<FTC_SessionConflictContext, FTC_SessionConflictResolution> ResolveFTCSessionConflict { get; } =
			new Interaction<FTC_SessionConflictContext, FTC_SessionConflictResolution>();
	}
}
