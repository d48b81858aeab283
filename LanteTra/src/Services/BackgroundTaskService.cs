using LanteTra.Interfaces;

namespace LanteTra.Services
{
	/// <summary>
	/// Keeps the application running while it is in the background, so running work is not interrupted
	/// when the user switches to another app.
	///
	/// Acquire and Release are tracked per owner (acquiring an owner several times needs only one release):
	/// the background task stays active as long as any owner still holds on to the application. The platform
	/// implementation is registered from the native host; until then acquiring and releasing only tracks the
	/// owners, so a platform implementation that is registered later starts keeping the app running right
	/// away if needed.
	/// </summary>
	public sealed class BackgroundTaskService
	{
		/// <summary>The shared singleton instance.</summary>
		public static BackgroundTaskService Instance { get; } = new();

		private IBackgroundTaskService? platformService;
		/// <summary>
		/// Each distinct owner is counted once, so acquiring the same owner twice needs only one
		/// release.
		/// </summary>
		private readonly HashSet<string> owners = new(StringComparer.Ordinal);
		private readonly object gate = new();

		private BackgroundTaskService()
		{
		}

		/// <summary>True once the platform has registered an IBackgroundTaskService implementation.</summary>
		public bool IsAvailable => platformService != null;

		/// <summary>
		/// Registers the platform implementation.
		/// Any owners that were acquired before the platform registered are applied immediately.
		/// </summary>
		public void Register(IBackgroundTaskService service)
		{
			ArgumentNullException.ThrowIfNull(service);

			string? startOwner = null;
			lock (gate)
			{
				platformService = service;
				if (owners.Count > 0)
				{
					// The platform side only needs a single reason string, so the first owner is passed on.
					foreach (string existing in owners)
					{
						startOwner = existing;
						break;
					}
				}
			}

			LogService.Instance.Info("BackgroundTask", "Background task service registered: " + service.GetType().Name);

			if (startOwner != null)
				Begin(service, startOwner);
		}

		/// <summary>
		/// Declares that work is currently running which must keep the app alive in the background. The owner
		/// stays associated until Release is called with the same reason.
		/// </summary>
		public void Acquire(string owner)
		{
			ArgumentException.ThrowIfNullOrEmpty(owner);

			IBackgroundTaskService? service;
			lock (gate)
			{
				if (!owners.Add(owner))
					return;
				// Only the transition from no owners to one owner starts the platform task; later
				// owners join the running one.
				if (owners.Count != 1)
					return;
				service = platformService;
			}

			// When no platform implementation is registered yet, Begin does nothing and Register
			// starts the task later.
			Begin(service, owner);
		}

		/// <summary>
		/// Releases a single owner. The platform background task is only left when the last owner has been
		/// released.
		/// </summary>
		public void Release(string owner)
		{
			// Unlike Acquire, an empty owner is ignored here so release paths never throw.
			if (string.IsNullOrEmpty(owner))
				return;

			IBackgroundTaskService? service;
			lock (gate)
			{
				if (!owners.Remove(owner))
					return;
				// The platform task ends only when the last owner is gone; unknown owners are
				// ignored.
				if (owners.Count > 0)
					return;
				service = platformService;
			}

			if (service == null)
				return;

			try
			{
				service.EndBackgroundTask();
				LogService.Instance.Info("BackgroundTask", "Background execution released.");
			}
			catch (Exception ex)
			{
				// Failures are logged and swallowed so a release never throws into the caller's
				// cleanup path.
				LogService.Instance.Error("BackgroundTask", $"Could not end the background task: {ex.Message}");
			}
		}

		private static void Begin(IBackgroundTaskService? service, string owner)
		{
			if (service == null)
				return;

			try
			{
				service.BeginBackgroundTask(owner);
				LogService.Instance.Info("BackgroundTask", $"Background execution requested for '{owner}'.");
			}
			catch (Exception ex)
			{
				// A failed start is only logged; the owner stays tracked, so the app may run
				// without background protection.
				LogService.Instance.Error("BackgroundTask", $"Could not begin the background task: {ex.Message}");
			}
		}
	}
}
